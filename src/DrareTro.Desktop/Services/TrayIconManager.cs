/*
 * Shows the app's notification-area icon with a context menu whose items only raise events,
 * leaving the actual work to subscribers. The pause state lives in _isPaused. A menu click flips
 * it and raises PauseToggled, while SetPaused applies a state decided elsewhere; both refresh the
 * icon, tooltip and menu label. Notifications go out as toasts, with a balloon tip as fallback.
 * Dispose clears the toast history and releases the icon.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Toolkit.Uwp.Notifications;
using DrareTro.Core.Services;

namespace DrareTro.Desktop.Services;

public sealed class TrayIconManager : IDisposable
{
    private readonly TaskbarIcon _taskbarIcon;
    private readonly ILogService _logService;
    /// <summary>
    /// Kept so SetPaused can relabel the item; it is set once, by CreateContextMenu in the
    /// constructor.
    /// </summary>
    private MenuItem? _pauseMenuItem;
    private bool _disposed;
    private bool _isPaused;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    public event EventHandler? ShowSettingsRequested;
    public event EventHandler? ShowPairingRequested;
    public event EventHandler? ShowLogsRequested;
    public event EventHandler<bool>? PauseToggled;
    public event EventHandler? ExitRequested;

    public TrayIconManager(ILogService logService)
    {
        _logService = logService;
        _taskbarIcon = new TaskbarIcon
        {
            Visibility = Visibility.Visible,
            ToolTipText = "DrareTro - Ready"
        };

        SetIcon(false);
        CreateContextMenu();

        // Double-clicking the icon behaves like the Show item.
        _taskbarIcon.TrayMouseDoubleClick += (_, _) => ShowSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SetIcon(bool paused)
    {
        // Captured before the new icon is loaded; it is disposed at the end of the method.
        var oldIcon = _taskbarIcon.Icon;
        try
        {
            var iconPath = paused ? "Assets/DrareTro_paused.ico" : "Assets/DrareTro.ico";
            var uri = new Uri($"pack://application:,,,/{iconPath}");
            var resourceStream = System.Windows.Application.GetResourceStream(uri);
            if (resourceStream != null)
            {
                using (resourceStream.Stream)
                {
                    _taskbarIcon.Icon = new System.Drawing.Icon(resourceStream.Stream);
                }
            }
        }
        catch
        {
            // Any exception while loading, such as a missing resource, falls back to a drawn
            // circle: gray when paused, DodgerBlue otherwise.
            _taskbarIcon.Icon = CreateDefaultIcon(paused);
        }

        oldIcon?.Dispose();
    }

    private static System.Drawing.Icon CreateDefaultIcon(bool paused)
    {
        using var bitmap = new System.Drawing.Bitmap(16, 16);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        using var brush = new System.Drawing.SolidBrush(paused ? System.Drawing.Color.Gray : System.Drawing.Color.DodgerBlue);
        // A 12-pixel circle at (2,2) leaves a 2-pixel margin on every side of the 16x16 icon.
        graphics.FillEllipse(brush, 2, 2, 12, 12);
        var hIcon = bitmap.GetHicon();
        var tempIcon = System.Drawing.Icon.FromHandle(hIcon);
        // Icon.FromHandle does not own the handle, so the clone takes its own copy. After that,
        // the temporary icon is disposed and the GDI handle from GetHicon is freed through
        // DestroyIcon.
        var icon = (System.Drawing.Icon)tempIcon.Clone();
        tempIcon.Dispose();
        DestroyIcon(hIcon);
        return icon;
    }

    private void CreateContextMenu()
    {
        var contextMenu = new ContextMenu();

        var showItem = new MenuItem { Header = "Show DrareTro" };
        showItem.Click += (_, _) => ShowSettingsRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(showItem);

        contextMenu.Items.Add(new Separator());

        var pairingItem = new MenuItem { Header = "Pair new phone" };
        pairingItem.Click += (_, _) => ShowPairingRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(pairingItem);

        var logsItem = new MenuItem { Header = "View logs" };
        logsItem.Click += (_, _) => ShowLogsRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(logsItem);

        contextMenu.Items.Add(new Separator());

        _pauseMenuItem = new MenuItem { Header = "Pause receiving codes" };
        _pauseMenuItem.Click += (_, _) =>
        {
            // The label, icon and tooltip are updated before PauseToggled fires, so handlers
            // already see the new state in the UI.
            _isPaused = !_isPaused;
            _pauseMenuItem.Header = _isPaused ? "Resume receiving codes" : "Pause receiving codes";
            SetIcon(_isPaused);
            UpdateTooltip(_isPaused ? "DrareTro - Paused" : "DrareTro - Ready");
            PauseToggled?.Invoke(this, _isPaused);
        };
        contextMenu.Items.Add(_pauseMenuItem);

        contextMenu.Items.Add(new Separator());

        var exitItem = new MenuItem { Header = "Exit" };
        exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(exitItem);

        _taskbarIcon.ContextMenu = contextMenu;
    }

    public void UpdateTooltip(string text)
    {
        _taskbarIcon.ToolTipText = text;
    }

    /// <summary>
    /// The icon argument is used only by the balloon fallback; toasts ignore it.
    /// </summary>
    public void ShowNotification(string title, string message, BalloonIcon icon = BalloonIcon.Info)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .SetToastDuration(ToastDuration.Short)
                .Show();
        }
        catch (Exception ex)
        {
            _logService.LogWarning($"Failed to show toast notification: {ex.Message}");
            // Fallback if toasts fail
            _taskbarIcon.ShowBalloonTip(title, message, icon);
        }
    }

    /// <summary>
    /// Unlike the menu click, this does not raise PauseToggled, so state synced from elsewhere is
    /// not echoed back to subscribers.
    /// </summary>
    public void SetPaused(bool paused)
    {
        _isPaused = paused;
        SetIcon(paused);
        UpdateTooltip(paused ? "DrareTro - Paused" : "DrareTro - Ready");
        if (_pauseMenuItem != null)
        {
            _pauseMenuItem.Header = paused ? "Resume receiving codes" : "Pause receiving codes";
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        
        try
        {
            // Clear any lingering toast notifications from the Windows Action Center
            ToastNotificationManagerCompat.History.Clear();
        }
        catch
        {
            // Fail silently if clearing history fails (e.g. running without proper identity)
        }

        // The icon reference is read before the TaskbarIcon is disposed, and the icon itself is
        // disposed afterward.
        var icon = _taskbarIcon.Icon;
        _taskbarIcon.Dispose();
        icon?.Dispose();
    }
}
