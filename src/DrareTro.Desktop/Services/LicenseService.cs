/*
 * Talks to a remote license server over HTTP to activate and deactivate a license for a machine,
 * and rechecks a cached license by simply activating it again. Requests and replies are camelCase
 * JSON sent through one HttpClient with a 30-second timeout, and the base address is taken from an
 * environment variable when set. Failures never escape as exceptions: activation turns them into
 * error responses carrying short reason codes, and deactivation into false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Desktop.Services;

/// <summary>
/// License service that communicates with the backend.
/// Activates, deactivates, and validates licenses via the REST API.
/// </summary>
public sealed class LicenseService : ILicenseService, IDisposable
{
    /// <summary>
    /// A request running past this limit throws TaskCanceledException, which ActivateAsync reports
    /// as "timeout".
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private const string BaseUrl = "https://www.license-server.example/api/license";
    private readonly string _baseUrl;
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    public LicenseService()
    {
        _httpClient = new HttpClient { Timeout = RequestTimeout };
        // DRARETRO_LICENSE_URL, where set, points the service at another license server.
        _baseUrl = Environment.GetEnvironmentVariable("DRARETRO_LICENSE_URL") ?? BaseUrl;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }

    public async Task<LicenseActivationResponse> ActivateAsync(string email, string licenseKey, string machineId)
    {
        try
        {
            var request = new LicenseActivationRequest
            {
                Email = email,
                LicenseKey = licenseKey,
                MachineId = machineId
            };

            // The status code is not checked here: a non-2xx reply with a JSON body is still
            // parsed, and its Reason is passed on.
            var response = await _httpClient.PostAsJsonAsync(
                $"{_baseUrl}/activate", request, _jsonOptions);

            // A body that is not valid JSON throws JsonException, which falls to the last catch
            // and becomes "unknown_error".
            var apiResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>(_jsonOptions);

            if (apiResponse == null)
                return LicenseActivationResponse.Error("invalid_response");

            if (apiResponse.IsSuccess)
            {
                // Rebuilds a clean success result, substituting an empty string when the server
                // sent no ActivationId.
                return LicenseActivationResponse.Success(
                    apiResponse.ActivationId ?? string.Empty,
                    apiResponse.MaxMachines,
                    apiResponse.UsedMachines);
            }

            return LicenseActivationResponse.Error(apiResponse.Reason ?? "unknown_error");
        }
        catch (HttpRequestException)
        {
            return LicenseActivationResponse.Error("network_error");
        }
        catch (TaskCanceledException)
        {
            return LicenseActivationResponse.Error("timeout");
        }
        catch (Exception)
        {
            return LicenseActivationResponse.Error("unknown_error");
        }
    }

    public async Task<bool> DeactivateAsync(string email, string licenseKey, string activationId)
    {
        try
        {
            var request = new LicenseDeactivationRequest
            {
                Email = email,
                LicenseKey = licenseKey,
                ActivationId = activationId
            };

            var response = await _httpClient.PostAsJsonAsync(
                $"{_baseUrl}/deactivate", request, _jsonOptions);

            // Unlike activation, any non-2xx status gives false before the body is read.
            if (!response.IsSuccessStatusCode) return false;

            // The reply is read with the activation response type, and only an explicit success
            // counts; a null body gives false.
            var apiResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>(_jsonOptions);
            return apiResponse?.IsSuccess == true;
        }
        catch
        {
            // Every failure, network or server refusal alike, collapses into false, so callers
            // cannot tell them apart.
            return false;
        }
    }

    public async Task<bool> ValidateCachedLicenseAsync(string email, string licenseKey, string machineId)
    {
        // Re-activate to check if the license still belongs to this machine
        var result = await ActivateAsync(email, licenseKey, machineId);
        // True only when the server accepts this machine again; network errors and timeouts also
        // give false.
        return result.IsSuccess;
    }

    public void Dispose()
    {
        // Releases the shared client; the service must not be used after this.
        _httpClient.Dispose();
    }
}
