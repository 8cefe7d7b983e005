using System.Net;
using System.Net.Sockets;
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Tests;

/// <summary>
/// Holds the config in memory where the app keeps it in a DPAPI file.
/// </summary>
internal sealed class InMemoryConfigService(DrareTroConfig config) : IConfigService
{
    public DrareTroConfig Config { get; private set; } = config;

    public DrareTroConfig LoadConfig() => Config;

    public void SaveConfig(DrareTroConfig config) => Config = config;

    public bool ConfigExists() => true;

    public string GetConfigDirectory() => Path.GetTempPath();
}

/// <summary>
/// Keeps the last text copied, where the app writes to the Windows clipboard.
/// </summary>
internal sealed class RecordingClipboard : IClipboardService
{
    public string? Text { get; private set; }

    public bool Fails { get; set; }

    public bool SetText(string text)
    {
        if (Fails) return false;
        Text = text;
        return true;
    }
}

internal static class Loopback
{
    /// <summary>
    /// A port on this machine that nothing listens on at the time of the call.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
