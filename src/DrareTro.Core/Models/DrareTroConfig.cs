using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace DrareTro.Core.Models;

/// <summary>
/// Represents the license status of the application.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Not yet licensed.</summary>
    Unlicensed = 0,

    /// <summary>License is valid.</summary>
    Licensed = 1,

    /// <summary>License is invalid or expired.</summary>
    Invalid = 2
}

/// <summary>
/// Represents the application configuration stored on the desktop.
/// </summary>
public sealed class DrareTroConfig
{
    /// <summary>
    /// Gets or sets the unique desktop identifier.
    /// </summary>
    [JsonPropertyName("desktopId")]
    public string DesktopId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the shared secret for HMAC verification (Base64 encoded).
    /// </summary>
    [JsonPropertyName("sharedSecret")]
    public string SharedSecret { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the host/IP address the service listens on.
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the port number for the local service.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; } = 5055;

    /// <summary>
    /// Gets or sets whether to run on Windows startup.
    /// </summary>
    [JsonPropertyName("runOnStartup")]
    public bool RunOnStartup { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to show notifications when OTP are received.
    /// </summary>
    [JsonPropertyName("showNotification")]
    public bool ShowNotification { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum age of a code request in seconds (default: 60).
    /// </summary>
    [JsonPropertyName("maxCodeAgeSeconds")]
    public int MaxCodeAgeSeconds { get; set; } = 60;

    /// <summary>
    /// Gets or sets whether to show full OTP codes in logs (privacy setting).
    /// When false, only masks are stored in logs.
    /// </summary>
    [JsonPropertyName("showFullCodesInLogs")]
    public bool ShowFullCodesInLogs { get; set; }

    /// <summary>
    /// Gets or sets whether this is the first run (used for onboarding).
    /// </summary>
    [JsonPropertyName("isFirstRun")]
    public bool IsFirstRun { get; set; } = true;

    /// <summary>
    /// Gets or sets the license key.
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the activation ID.
    /// </summary>
    [JsonPropertyName("activationId")]
    public string ActivationId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the license status.
    /// </summary>
    [JsonPropertyName("licenseStatus")]
    public LicenseStatus LicenseStatus { get; set; } = LicenseStatus.Unlicensed;

    /// <summary>
    /// Gets or sets the maximum number of machines allowed for this license.
    /// </summary>
    [JsonPropertyName("maxMachines")]
    public int MaxMachines { get; set; }

    /// <summary>
    /// Gets or sets the number of machines currently activated.
    /// </summary>
    [JsonPropertyName("usedMachines")]
    public int UsedMachines { get; set; }

    /// <summary>
    /// Gets or sets the license email.
    /// </summary>
    [JsonPropertyName("licenseEmail")]
    public string LicenseEmail { get; set; } = string.Empty;

    /// <summary>
    /// Gets whether the application is licensed.
    /// </summary>
    [JsonIgnore]
    public bool IsLicensed => LicenseStatus == LicenseStatus.Licensed;

    /// <summary>
    /// Creates a default configuration with a generated desktop ID and shared secret.
    /// </summary>
    public static DrareTroConfig CreateDefault()
    {
        // Each call produces a fresh desktop ID and secret, so any phone paired against an earlier
        // config stops verifying.
        return new DrareTroConfig
        {
            DesktopId = Guid.NewGuid().ToString(),
            SharedSecret = GenerateSharedSecret(),
            Host = GetLocalIpAddress(),
            Port = 5055,
            RunOnStartup = true,
            ShowNotification = true,
            MaxCodeAgeSeconds = 60,
            ShowFullCodesInLogs = false,
            IsFirstRun = true
        };
    }

    /// <summary>
    /// Generates a random 256-bit shared secret encoded as Base64.
    /// </summary>
    private static string GenerateSharedSecret()
    {
        // 32 bytes gives a 256-bit HMAC key; Base64 makes it 44 characters for JSON and the QR
        // code.
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Gets the local IP address for LAN operation.
    /// </summary>
    public static string GetLocalIpAddress()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet; it only makes the OS pick the outbound
            // interface, whose address is then read back as the LAN address.
            socket.Connect("8.8.8.8", 65530);
            var endPoint = socket.LocalEndPoint as IPEndPoint;
            if (endPoint != null)
            {
                return endPoint.Address.ToString();
            }
        }
        catch
        {
            // Ignore
        }

        // Fallback: enumerate network interfaces
        try
        {
            // Reached only if the socket route fails or yields no endpoint; takes the first
            // non-loopback IPv4 address, which may not be the LAN-facing one on multi-homed
            // machines.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                {
                    return ip.ToString();
                }
            }
        }
        catch
        {
            // Ignore
        }

        // Last resort when both lookups fail; a phone cannot reach this address, so pairing only
        // works once a real address is found.
        return "127.0.0.1";
    }

    /// <summary>
    /// Regenerates the pairing details (new desktop ID and shared secret).
    /// </summary>
    public void RegeneratePairing()
    {
        // Changing the ID and secret invalidates every existing pairing; the config must be saved
        // and the new QR shown for phones to reconnect.
        DesktopId = Guid.NewGuid().ToString();
        SharedSecret = GenerateSharedSecret();
        Host = GetLocalIpAddress();
    }
}
