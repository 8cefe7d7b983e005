/*
 * Runs the desktop app as a single tray-resident instance: it builds every service by hand,
 * requires license activation, starts the local HTTP server and then waits for tray, window and
 * server events. Startup runs asynchronously on the dispatcher. InitializeAppAsync takes the
 * instance lock, wires services and tray events, may await the activation window, applies the
 * run-on-startup setting, starts the server, and then handles the first-run or just-activated
 * notices. Each window is created on demand and reused while it is loaded, and its Closed handler
 * clears the field so the next request builds a fresh one. Server and OTP events are marshalled to
 * the UI thread through Dispatcher.InvokeAsync, and ExitApplication funnels shutdown into OnExit,
 * which disposes the long-lived services.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using DrareTro.Desktop.Services;
using DrareTro.Desktop.ViewModels;
using DrareTro.Desktop.Views;
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Desktop;

public partial class App : Application
{
    private SingleInstanceManager? _singleInstanceManager;
    private TrayIconManager? _trayIconManager;
    private HttpServerHost? _httpServerHost;
    private OtpProcessor? _otpProcessor;
    private DpapiConfigService? _configService;
    private FileLogService? _logService;
    private WpfClipboardService? _clipboardService;
    private OtpSecurityService? _securityService;
    private StartupService? _startupService;
    private FirewallService? _firewallService;
    private LicenseService? _licenseService;
    private MachineIdService? _machineIdService;
    private SettingsWindow? _settingsWindow;
    private PairingWindow? _pairingWindow;
    private LogsWindow? _logsWindow;
    private ActivationWindow? _activationWindow;
    /// <summary>
    /// Set once by ExitApplication so repeated exit requests, including ones raised while windows
    /// are being closed during shutdown, return without running shutdown twice.
    /// </summary>
    private volatile bool _isShuttingDown;
    internal bool IsShuttingDown => _isShuttingDown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Startup is queued on the dispatcher instead of awaited here, so OnStartup returns at
        // once while the async work, including awaiting the activation window, still runs on the
        // UI thread.
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await InitializeAppAsync();
            }
            catch (Exception ex)
            {
                // The log service may still be null if the failure came before InitializeServices
                // created it.
                _logService?.LogError("Fatal error during startup", ex);
                MessageBox.Show(
                    $"DrareTro failed to start: {ex.Message}",
                    "DrareTro - Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                ExitApplication();
            }
        });
    }

    private async Task InitializeAppAsync()
    {
        // Initialize single instance manager first so we can bail out early if already running
        _singleInstanceManager = new SingleInstanceManager();
        // A false result means another process already holds the instance lock.
        if (!_singleInstanceManager.TryAcquire())
        {
            // Another DrareTro is already running; exit silently
            ExitApplication();
            return;
        }

        // Hook up to be notified when a second instance starts
        _singleInstanceManager.SecondInstanceStarted += (_, _) => Dispatcher.InvokeAsync(ShowSettingsWindow);

        // Initialize services
        InitializeServices();

        // Check config for first run or unlicensed state
        var config = _configService!.LoadConfig();

        // Tracks whether activation happened in this launch, so a returning user gets an
        // "Activated" balloon instead of the first-run flow.
        bool justActivated = false;

        // If the user is not licensed, force the Activation Window
        if (!config.IsLicensed)
        {
            // Everything after this await, including the server start, waits until the activation
            // window has closed.
            var activationSuccess = await ShowActivationWindowAsync();
            
            if (!activationSuccess)
            {
                // User closed the window without activating; exit gracefully
                ExitApplication();
                return;
            }

            // Reload config as the ActivationWindow has saved the license key and email
            config = _configService.LoadConfig();
            justActivated = true;
        }

        // Apply startup setting
        _startupService!.SetStartupEnabled(config.RunOnStartup);

        // Start HTTP server
        var serverStarted = await _httpServerHost!.StartAsync(config.Port);
        // On failure the first-run branch is skipped, so IsFirstRun stays true and the firewall
        // prompt and pairing window come on the next launch instead.
        if (!serverStarted)
        {
            MessageBox.Show(
                $"DrareTro could not start the HTTP server on port {config.Port}.\n\n" +
                "The port may be in use by another application.\n" +
                "Please open Settings and choose a different port.",
                "DrareTro - Server Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // Show settings so user can configure a different port
            ShowSettingsWindow();
        }
        else if (config.IsFirstRun)
        {
            // Handle first run: prompt for firewall, show pairing window
            config.IsFirstRun = false;
            // The cleared flag is saved before the firewall prompt and pairing window are shown.
            _configService.SaveConfig(config);

            // Prompt for firewall rule (fire and forget, don't delay the app)
            _firewallService!.PromptForFirewallRuleAsync(config.Port).ContinueWith(t =>
            {
                // With OnlyOnFaulted this check always passes; the continuation only logs the
                // failure so startup never waits on the prompt.
                if (t.IsFaulted)
                {
                    // The task's Exception is an AggregateException, so the inner exception
                    // carries the real message.
                    _logService?.LogWarning($"Firewall prompt failed: {t.Exception?.InnerException?.Message}");
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Show pairing window
            ShowPairingWindow();

            _trayIconManager?.ShowNotification(
                "DrareTro is ready!",
                "Pair your phone to start receiving OTP codes.",
                BalloonIcon.Info);
        }
        else if (justActivated)
        {
            _trayIconManager?.ShowNotification(
                "DrareTro Activated",
                "DrareTro is now running in the system tray.",
                BalloonIcon.Info);
        }

        // Hook up OTP processed notifications
        _otpProcessor!.OtpProcessed += OnOtpProcessed;
    }

    /// <summary>
    /// Turns the window's lifetime into a Task that completes only on Closed. The result is true
    /// only if ActivationSuccessful fired first, so closing the window by hand yields false.
    /// </summary>
    private Task<bool> ShowActivationWindowAsync()
    {
        var tcs = new TaskCompletionSource<bool>();
        // A captured local that the success handler sets and the Closed handler reads.
        bool activatedSuccessfully = false;

        var viewModel = new ActivationViewModel(_licenseService!, _configService!, _machineIdService!);
        _activationWindow = new ActivationWindow
        {
            DataContext = viewModel
        };

        viewModel.ActivationSuccessful += (_, _) =>
        {
            activatedSuccessfully = true;
            // Closing is queued rather than done inside the view model's event; Closed then
            // reports the true result.
            Dispatcher.InvokeAsync(() => _activationWindow?.Close());
        };

        _activationWindow.Closed += (_, _) =>
        {
            _activationWindow = null;
            // TrySetResult tolerates a second completion attempt without throwing.
            tcs.TrySetResult(activatedSuccessfully);
        };

        // Show rather than ShowDialog keeps the dispatcher pumping, so the awaiting startup
        // resumes through the task.
        _activationWindow.Show();
        return tcs.Task;
    }

    /// <summary>
    /// Order matters: the config service comes first because the log directory comes from it, the
    /// OTP processor needs the clipboard, log, config and security services, and the server needs
    /// the processor.
    /// </summary>
    private void InitializeServices()
    {
        // Config service
        _configService = new DpapiConfigService();

        // Log service
        var configDir = _configService.GetConfigDirectory();
        // Log files are written inside the config directory.
        _logService = new FileLogService(configDir);

        // Clipboard service
        _clipboardService = new WpfClipboardService();

        // Security service
        _securityService = new OtpSecurityService();

        // License services
        _licenseService = new LicenseService();
        _machineIdService = new MachineIdService();

        // OTP processor
        _otpProcessor = new OtpProcessor(_clipboardService, _logService, _configService, _securityService);

        // HTTP server
        _httpServerHost = new HttpServerHost(_logService, _otpProcessor);
        // Server and pairing events are handled through the dispatcher below.
        _httpServerHost.ServerError += OnServerError;
        _httpServerHost.PairingCompleted += OnPairingCompleted;

        // Startup service
        _startupService = new StartupService();

        // Firewall service
        _firewallService = new FirewallService();

        // Tray icon
        _trayIconManager = new TrayIconManager(_logService);
        _trayIconManager.ShowSettingsRequested += (_, _) => ShowSettingsWindow();
        _trayIconManager.ShowPairingRequested += (_, _) => ShowPairingWindow();
        _trayIconManager.ShowLogsRequested += (_, _) => ShowLogsWindow();
        _trayIconManager.PauseToggled += OnPauseToggled;
        _trayIconManager.ExitRequested += (_, _) => ExitApplication();

        // Logged only after every service and tray handler is wired.
        _logService.LogInfo("DrareTro Desktop started");
    }

    /// <summary>
    /// Subscribed at the very end of InitializeAppAsync, so no notification shows before startup
    /// completes.
    /// </summary>
    private void OnOtpProcessed(object? sender, OtpProcessedEventArgs e)
    {
        if (!e.ShowNotification) return;

        Dispatcher.InvokeAsync(() =>
        {
            // With SourceLabel "Phone" the balloon reads "Code copied to clipboard (Source:
            // Phone)"; with null or empty, no suffix is added.
            var sourceInfo = string.IsNullOrEmpty(e.SourceLabel) ? "" : $" (Source: {e.SourceLabel})";
            _trayIconManager?.ShowNotification("DrareTro", "Code copied to clipboard" + sourceInfo, BalloonIcon.Info);
        });
    }

    private void OnServerError(object? sender, HttpServerErrorEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            _trayIconManager?.ShowNotification(
                "DrareTro - Server Error",
                $"Failed to start server on port {e.Port}: {e.Message}",
                BalloonIcon.Error);
        });
    }

    private void OnPairingCompleted(object? sender, PairingCompletedEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // If no pairing window is open, the completion is not shown anywhere.
            _pairingWindow?.ShowPairingSuccess();
        });
    }

    /// <summary>
    /// Pause state lives on the OTP processor; if the processor is null the toggle is ignored and
    /// nothing is logged.
    /// </summary>
    private void OnPauseToggled(object? sender, bool isPaused)
    {
        if (_otpProcessor != null)
        {
            _otpProcessor.IsPaused = isPaused;
            _logService?.LogInfo(isPaused ? "OTP receiving paused" : "OTP receiving resumed");
        }
    }

    private void ShowSettingsWindow()
    {
        // True both when the field is null and when the window is no longer loaded, so a new view
        // model and window are built in either case.
        if (_settingsWindow is not { IsLoaded: true })
        {
            var viewModel = new SettingsViewModel(
                _configService!, _startupService!, _httpServerHost!, _firewallService!, _licenseService!, _machineIdService!);
            viewModel.PairingRequested += (_, _) => ShowPairingWindow();
            viewModel.LogsRequested += (_, _) => ShowLogsWindow();
            // Deactivating the license ends the app, so the next launch goes through the
            // activation window again.
            viewModel.LicenseDeactivated += (_, _) => ExitApplication();

            _settingsWindow = new SettingsWindow { DataContext = viewModel };
            // Clearing the field lets the next request build a fresh window instead of reusing a
            // closed one.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }

        _settingsWindow.Show();
        _settingsWindow.Activate();
        // Restores the window if it was minimized; Activate alone brings it forward without
        // restoring.
        _settingsWindow.WindowState = WindowState.Normal;
    }

    private void ShowPairingWindow()
    {
        // The same create-or-reuse pattern as the settings window, with its own view model.
        if (_pairingWindow is not { IsLoaded: true })
        {
            var viewModel = new PairingViewModel(_configService!);
            _pairingWindow = new PairingWindow { DataContext = viewModel };
            _pairingWindow.Closed += (_, _) => _pairingWindow = null;
        }

        _pairingWindow.Show();
        _pairingWindow.Activate();
        _pairingWindow.WindowState = WindowState.Normal;
    }

    private void ShowLogsWindow()
    {
        if (_logsWindow is not { IsLoaded: true })
        {
            // The logs view model reads from the same log service instance that the rest of the
            // app writes to.
            var viewModel = new LogsViewModel(_logService!, _configService!);
            _logsWindow = new LogsWindow { DataContext = viewModel };
            _logsWindow.Closed += (_, _) => _logsWindow = null;
        }

        _logsWindow.Show();
        _logsWindow.Activate();
        _logsWindow.WindowState = WindowState.Normal;
    }

    private void ExitApplication()
    {
        // The guard is what makes the nested exit call raised by closing the activation window
        // below return harmlessly.
        if (_isShuttingDown) return;
        _isShuttingDown = true;
        _logService?.LogInfo("DrareTro Desktop shutting down");

        // Each Close runs that window's Closed handler. Closing the activation window completes
        // its task with false, which leads InitializeAppAsync into ExitApplication again.
        _settingsWindow?.Close();
        _pairingWindow?.Close();
        _logsWindow?.Close();
        _activationWindow?.Close();

        // Shutdown ends the application, and WPF then calls OnExit.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposal happens here rather than in ExitApplication, so it also runs when the app shuts
        // down by another route.
        _httpServerHost?.Dispose();
        _trayIconManager?.Dispose();
        _singleInstanceManager?.Dispose();
        _licenseService?.Dispose();
        base.OnExit(e);
    }
}
