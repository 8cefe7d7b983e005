// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which no registry here serves. It holds only
// what DrareTro calls and hands the work on to H.NotifyIcon.Wpf, the served continuation of that
// control.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// The symbol shown beside a balloon tip.
/// </summary>
public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error
}

/// <summary>
/// A notification-area icon; Visibility, ToolTipText, Icon, ContextMenu, TrayMouseDoubleClick and
/// Dispose come from H.NotifyIcon's TaskbarIcon.
/// </summary>
public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // An icon made in code is in no visual tree, so it is put in the tray here; efficiency
        // mode stays off because the app serves requests while it sits in the tray.
        ForceCreate(enablesEfficiencyMode: false);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        var icon = symbol switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None
        };
        ShowNotification(title, message, icon);
    }
}
