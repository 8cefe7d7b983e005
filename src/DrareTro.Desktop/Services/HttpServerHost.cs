/*
 * Hosts a small Kestrel web server inside the desktop app that receives OTP codes and pairing
 * confirmations from the companion phone app. StartAsync builds a fresh generic host with three
 * routes and keeps it in _host together with a cancellation source, while StopAsync, Dispose and
 * RestartOnPortAsync tear those down again. The two POST handlers parse a JSON body, pass it to
 * the shared OtpProcessor, and map its verdict to an HTTP status and a JSON reply. Start failures
 * surface through ServerError and accepted pairings through PairingCompleted, and IsRunning simply
 * reports whether _host is set.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Desktop.Services;

/// <summary>
/// Kestrel HTTP server hosting the /api/otp endpoint.
/// Runs on a specified port, handles OTP requests from the companion phone app.
/// </summary>
public sealed class HttpServerHost : IDisposable
{
    private readonly ILogService _logService;
    private readonly OtpProcessor _otpProcessor;
    /// <summary>
    /// Null whenever the server is stopped or failed to start; IsRunning, StopAsync and StartAsync
    /// all rely on that.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Created for each start and handed to the host's StartAsync; StopAsync cancels and disposes
    /// it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>Fires when the server fails to bind or crashes.</summary>
    public event EventHandler<HttpServerErrorEventArgs>? ServerError;

    /// <summary>Fires when the phone confirms the pairing, providing the phone_id.</summary>
    public event EventHandler<PairingCompletedEventArgs>? PairingCompleted;

    /// <summary>True if the server host is currently running.</summary>
    public bool IsRunning => _host is not null;

    /// <summary>Current port the server is bound to.</summary>
    public int CurrentPort { get; private set; }

    public HttpServerHost(ILogService logService, OtpProcessor otpProcessor)
    {
        _logService = logService;
        _otpProcessor = otpProcessor;
    }

    /// <summary>
    /// Starts the HTTP server on the specified port.
    /// If already running, stops first.
    /// </summary>
    public async Task<bool> StartAsync(int port)
    {
        // Tears down any running host first, so the old host and its cancellation source are
        // released rather than overwritten.
        if (_host is not null)
        {
            await StopAsync();
        }

        try
        {
            _cts = new CancellationTokenSource();

            // The whole host is rebuilt on every call, so a port change only takes effect through
            // a new start.
            var builder = Host.CreateDefaultBuilder()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseKestrel(options =>
                    {
                        // For simplicity, we listen on any IP (0.0.0.0).
                        options.ListenAnyIP(port);
                        // Caps request bodies at 4096 bytes in Kestrel; the handlers do no size
                        // checks of their own.
                        options.Limits.MaxRequestBodySize = 4096; // 4KB max
                    });

                    webBuilder.ConfigureServices(services =>
                    {
                        // Registers the same instances this class holds so the /health lambda can
                        // resolve OtpProcessor from RequestServices; the POST handlers use the
                        // fields directly.
                        services.AddSingleton<OtpProcessor>(_otpProcessor);
                        services.AddSingleton<ILogService>(_logService);
                    });

                    webBuilder.Configure(app =>
                    {
                        app.UseRouting();

                        app.UseEndpoints(endpoints =>
                        {
                            endpoints.MapPost("/api/otp", HandleOtpRequest);
                            endpoints.MapPost("/api/pair-confirm", HandlePairConfirmRequest);
                            // Replies with hand-built JSON such as {"status":"ok","paused":true},
                            // reading the pause flag from the processor at request time.
                            endpoints.MapGet("/health", async context =>
                            {
                                var processor = context.RequestServices.GetRequiredService<OtpProcessor>();
                                var isPaused = processor.IsPaused ? "true" : "false";
                                context.Response.ContentType = "application/json";
                                await context.Response.WriteAsync($"{{\"status\":\"ok\",\"paused\":{isPaused}}}");
                            });
                        });
                    });
                })
                .ConfigureLogging(logging =>
                {
                    // With the default providers cleared, framework log output goes nowhere; this
                    // class reports through ILogService instead.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Warning);
                });

            _host = builder.Build();
            await _host.StartAsync(_cts.Token);
            // Set only after a successful start, so after a failed start CurrentPort still holds
            // the previous port.
            CurrentPort = port;

            _logService.LogInfo($"HTTP server started on port {port}");
            return true;
        }
        catch (Exception ex)
        {
            _logService.LogError($"Failed to start HTTP server on port {port}", ex);
            ServerError?.Invoke(this, new HttpServerErrorEventArgs(port, ex.Message));
            // Disposes whatever was built and resets _host, so IsRunning reports false after any
            // failure in Build or StartAsync.
            _host?.Dispose();
            _host = null;
            return false;
        }
    }

    /// <summary>
    /// Stops the HTTP server if running.
    /// </summary>
    public async Task StopAsync()
    {
        if (_host is null) return;

        // Fields are cleared before the await, so a second StopAsync arriving meanwhile returns at
        // once instead of stopping the same host twice.
        var hostToStop = _host;
        var ctsToDispose = _cts;
        _host = null;
        _cts = null;

        try
        {
            ctsToDispose?.Cancel();
            // Allows up to 5 seconds for graceful shutdown; errors are only logged, and the
            // finally block disposes both objects either way.
            await hostToStop.StopAsync(TimeSpan.FromSeconds(5));
            _logService.LogInfo("HTTP server stopped");
        }
        catch (Exception ex)
        {
            _logService.LogError("Error stopping HTTP server", ex);
        }
        finally
        {
            hostToStop.Dispose();
            ctsToDispose?.Dispose();
        }
    }

    /// <summary>
    /// Restarts the server on a new port.
    /// </summary>
    public async Task<bool> RestartOnPortAsync(int newPort)
    {
        // If binding the new port fails, the result is false and the server stays stopped, since
        // the old host is already gone.
        await StopAsync();
        return await StartAsync(newPort);
    }

    /// <summary>
    /// Status mapping: malformed JSON gives 400, a body of literal null gives 400, a processor
    /// rejection gives 401 with its reason, an accepted code not copied to the clipboard gives 503
    /// with the paused reply, a copied code gives 200, and any other exception gives 500. For
    /// example a rejected code yields 401 with Reason, or "Unknown error" when Reason is null.
    /// </summary>
    private async Task HandleOtpRequest(HttpContext context)
    {
        try
        {
            // 1. Parse JSON body
            OtpRequest? request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<OtpRequest>(
                    context.Request.Body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400; // Bad Request
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(OtpApiResponse.Error("Invalid JSON body")));
                return;
            }

            // A body of just null deserializes without throwing, so it needs this check separately
            // from the JsonException path.
            if (request is null)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(OtpApiResponse.Error("Empty request body")));
                return;
            }

            // 2. Process via OtpProcessor
            var result = _otpProcessor.HandleOtpRequest(request);

            context.Response.ContentType = "application/json";

            if (!result.IsSuccess)
            {
                context.Response.StatusCode = 401; // Unauthorized
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(OtpApiResponse.Error(result.Reason ?? "Unknown error")));
            }
            else if (!result.CopiedToClipboard)
            {
                context.Response.StatusCode = 503; // Service Unavailable
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(OtpApiResponse.Paused()));
            }
            else
            {
                context.Response.StatusCode = 200;
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(OtpApiResponse.Success()));
            }
        }
        catch (Exception ex)
        {
            _logService.LogError("Error handling OTP request", ex);
            context.Response.StatusCode = 500;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(
                JsonSerializer.Serialize(OtpApiResponse.Error("Internal server error")));
        }
    }

    /// <summary>
    /// Parses and rejects bodies the same way as the OTP handler but answers with anonymous objects
    /// such as {"ok":false,"reason":"..."}. ValidatePairConfirm returns null for a valid
    /// confirmation, otherwise a reason string that is sent back with 401.
    /// </summary>
    private async Task HandlePairConfirmRequest(HttpContext context)
    {
        try
        {
            PairConfirmRequest? request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<PairConfirmRequest>(
                    context.Request.Body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(new { ok = false, reason = "Invalid JSON body" }));
                return;
            }

            if (request is null)
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(new { ok = false, reason = "Empty request body" }));
                return;
            }

            var validationError = _otpProcessor.ValidatePairConfirm(request);

            context.Response.ContentType = "application/json";

            if (validationError is not null)
            {
                context.Response.StatusCode = 401; // Unauthorized
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(new { ok = false, reason = validationError }));
            }
            else
            {
                // Raised synchronously before the 200 is written; a subscriber that throws lands
                // in the catch below and turns the reply into a 500.
                PairingCompleted?.Invoke(this, new PairingCompletedEventArgs(request.PhoneId));

                context.Response.StatusCode = 200;
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(new { ok = true }));
            }
        }
        catch (Exception ex)
        {
            _logService.LogError("Error handling pair confirm request", ex);
            context.Response.StatusCode = 500;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(
                JsonSerializer.Serialize(new { ok = false, reason = "Internal server error" }));
        }
    }

    /// <summary>
    /// Unlike StopAsync there is no graceful shutdown here: the token is cancelled and the host
    /// disposed at once. The _disposed flag makes repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cts?.Cancel();
        _host?.Dispose();
        _cts?.Dispose();
    }
}

/// <summary>Event data passed when the HTTP server fails to start.</summary>
public sealed class HttpServerErrorEventArgs : EventArgs
{
    public int Port { get; }
    public string Message { get; }

    public HttpServerErrorEventArgs(int port, string message)
    {
        Port = port;
        Message = message;
    }
}

/// <summary>Event data passed when a pairing is confirmed by the phone.</summary>
public sealed class PairingCompletedEventArgs : EventArgs
{
    public string PhoneId { get; }

    public PairingCompletedEventArgs(string phoneId)
    {
        PhoneId = phoneId;
    }
}
