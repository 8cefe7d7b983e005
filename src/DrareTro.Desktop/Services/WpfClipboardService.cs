using System;
using System.Runtime.InteropServices;
using System.Threading;
using DrareTro.Core.Services;
using WpfClipboard = System.Windows.Clipboard;

namespace DrareTro.Desktop.Services;

public sealed class WpfClipboardService : IClipboardService
{
    /// <summary>
    /// Returns false instead of throwing on any failure, including timeout or shutdown.
    /// </summary>
    public bool SetText(string text)
    {
        try
        {
            // WPF clipboard must be accessed from an STA thread
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                SetClipboardText(text);
                return true;
            }

            var app = System.Windows.Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher == null) return false;
            // Invoking onto a dispatcher that is shutting down would never run, so those cases
            // return early.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return false;
            if (app is App desktopApp && desktopApp.IsShuttingDown) return false;

            // Use a timeout to avoid hanging the caller if the UI thread is blocked
            var operation = dispatcher.InvokeAsync(() => SetClipboardText(text));
            // After 2 seconds this returns false, but the queued operation may still run later and
            // set the clipboard. A write that threw leaves the task faulted, and the wait then
            // throws into the catch below.
            return operation.Task.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
            // Don't let clipboard failures crash the app
            return false;
        }
    }

    /// <summary>
    /// Up to 3 tries with 100 ms waits, then a fourth attempt whose exception propagates to
    /// SetText's catch.
    /// </summary>
    private static void SetClipboardText(string text)
    {
        // Retry a few times in case clipboard is locked by another app
        for (int i = 0; i < 3; i++)
        {
            try
            {
                WpfClipboard.SetText(text);
                return;
            }
            catch (ExternalException)
            {
                Thread.Sleep(100);
            }
        }

        // Final attempt, let it throw
        WpfClipboard.SetText(text);
    }
}
