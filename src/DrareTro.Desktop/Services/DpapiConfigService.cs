using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Desktop.Services;

/// <summary>
/// Keeps the config as JSON in %APPDATA%\DrareTro, protected with DPAPI for the current user.
/// </summary>
public sealed class DpapiConfigService : IConfigService
{
    private const string ConfigFileName = "config.dat";
    /// <summary>
    /// The server reloads the config on every request while the UI saves it.
    /// </summary>
    private readonly object _lock = new();

    public string GetConfigDirectory()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrareTro");
        Directory.CreateDirectory(directory);
        return directory;
    }

    public bool ConfigExists()
    {
        return File.Exists(GetConfigPath());
    }

    public DrareTroConfig LoadConfig()
    {
        lock (_lock)
        {
            if (!ConfigExists())
            {
                // Saved at once, so the desktop ID and shared secret stay the same on the next load.
                var config = DrareTroConfig.CreateDefault();
                SaveConfig(config);
                return config;
            }

            var json = ProtectedData.Unprotect(
                File.ReadAllBytes(GetConfigPath()), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<DrareTroConfig>(json)!;
        }
    }

    public void SaveConfig(DrareTroConfig config)
    {
        lock (_lock)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(config);
            File.WriteAllBytes(GetConfigPath(),
                ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
    }

    private string GetConfigPath()
    {
        return Path.Combine(GetConfigDirectory(), ConfigFileName);
    }
}
