namespace DrareTro.Core.Models;

/// <summary>
/// Represents the result of processing an OTP request.
/// </summary>
public sealed class OtpProcessingResult
{
    /// <summary>
    /// Gets whether the OTP was successfully processed.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the failure reason if not successful.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Gets the masked OTP for display purposes.
    /// </summary>
    public string MaskedOtp { get; init; } = string.Empty;

    /// <summary>
    /// Gets when the OTP was received.
    /// </summary>
    public DateTime ReceivedUtc { get; init; }

    /// <summary>
    /// Gets the source label for the OTP.
    /// </summary>
    public string SourceLabel { get; init; } = string.Empty;

    /// <summary>
    /// Gets the request ID.
    /// </summary>
    public string RequestId { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether the OTP was copied to clipboard.
    /// </summary>
    public bool CopiedToClipboard { get; init; }

    /// <summary>
    /// Creates a successful processing result.
    /// </summary>
    public static OtpProcessingResult Success(string maskedOtp, string sourceLabel, string requestId)
    {
        // ReceivedUtc is stamped at creation, i.e. after validation and the clipboard write, not
        // when the request arrived.
        return new OtpProcessingResult
        {
            IsSuccess = true,
            Reason = null,
            MaskedOtp = maskedOtp,
            ReceivedUtc = DateTime.UtcNow,
            SourceLabel = sourceLabel,
            RequestId = requestId,
            CopiedToClipboard = true
        };
    }

    /// <summary>
    /// Creates a successful result but paused (OTP received but not copied).
    /// </summary>
    public static OtpProcessingResult Paused(string maskedOtp, string sourceLabel, string requestId)
    {
        // IsSuccess stays true while Reason is set; callers must check CopiedToClipboard rather
        // than Reason to tell a paused result from a copied one.
        return new OtpProcessingResult
        {
            IsSuccess = true,
            Reason = "Service is paused",
            MaskedOtp = maskedOtp,
            ReceivedUtc = DateTime.UtcNow,
            SourceLabel = sourceLabel,
            RequestId = requestId,
            CopiedToClipboard = false
        };
    }

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static OtpProcessingResult Failure(string reason, string requestId = "")
    {
        // MaskedOtp and SourceLabel are left empty so a rejected request leaves no part of the
        // code in the result.
        return new OtpProcessingResult
        {
            IsSuccess = false,
            Reason = reason,
            MaskedOtp = string.Empty,
            ReceivedUtc = DateTime.UtcNow,
            SourceLabel = string.Empty,
            RequestId = requestId,
            CopiedToClipboard = false
        };
    }

    /// <summary>
    /// Creates a failure result indicating the app is not licensed.
    /// </summary>
    public static OtpProcessingResult NotLicensed(string requestId = "")
    {
        // The reason is the fixed token "not_licensed" rather than a sentence, so it can be
        // matched by callers.
        return new OtpProcessingResult
        {
            IsSuccess = false,
            Reason = "not_licensed",
            MaskedOtp = string.Empty,
            ReceivedUtc = DateTime.UtcNow,
            SourceLabel = string.Empty,
            RequestId = requestId,
            CopiedToClipboard = false
        };
    }
}
