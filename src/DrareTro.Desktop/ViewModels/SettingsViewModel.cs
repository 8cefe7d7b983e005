/*
 * Backs a settings window by copying a saved config object into bindable properties and writing
 * each edit straight back through the config service. Commands use the same config to drive the
 * HTTP server host, startup registration, the firewall prompt and the license service. The
 * constructor loads the config once and then fills the properties and the two status displays.
 * Every change handler and command edits that one shared `_config` instance and saves it whole.
 * Pairing, log viewing and closing after deactivation are only signalled through events for the
 * window to handle.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DrareTro.Core.Models;
using DrareTro.Core.Services;
using DrareTro.Desktop.Services;
using System.Windows;
using System.Windows.Media;
using System;
using System.Diagnostics;

namespace DrareTro.Desktop.ViewModels;

/// <summary>
/// ViewModel for the Settings window.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IConfigService _configService;
    private readonly StartupService _startupService;
    private readonly HttpServerHost _httpServerHost;
    private readonly FirewallService _firewallService;
    private readonly ILicenseService _licenseService;
    private readonly MachineIdService _machineIdService;
    /// <summary>
    /// The single in-memory copy of the settings, which every handler mutates and saves in full;
    /// `RefreshLicenseInfo` swaps it for a freshly loaded instance.
    /// </summary>
    private DrareTroConfig _config;

    [ObservableProperty]
    private bool _runOnStartup;

    [ObservableProperty]
    private bool _showNotification;

    [ObservableProperty]
    private int _maxCodeAgeSeconds;

    [ObservableProperty]
    private bool _showFullCodesInLogs;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private string _desktopId = string.Empty;

    [ObservableProperty]
    private string _host = string.Empty;

    [ObservableProperty]
    private string _serverStatus = string.Empty;

    [ObservableProperty]
    private Brush _serverStatusBrush = Brushes.Green;

    // License section
    [ObservableProperty]
    private string _licenseStatusText = string.Empty;

    [ObservableProperty]
    private Brush _licenseStatusBrush = Brushes.Gray;

    [ObservableProperty]
    private string _licenseEmail = string.Empty;

    [ObservableProperty]
    private string _seatsText = string.Empty;

    [ObservableProperty]
    private string _activationId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotLicensed))]
    private bool _isLicensed;

    /// <summary>
    /// Inverse of `IsLicensed` for bindings; it refreshes because `IsLicensed` also raises change
    /// notification for this name.
    /// </summary>
    public bool IsNotLicensed => !IsLicensed;

    [ObservableProperty]
    private bool _isDeactivating;

    /// <summary>
    /// Raised when the user wants to open the pair phone window.
    /// </summary>
    public event EventHandler? PairingRequested;

    /// <summary>
    /// Raised when the user wants to view logs.
    /// </summary>
    public event EventHandler? LogsRequested;

    /// <summary>
    /// Raised when the license is deactivated and the app should close.
    /// </summary>
    public event EventHandler? LicenseDeactivated;

    public SettingsViewModel(
        IConfigService configService,
        StartupService startupService,
        HttpServerHost httpServerHost,
        FirewallService firewallService,
        ILicenseService licenseService,
        MachineIdService machineIdService)
    {
        _configService = configService;
        _startupService = startupService;
        _httpServerHost = httpServerHost;
        _firewallService = firewallService;
        _licenseService = licenseService;
        _machineIdService = machineIdService;
        // Must run before the three calls below, since each of them reads `_config`.
        _config = _configService.LoadConfig();

        LoadFromConfig();
        UpdateServerStatus();
        UpdateLicenseStatus();
    }

    /// <summary>
    /// Assigning these generated properties fires the matching `On...Changed` handlers whenever a
    /// value differs from the field default. So a saved `RunOnStartup` of true is saved again and
    /// re-applied to startup registration during construction.
    /// </summary>
    private void LoadFromConfig()
    {
        RunOnStartup = _config.RunOnStartup;
        ShowNotification = _config.ShowNotification;
        MaxCodeAgeSeconds = _config.MaxCodeAgeSeconds;
        ShowFullCodesInLogs = _config.ShowFullCodesInLogs;
        Port = _config.Port;
        DesktopId = _config.DesktopId;
        Host = _config.Host;
    }

    partial void OnRunOnStartupChanged(bool value)
    {
        _config.RunOnStartup = value;
        _configService.SaveConfig(_config);
        _startupService.SetStartupEnabled(value);
    }

    partial void OnShowNotificationChanged(bool value)
    {
        _config.ShowNotification = value;
        _configService.SaveConfig(_config);
    }

    partial void OnMaxCodeAgeSecondsChanged(int value)
    {
        // Only the stored value is clamped to 10–300; the bound property keeps what was entered,
        // so typing 5 saves 10 while the field still shows 5.
        if (value < 10) value = 10;
        if (value > 300) value = 300;
        _config.MaxCodeAgeSeconds = value;
        _configService.SaveConfig(_config);
    }

    partial void OnShowFullCodesInLogsChanged(bool value)
    {
        _config.ShowFullCodesInLogs = value;
        _configService.SaveConfig(_config);
    }

    [RelayCommand]
    private async Task ApplyPort()
    {
        if (Port < 1024 || Port > 65535)
        {
            MessageBox.Show(
                "Port must be between 1024 and 65535.",
                "Invalid Port",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Nothing is restarted or saved when the entered port matches the running one, e.g. 8080
        // while the host already listens on 8080.
        if (Port == _httpServerHost.CurrentPort)
        {
            return;
        }

        // Restarting before saving means a port the server cannot bind is never written to the
        // config.
        var success = await _httpServerHost.RestartOnPortAsync(Port);
        if (success)
        {
            _config.Port = Port;
            _configService.SaveConfig(_config);

            // Prompt for a firewall rule for the new port
            await _firewallService.PromptForFirewallRuleAsync(Port);
            // The status is read back from the host, so it shows the port it actually reports.
            UpdateServerStatus();
        }
        else
        {
            MessageBox.Show(
                $"Could not start server on port {Port}.\n\n" +
                "The port may be in use by another application.\n" +
                "Please try a different port.",
                "Server Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Revert to previous port
            Port = _config.Port;
            UpdateServerStatus();
        }
    }

    [RelayCommand]
    private void PairPhone()
    {
        PairingRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ViewLogs()
    {
        LogsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateServerStatus()
    {
        if (_httpServerHost.IsRunning)
        {
            ServerStatus = $"Server running on port {_httpServerHost.CurrentPort}";
            ServerStatusBrush = Brushes.Green;
        }
        else
        {
            ServerStatus = "Server not running";
            ServerStatusBrush = Brushes.Red;
        }
    }

    private void UpdateLicenseStatus()
    {
        // Copied first so `IsNotLicensed` bindings update along with the rest of the section.
        IsLicensed = _config.IsLicensed;

        if (_config.IsLicensed)
        {
            LicenseStatusText = "Licensed";
            LicenseStatusBrush = Brushes.Green;
            LicenseEmail = _config.LicenseEmail;
            // For example, `UsedMachines` 2 and `MaxMachines` 5 give "2 / 5 seats used".
            SeatsText = $"{_config.UsedMachines} / {_config.MaxMachines} seats used";
            ActivationId = _config.ActivationId;
        }
        else
        {
            LicenseStatusText = "Not Licensed";
            LicenseStatusBrush = Brushes.Red;
            LicenseEmail = string.Empty;
            SeatsText = string.Empty;
            ActivationId = string.Empty;
        }
    }

    /// <summary>
    /// Refreshes license information from the config.
    /// </summary>
    public void RefreshLicenseInfo()
    {
        // Replaces the shared config object, so later handlers save on top of this reloaded copy.
        _config = _configService.LoadConfig();
        UpdateLicenseStatus();
    }

    [RelayCommand]
    private async Task Deactivate()
    {
        // The check uses the config rather than the bound `IsLicensed` property, so the dialog
        // never appears when the config says the app is unlicensed.
        if (!_config.IsLicensed)
        {
            return;
        }

        var result = MessageBox.Show(
            "This will deactivate DrareTro on this computer.\n\nYou will need to enter your license key again to use DrareTro.\n\nAre you sure you want to continue?",
            "Deactivate License",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Set only after the user confirms, and reset in the `finally` block whatever the outcome.
        IsDeactivating = true;

        try
        {
            // The email, key and activation id all come from the config; the email and key are
            // left in place after a successful deactivation.
            var success = await _licenseService.DeactivateAsync(
                _config.LicenseEmail,
                _config.LicenseKey,
                _config.ActivationId);

            if (success)
            {
                // Clear license info
                _config.LicenseStatus = LicenseStatus.Unlicensed;
                _config.ActivationId = string.Empty;
                _config.UsedMachines = 0;
                // Saved before the status refresh and the message, so the cleared state is
                // persisted even if the window closes right after.
                _configService.SaveConfig(_config);

                UpdateLicenseStatus();

                MessageBox.Show(
                    "License deactivated successfully.\n\nDrareTro will now close. You can reactivate at any time.",
                    "Deactivated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // `MessageBox.Show` blocks, so listeners are told to close only after the user
                // dismisses the success message.
                LicenseDeactivated?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // On a reported failure the config is left untouched, so the license section still
                // shows the previous state.
                MessageBox.Show(
                    "Could not deactivate the license.\n\nPlease check your internet connection and try again.",
                    "Deactivation Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the service end up here with their message shown; `IsDeactivating`
            // is still reset by the `finally` block.
            MessageBox.Show(
                $"An error occurred: {ex.Message}",
                "Deactivation Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsDeactivating = false;
        }
    }

    [RelayCommand]
    private void BuyLicense()
    {
        try
        {
            // Shell execute hands the address to the system's default handler; any failure to
            // launch is silently swallowed below.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.product-site.example",
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore if browser can't be opened
        }
    }
}
