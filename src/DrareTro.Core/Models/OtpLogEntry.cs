using System.Text.Json.Serialization;

namespace DrareTro.Core.Models;

/// <summary>
/// Represents a log entry for an OTP event, suitable for JSON serialization.
/// </summary>
public sealed class OtpLogEntry
{
    /// <summary>
    /// Gets when the code was received (local time).
    /// </summary>
    public DateTime ReceivedLocal { get; init; }

    /// <summary>
    /// Gets the displayed OTP (masked or full depending on ShowFullCodesInLogs).
    /// </summary>
    public string DisplayOtp { get; init; } = string.Empty;

    /// <summary>
    /// Gets the source label.
    /// </summary>
    public string SourceLabel { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether the operation was successful.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the status (copied, paused, or rejection reason).
    /// </summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Gets the request ID.
    /// </summary>
    public string RequestId { get; init; } = string.Empty;

    /// <summary>
    /// Creates a log entry from processing result, applying privacy rules.
    /// </summary>
    /// <param name="result">The OTP processing result.</param>
    /// <param name="showFullCode">Whether to show full code in logs (privacy setting).</param>
    /// <param name="fullOtp">The full OTP (only used if showFullCode is true).</param>
    public static OtpLogEntry FromResult(OtpProcessingResult result, bool showFullCode, string fullOtp)
    {
        // When showFullCode is false the full code is never read, so callers on rejection paths
        // pass false and the log keeps only the mask, which is empty for failures.
        string displayOtp = showFullCode ? fullOtp : result.MaskedOtp;

        // A success without a clipboard copy can only come from Paused, so it is labelled
        // "Paused"; failures embed the reason, e.g. "Rejected (Invalid HMAC)".
        string status = result.IsSuccess
            ? (result.CopiedToClipboard ? "Copied to clipboard" : "Paused")
            : $"Rejected ({result.Reason})";

        // ReceivedUtc is converted to local time here, so the stored entry no longer carries UTC.
        return new OtpLogEntry
        {
            ReceivedLocal = result.ReceivedUtc.ToLocalTime(),
            DisplayOtp = displayOtp,
            SourceLabel = result.SourceLabel,
            Status = status,
            IsSuccess = result.IsSuccess,
            RequestId = result.RequestId
        };
    }
}
