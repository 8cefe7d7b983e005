/*
 * Starts HttpServerHost on a free loopback port, with an OtpProcessor built on an in-memory
 * config, a recording clipboard and a file log, and posts signed JSON the way a phone would. Each
 * test checks some of these: the status code, the status, reason or ok field of the body, whether
 * the clipboard got the code, what the OTP log recorded, and whether PairingCompleted fired. xUnit
 * makes a new instance per test, so changes to _config, IsPaused or the clipboard stay within one
 * test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DrareTro.Core.Models;
using DrareTro.Core.Services;
using DrareTro.Desktop.Services;

namespace DrareTro.Tests;

/// <summary>
/// Drives the server as the phone does: JSON over HTTP on a loopback port, signed with the shared
/// secret, through the real OtpProcessor and FileLogService.
/// </summary>
public sealed class HttpServerHostTests : IAsyncLifetime
{
    /// <summary>
    /// Each test gets a random 32-byte secret and a new desktop ID. The 60-second limit is what the
    /// 120-second-old code falls outside, and the licensed status lets codes through until a test
    /// changes it.
    /// </summary>
    private readonly DrareTroConfig _config = new()
    {
        DesktopId = Guid.NewGuid().ToString(),
        SharedSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        MaxCodeAgeSeconds = 60,
        LicenseStatus = LicenseStatus.Licensed
    };
    private readonly RecordingClipboard _clipboard = new();
    private readonly FileLogService _log = new(Directory.CreateTempSubdirectory().FullName);
    private readonly OtpProcessor _processor;
    private readonly HttpServerHost _server;
    private readonly HttpClient _http = new();

    public HttpServerHostTests()
    {
        // InMemoryConfigService hands back this same _config object, so a test that changes its
        // fields after startup changes what the processor sees.
        _processor = new OtpProcessor(_clipboard, _log, new InMemoryConfigService(_config), new OtpSecurityService());
        _server = new HttpServerHost(_log, _processor);
    }

    public async Task InitializeAsync()
    {
        // The port is free when probed but not reserved. StartAsync reports whether the server
        // started, and a false result fails the test here.
        var port = Loopback.FreePort();
        Assert.True(await _server.StartAsync(port));
        _http.BaseAddress = new Uri($"http://127.0.0.1:{port}");
    }

    public Task DisposeAsync()
    {
        _server.Dispose();
        _http.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs as the phone does, apart from OtpSecurityService.
    /// </summary>
    private string Sign(string canonicalString) => Convert.ToBase64String(
        HMACSHA256.HashData(Convert.FromBase64String(_config.SharedSecret), Encoding.UTF8.GetBytes(canonicalString)));

    /// <summary>
    /// Uses the JSON names OtpRequest reads and signs the same pipe-joined string that
    /// OtpRequest.BuildCanonicalString builds. Each argument left null takes its valid value, so
    /// each rejection case changes only one field.
    /// </summary>
    private Task<HttpResponseMessage> PostOtp(
        string otp = "123456", string? desktopId = null, DateTime? sentUtc = null, string? hmac = null)
    {
        var sent = sentUtc ?? DateTime.UtcNow;
        var id = desktopId ?? _config.DesktopId;
        // On a UTC DateTime the offset is zero, so these seconds match the timestamp sent as text
        // with a Z suffix. That text has no fractions, so the signed seconds and the parsed time
        // agree.
        var unixSeconds = new DateTimeOffset(sent).ToUnixTimeSeconds();
        return _http.PostAsJsonAsync("/api/otp", new
        {
            desktopId = id,
            otp,
            timestamp = sent.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            sourceLabel = "Bank",
            requestId = "req-1",
            hmac = hmac ?? Sign($"{id}|{otp}|{unixSeconds}|Bank|req-1")
        });
    }

    /// <summary>
    /// The timestamp is sent as Unix milliseconds, and the signed string uses that same number
    /// unchanged, as PairConfirmRequest.BuildCanonicalString does.
    /// </summary>
    private Task<HttpResponseMessage> PostPairConfirm(string? desktopId = null, long? sentMs = null, string? signature = null)
    {
        var id = desktopId ?? _config.DesktopId;
        var timestamp = sentMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return _http.PostAsJsonAsync("/api/pair-confirm", new
        {
            desktopId = id,
            phoneId = "phone-7",
            timestamp,
            signature = signature ?? Sign($"{id}|phone-7|{timestamp}")
        });
    }

    private static async Task<JsonElement> Body(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task ReceivedCode_IsCopiedToClipboardAndLogged()
    {
        // With a valid signature and a licensed config, the raw code should reach the clipboard
        // while the log keeps only its masked form.
        var response = await PostOtp();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("ok", (await Body(response)).GetProperty("status").GetString());
        Assert.Equal("123456", _clipboard.Text);
        var entry = Assert.Single(_log.GetRecentOtpEntries());
        Assert.Equal("12****", entry.DisplayOtp);
        Assert.Equal("Copied to clipboard", entry.Status);
    }

    [Theory]
    [InlineData("desktop id", "Desktop ID mismatch")]
    [InlineData("old timestamp", "Timestamp expired")]
    [InlineData("future timestamp", "Timestamp expired")]
    [InlineData("malformed code", "Invalid OTP format")]
    [InlineData("bad hmac", "Invalid HMAC")]
    public async Task RejectedCode_Returns401WithReasonAndIsNotCopied(string fault, string reason)
    {
        // Each case breaks one check: a different desktop ID, a code 120 seconds old against the
        // 60-second limit, one sent 30 seconds ahead, a code containing a letter, or a signature
        // over other text. All should give 401 with the matching reason.
        var response = fault switch
        {
            "desktop id" => await PostOtp(desktopId: Guid.NewGuid().ToString()),
            "old timestamp" => await PostOtp(sentUtc: DateTime.UtcNow.AddSeconds(-120)),
            "future timestamp" => await PostOtp(sentUtc: DateTime.UtcNow.AddSeconds(30)),
            "malformed code" => await PostOtp(otp: "12a4"),
            _ => await PostOtp(hmac: Sign("something else"))
        };

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var body = await Body(response);
        Assert.Equal("error", body.GetProperty("status").GetString());
        Assert.Equal(reason, body.GetProperty("reason").GetString());
        Assert.Null(_clipboard.Text);
        // A rejected code is still logged once, with the reason in Status and no displayed code.
        var entry = Assert.Single(_log.GetRecentOtpEntries());
        Assert.Equal($"Rejected ({reason})", entry.Status);
        Assert.Equal(string.Empty, entry.DisplayOtp);
    }

    [Fact]
    public async Task UnlicensedConfig_RefusesCodes()
    {
        // The test expects this change to take effect without restarting the server.
        _config.LicenseStatus = LicenseStatus.Unlicensed;

        var response = await PostOtp();

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("not_licensed", (await Body(response)).GetProperty("reason").GetString());
        Assert.Null(_clipboard.Text);
    }

    [Fact]
    public async Task PausedProcessor_Returns503AndDoesNotCopy()
    {
        // Pausing should give 503 with status paused rather than a 401, and it still writes one
        // log entry.
        _processor.IsPaused = true;

        var response = await PostOtp();

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("paused", (await Body(response)).GetProperty("status").GetString());
        Assert.Null(_clipboard.Text);
        Assert.Equal("Paused", Assert.Single(_log.GetRecentOtpEntries()).Status);
    }

    [Fact]
    public async Task FailedClipboardWrite_IsReportedAsRejection()
    {
        // A failed clipboard write should come back in the same 401 shape as a rejected code, with
        // its own reason.
        _clipboard.Fails = true;

        var response = await PostOtp();

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("Clipboard write failed", (await Body(response)).GetProperty("reason").GetString());
    }

    [Theory]
    [InlineData("{not json", "Invalid JSON body")]
    [InlineData("null", "Empty request body")]
    public async Task UnreadableBody_Returns400(string content, string reason)
    {
        // Both endpoints should treat bodies alike: malformed JSON gives one reason, and the
        // literal null, which deserializes to no object, gives another, both with 400.
        foreach (var path in new[] { "/api/otp", "/api/pair-confirm" })
        {
            var response = await _http.PostAsync(path, new StringContent(content, Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(reason, (await Body(response)).GetProperty("reason").GetString());
        }
    }

    [Fact]
    public async Task Health_ReportsPausedFlag()
    {
        // Health reads the pause flag at request time and starts false for a new processor.
        Assert.False((await _http.GetFromJsonAsync<JsonElement>("/health")).GetProperty("paused").GetBoolean());

        _processor.IsPaused = true;

        Assert.True((await _http.GetFromJsonAsync<JsonElement>("/health")).GetProperty("paused").GetBoolean());
    }

    [Fact]
    public async Task PairConfirm_RaisesPairingCompletedWithPhoneId()
    {
        string? pairedPhone = null;
        _server.PairingCompleted += (_, e) => pairedPhone = e.PhoneId;

        var response = await PostPairConfirm();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True((await Body(response)).GetProperty("ok").GetBoolean());
        Assert.Equal("phone-7", pairedPhone);
    }

    [Theory]
    [InlineData("desktop id", "Desktop ID mismatch")]
    [InlineData("old timestamp", "Timestamp expired")]
    [InlineData("bad signature", "Invalid HMAC")]
    public async Task RejectedPairConfirm_Returns401WithReason(string fault, string reason)
    {
        var paired = false;
        _server.PairingCompleted += (_, _) => paired = true;

        // A confirmation five minutes old is outside the window, and so is a different desktop ID
        // or a signature over other text. In none of these cases may the pairing handler run.
        var response = fault switch
        {
            "desktop id" => await PostPairConfirm(desktopId: Guid.NewGuid().ToString()),
            "old timestamp" => await PostPairConfirm(sentMs: DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeMilliseconds()),
            _ => await PostPairConfirm(signature: Sign("something else"))
        };

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var body = await Body(response);
        // Pairing replies carry an ok flag, not the status field the OTP endpoint returns.
        Assert.False(body.GetProperty("ok").GetBoolean());
        Assert.Equal(reason, body.GetProperty("reason").GetString());
        Assert.False(paired);
    }
}
