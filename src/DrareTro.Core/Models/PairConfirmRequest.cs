using System.Text.Json.Serialization;

namespace DrareTro.Core.Models;

/// <summary>
/// Represents the phone's confirmation, sent to /api/pair-confirm, that it scanned the pairing QR
/// code.
/// </summary>
public sealed class PairConfirmRequest
{
    /// <summary>
    /// Gets the desktop ID from the pairing QR code.
    /// </summary>
    [JsonPropertyName("desktopId")]
    public string DesktopId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the phone's own ID.
    /// </summary>
    [JsonPropertyName("phoneId")]
    public string PhoneId { get; init; } = string.Empty;

    /// <summary>
    /// Gets when the phone sent the confirmation, in Unix milliseconds.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }

    /// <summary>
    /// Gets the Base64 HMAC-SHA256 of the canonical string under the shared secret.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// Gets the timestamp as a UTC date and time.
    /// </summary>
    public DateTime GetTimestampUtc()
    {
        return DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).UtcDateTime;
    }

    /// <summary>
    /// Builds the string the phone signs: desktopId|phoneId|timestamp.
    /// </summary>
    public string BuildCanonicalString()
    {
        return $"{DesktopId}|{PhoneId}|{Timestamp}";
    }
}
