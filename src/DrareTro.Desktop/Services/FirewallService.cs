using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DrareTro.Desktop.Services;

/// <summary>
/// Opens the server's port in the Windows firewall, so the phone can reach it.
/// </summary>
public sealed class FirewallService
{
    /// <summary>
    /// Win32 error raised when the user declines the elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Adds an inbound allow rule for TCP on the port through netsh, started elevated so that
    /// Windows' elevation prompt is the prompt. Any failure but a declined prompt faults the task.
    /// </summary>
    public Task PromptForFirewallRuleAsync(int port)
    {
        return Task.Run(() =>
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall add rule name=\"DrareTro (TCP {port})\" dir=in action=allow protocol=TCP localport={port}",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                process?.WaitForExit();
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                // The user declined the prompt.
            }
        });
    }
}
