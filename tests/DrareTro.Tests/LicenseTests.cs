/*
 * Drives ActivationViewModel and LicenseService against an in-process ASP.NET Core server on
 * loopback. That server records the last JSON body and answers every call with 403 and
 * invalid_license. DRARETRO_LICENSE_URL points at it for each test and is cleared afterwards. The
 * tests check what was sent, the message shown, and that a refusal leaves the config unlicensed.
 */
using System.Text.Json;
using DrareTro.Core.Models;
using DrareTro.Desktop.Services;
using DrareTro.Desktop.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DrareTro.Tests;

/// <summary>
/// Activation and deactivation through the real LicenseService, pointed by DRARETRO_LICENSE_URL at
/// a server on loopback that refuses every key, as the license-server stand-in does.
/// </summary>
public sealed class LicenseTests : IAsyncLifetime
{
    private readonly InMemoryConfigService _configService = new(new DrareTroConfig { DesktopId = "desk-1" });
    private WebApplication? _server;
    private JsonElement _lastBody;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system choose a free port. Urls reports the bound address only
        // once the server has started, so the variable is set after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapPost("/api/license/{action}", async (HttpContext context) =>
        {
            // Until a request arrives, _lastBody stays default with ValueKind Undefined, which the
            // malformed-input test relies on.
            _lastBody = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            return Results.Json(new { status = "error", reason = "invalid_license" }, statusCode: 403);
        });
        await _server.StartAsync();
        // Environment variables are process-wide, so DisposeAsync resets this one to null.
        Environment.SetEnvironmentVariable("DRARETRO_LICENSE_URL", $"{_server.Urls.First()}/api/license");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("DRARETRO_LICENSE_URL", null);
        await _server!.DisposeAsync();
    }

    /// <summary>
    /// The key has surrounding spaces and lower case, so the tests can check how it is normalized
    /// before sending.
    /// </summary>
    private ActivationViewModel NewActivation() =>
        new(new LicenseService(), _configService, new MachineIdService())
        {
            Email = "user@example.com",
            LicenseKey = " sc-ab12-cd34-ef56 "
        };

    [Fact]
    public async Task Activation_RefusedKey_ShowsInvalidLicenseAndStaysUnlicensed()
    {
        var viewModel = NewActivation();
        var activated = false;
        viewModel.ActivationSuccessful += (_, _) => activated = true;

        Assert.True(viewModel.CanActivate);
        await viewModel.ActivateCommand.ExecuteAsync(null);

        // The key should go out trimmed and upper-cased, and the machine ID 64 characters long.
        Assert.Equal("SC-AB12-CD34-EF56", _lastBody.GetProperty("licenseKey").GetString());
        Assert.Equal(64, _lastBody.GetProperty("machineId").GetString()!.Length);
        Assert.True(viewModel.HasError);
        // StartsWith allows more text to follow the fixed opening sentence.
        Assert.StartsWith("Invalid license key or email.", viewModel.ErrorMessage);
        Assert.False(activated || viewModel.IsActivated);
        Assert.False(_configService.Config.IsLicensed);
        // After a refusal, CanActivate is still true, so the user can try again.
        Assert.True(viewModel.CanActivate);
    }

    [Fact]
    public async Task Activation_WithNoServer_ShowsConnectionError()
    {
        // A port that was free when probed has no listener, so the request cannot connect, which
        // is a different case from a refusal.
        Environment.SetEnvironmentVariable("DRARETRO_LICENSE_URL", $"http://127.0.0.1:{Loopback.FreePort()}/api/license");
        var viewModel = NewActivation();

        await viewModel.ActivateCommand.ExecuteAsync(null);

        Assert.StartsWith("Could not connect to the license server.", viewModel.ErrorMessage);
        Assert.False(_configService.Config.IsLicensed);
    }

    [Theory]
    [InlineData("user@example", "SC-AB12-CD34-EF56")]
    [InlineData("user@example.com", "SC-AB12-CD34")]
    public async Task Activation_MalformedInput_IsNotSent(string email, string licenseKey)
    {
        var viewModel = NewActivation();
        viewModel.Email = email;
        viewModel.LicenseKey = licenseKey;

        // Each input is expected to keep CanActivate false. Running the command anyway should only
        // set the message, and an Undefined _lastBody shows nothing was posted.
        Assert.False(viewModel.CanActivate);
        await viewModel.ActivateCommand.ExecuteAsync(null);

        Assert.Equal("Please enter a valid email and license key.", viewModel.ErrorMessage);
        Assert.Equal(JsonValueKind.Undefined, _lastBody.ValueKind);
    }

    [Fact]
    public async Task Deactivation_Refused_ReturnsFalse()
    {
        using var licenseService = new LicenseService();

        // A refused deactivation should return false rather than throw, after sending the
        // activation ID it was given.
        Assert.False(await licenseService.DeactivateAsync("user@example.com", "SC-AB12-CD34-EF56", "act-1"));
        Assert.Equal("act-1", _lastBody.GetProperty("activationId").GetString());
    }
}
