using System.Text.Json.Serialization;

namespace DrareTro.Core.Models;

/// <summary>
/// Represents the payload encoded in the pairing QR code.
/// </summary>
public sealed class PairingPayload
{
    /// <summary>
    /// Gets the payload type identifier.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "draretro-pairing";

    /// <summary>
    /// Gets the protocol version.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    /// <summary>
    /// Gets the desktop ID.
    /// </summary>
    [JsonPropertyName("desktopId")]
    public string DesktopId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the shared secret (Base64 encoded).
    /// </summary>
    [JsonPropertyName("sharedSecret")]
    public string SharedSecret { get; init; } = string.Empty;

    /// <summary>
    /// Gets the host/IP address.
    /// </summary>
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// Gets the port number.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; init; }

    /// <summary>
    /// Factory method to create a pairing payload from config.
    /// </summary>
    public static PairingPayload FromConfig(DrareTroConfig config)
    {
        // Type and Version are set explicitly rather than left to defaults, so the QR payload
        // always carries them even if the property defaults change.
        return new PairingPayload
        {
            Type = "draretro-pairing",
            Version = 1,
            DesktopId = config.DesktopId,
            SharedSecret = config.SharedSecret,
            Host = config.Host,
            Port = config.Port
        };
    }
}
