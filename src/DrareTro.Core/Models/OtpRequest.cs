using System.Text.Json.Serialization;

namespace DrareTro.Core.Models;

/// <summary>
/// Represents a one-time code sent by the paired phone to /api/otp.
/// </summary>
public sealed class OtpRequest
{
    /// <summary>
    /// Gets the desktop ID from the pairing QR code.
    /// </summary>
    [JsonPropertyName("desktopId")]
    public string DesktopId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the one-time code.
    /// </summary>
    [JsonPropertyName("otp")]
    public string Otp { get; init; } = string.Empty;

    /// <summary>
    /// Gets when the phone sent the code (UTC).
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets the label of the code's source, e.g. the sender of the SMS.
    /// </summary>
    [JsonPropertyName("sourceLabel")]
    public string SourceLabel { get; init; } = string.Empty;

    /// <summary>
    /// Gets the request ID chosen by the phone.
    /// </summary>
    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the Base64 HMAC-SHA256 of the canonical string under the shared secret.
    /// </summary>
    [JsonPropertyName("hmac")]
    public string Hmac { get; init; } = string.Empty;

    /// <summary>
    /// Builds the string the phone signs: desktopId|otp|timestamp in Unix seconds|sourceLabel|requestId.
    /// </summary>
    public string BuildCanonicalString()
    {
        // The timestamp is read as UTC, as ValidateTimestamp reads it.
        var unixSeconds = (long)(Timestamp - DateTime.UnixEpoch).TotalSeconds;
        return $"{DesktopId}|{Otp}|{unixSeconds}|{SourceLabel}|{RequestId}";
    }
}
