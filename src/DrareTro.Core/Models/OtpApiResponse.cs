using System.Text.Json.Serialization;

namespace DrareTro.Core.Models;

/// <summary>
/// Represents the response to an OTP API request.
/// </summary>
public sealed class OtpApiResponse
{
    /// <summary>
    /// Gets the status: "ok", "paused", or "error".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether the OTP was copied to clipboard.
    /// </summary>
    [JsonPropertyName("copiedToClipboard")]
    public bool CopiedToClipboard { get; init; }

    /// <summary>
    /// Gets the reason for rejection (if status is "error").
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>
    /// Creates a success response.
    /// </summary>
    public static OtpApiResponse Success()
    {
        // Status strings "ok", "paused" and "error" are the wire values the phone side reads;
        // changing them breaks the JSON contract.
        return new OtpApiResponse
        {
            Status = "ok",
            CopiedToClipboard = true,
            Reason = null
        };
    }

    /// <summary>
    /// Creates a paused response.
    /// </summary>
    public static OtpApiResponse Paused()
    {
        // Paused counts as not copied but is not an error, so it gets its own status instead of
        // "error".
        return new OtpApiResponse
        {
            Status = "paused",
            CopiedToClipboard = false,
            Reason = "Service is paused"
        };
    }

    /// <summary>
    /// Creates an error response.
    /// </summary>
    public static OtpApiResponse Error(string reason)
    {
        // The reason text is passed through unchanged into the JSON "reason" field.
        return new OtpApiResponse
        {
            Status = "error",
            CopiedToClipboard = false,
            Reason = reason
        };
    }
}
