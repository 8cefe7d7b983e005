/*
 * Runs licence activation: the user's email and licence key are checked locally, then sent with
 * this machine's id to the licence service. On success the normalised key, email and the returned
 * activation details are written to the config, and ActivationSuccessful is raised one second
 * later. On failure the service's reason code becomes a readable error message. CanActivate and
 * IsNotActivating are computed rather than stored, so the generated change hooks at the end of the
 * class must raise their PropertyChanged notifications whenever an input or IsActivating changes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DrareTro.Core.Models;
using DrareTro.Core.Services;
using DrareTro.Desktop.Services;

namespace DrareTro.Desktop.ViewModels;

public partial class ActivationViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;
    private readonly IConfigService _configService;
    private readonly MachineIdService _machineIdService;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isActivating;

    [ObservableProperty]
    private bool _isActivated;

    [ObservableProperty]
    private string _activateButtonText = "Activate";

    /// <summary>
    /// False while a request is running, after a successful activation, or while the inputs fail
    /// IsValidInput, so the bound button stays disabled in all three cases.
    /// </summary>
    public bool CanActivate => !IsActivating && !IsActivated && IsValidInput();
    public bool IsNotActivating => !IsActivating;

    public event EventHandler? ActivationSuccessful;

    public ActivationViewModel(
        ILicenseService licenseService,
        IConfigService configService,
        MachineIdService machineIdService)
    {
        _licenseService = licenseService;
        _configService = configService;
        _machineIdService = machineIdService;
    }

    /// <summary>
    /// Email only needs to be non-blank and contain an '@' and a '.' somewhere, so "a@b" fails. The
    /// key is trimmed and matched case-insensitively, so " sc-ab12-cd34-ef56 " passes.
    /// </summary>
    private bool IsValidInput()
    {
        if (string.IsNullOrWhiteSpace(Email)) return false;
        if (!Email.Contains('@') || !Email.Contains('.')) return false;
        if (string.IsNullOrWhiteSpace(LicenseKey)) return false;
        return LicenseKeyPattern.IsMatch(LicenseKey.Trim());
    }

    private void ClearError()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }

    private void ShowError(string message)
    {
        HasError = true;
        ErrorMessage = message;
    }

    [RelayCommand]
    private async Task Activate()
    {
        // The command has no CanExecute attached, so this check is what actually blocks a call
        // with bad input.
        if (!IsValidInput())
        {
            ShowError("Please enter a valid email and license key.");
            return;
        }

        ClearError();
        IsActivating = true;

        try
        {
            // The key is sent trimmed and upper-cased, the same form that is saved to the config
            // on success, so a lower-case entry still matches.
            var machineId = _machineIdService.GetMachineId();
            var response = await _licenseService.ActivateAsync(
                Email.Trim(),
                LicenseKey.Trim().ToUpperInvariant(),
                machineId);

            if (response.IsSuccess)
            {
                // Save license to config
                var config = _configService.LoadConfig();
                config.LicenseKey = LicenseKey.Trim().ToUpperInvariant();
                config.LicenseEmail = Email.Trim();
                config.LicenseStatus = LicenseStatus.Licensed;
                // A missing activation id is stored as an empty string, so the config never holds
                // null here.
                config.ActivationId = response.ActivationId ?? string.Empty;
                config.MaxMachines = response.MaxMachines;
                config.UsedMachines = response.UsedMachines;
                _configService.SaveConfig(config);

                IsActivated = true;
                // IsActivating is still true during this pause because the finally block has not
                // run yet. The user sees the activated state for a second before listeners react
                // to the event.
                await Task.Delay(1000);
                ActivationSuccessful?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Any reason code not listed, including null, falls through to the generic failure
                // message.
                var message = response.Reason switch
                {
                    "invalid_license" => "Invalid license key or email. Please check your credentials.",
                    "invalid_request" => "Invalid request. Please check your credentials.",
                    "limit_exceeded" => "This license has reached its activation limit. Please deactivate another computer first.",
                    "rate_limited" => "Too many attempts. Please wait a moment and try again.",
                    "network_error" => "Could not connect to the license server. Please check your internet connection.",
                    "timeout" => "The request timed out. Please try again.",
                    _ => "Activation failed. Please try again or contact support."
                };
                ShowError(message);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the machine id, the service or the config save all end here, and
            // finally still resets IsActivating so the button text and state recover.
            ShowError($"An error occurred: {ex.Message}");
        }
        finally
        {
            IsActivating = false;
        }
    }

    [RelayCommand]
    private void BuyLicense()
    {
        try
        {
            // UseShellExecute must be true for a web address to open in the default handler rather
            // than being run as an executable. Any failure is swallowed.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.license-store.example",
                UseShellExecute = true
            });
        }
        catch
        {
            // Silently ignore if browser fails to open
        }
    }

    // Regex for license key validation: SC-XXXX-XXXX-XXXX
    private static readonly Regex LicenseKeyPattern = new(
        @"^SC-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Editing either field hides the previous error and re-evaluates CanActivate.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        ClearError();
        OnPropertyChanged(nameof(CanActivate));
    }

    partial void OnLicenseKeyChanged(string value)
    {
        ClearError();
        OnPropertyChanged(nameof(CanActivate));
    }

    /// <summary>
    /// Switches the button caption and notifies both computed properties that depend on
    /// IsActivating.
    /// </summary>
    partial void OnIsActivatingChanged(bool value)
    {
        ActivateButtonText = value ? "Activating..." : "Activate";
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(IsNotActivating));
    }
}
