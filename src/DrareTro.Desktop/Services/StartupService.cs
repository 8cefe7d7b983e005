/*
 * Turns launch at logon on or off for the current user. It writes or deletes a value named
 * DrareTro under the current user's Run key, holding the quoted executable path. Every registry
 * failure is swallowed, so callers learn the outcome only by calling IsRegisteredForStartup.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DrareTro.Desktop.Services;

/// <summary>
/// Manages the Windows Startup registry key for the application.
/// </summary>
public sealed class StartupService
{
    private const string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "DrareTro";

    public bool IsRegisteredForStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            var value = key?.GetValue(AppName) as string;
            // A value that is present but empty counts as not registered.
            return !string.IsNullOrEmpty(value);
        }
        catch
        {
            return false;
        }
    }

    public void RegisterForStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            // The Run key is only opened, never created, so a missing key silently leaves startup
            // off.
            if (key == null) return;
            
            // Fallback to AppContext base directory
            var path = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DrareTro.exe");
            // Quotes keep a path that contains spaces together as one command.
            key.SetValue(AppName, $"\"{path}\"");
        }
        catch
        {
            // Ignore failures
        }
    }

    public void UnregisterForStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            if (key == null) return;
            
            key.DeleteValue(AppName, false);
        }
        catch
        {
            // Ignore failures
        }
    }

    public void SetStartupEnabled(bool enabled)
    {
        if (enabled)
        {
            RegisterForStartup();
        }
        else
        {
            UnregisterForStartup();
        }
    }
}
