/*
 * Validates incoming pairing confirmations and OTP requests against the stored config, and copies
 * accepted codes to the clipboard. HandleOtpRequest runs its checks in a fixed order: license,
 * desktop ID, timestamp age, OTP format, HMAC, pause state, then clipboard write. The first
 * failing check ends the call with a failure result. Each outcome after the license check is also
 * written through ILogService as an OtpLogEntry. The pause flag is the only mutable state, and
 * OtpProcessed fires only after a successful copy.
 */
using DrareTro.Core.Models;

namespace DrareTro.Core.Services;

/// <summary>
/// Handles OTP processing logic including validation and clipboard operations.
/// </summary>
public sealed class OtpProcessor
{
    private readonly IClipboardService _clipboardService;
    private readonly ILogService _logService;
    private readonly IConfigService _configService;
    private readonly OtpSecurityService _securityService;
    /// <summary>
    /// Volatile so that a pause toggled on one thread is seen by request-handling threads on their
    /// next read, without a lock.
    /// </summary>
    private volatile bool _isPaused;

    /// <summary>
    /// Gets or sets whether the service is paused.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set => _isPaused = value;
    }

    /// <summary>
    /// Raised when an OTP is successfully processed.
    /// </summary>
    public event EventHandler<OtpProcessedEventArgs>? OtpProcessed;

    /// <summary>
    /// Initializes a new instance of the <see cref="OtpProcessor"/> class.
    /// </summary>
    public OtpProcessor(
        IClipboardService clipboardService,
        ILogService logService,
        IConfigService configService,
        OtpSecurityService securityService)
    {
        _clipboardService = clipboardService;
        _logService = logService;
        _configService = configService;
        _securityService = securityService;
    }

    /// <summary>
    /// Validates pairing confirmation request.
    /// </summary>
    public string? ValidatePairConfirm(PairConfirmRequest request)
    {
        // Config is reloaded on every call, so saved changes such as a regenerated secret apply to
        // the next request. Pair confirmation does not check the license.
        var config = _configService.LoadConfig();

        // Validate desktop ID
        if (!string.Equals(request.DesktopId, config.DesktopId, StringComparison.OrdinalIgnoreCase))
        {
            _logService.LogWarning("Rejected pair confirm: desktop ID mismatch");
            return "Desktop ID mismatch";
        }

        // Validate timestamp
        if (!_securityService.ValidateTimestamp(request.GetTimestampUtc(), config.MaxCodeAgeSeconds))
        {
            _logService.LogWarning("Rejected pair confirm: timestamp expired");
            return "Timestamp expired";
        }

        // Validate HMAC
        var canonicalString = request.BuildCanonicalString();
        if (!_securityService.VerifyHmac(canonicalString, request.Signature, config.SharedSecret))
        {
            _logService.LogWarning("Rejected pair confirm: HMAC verification failed");
            return "Invalid HMAC";
        }

        _logService.LogInfo($"Pairing confirmed for phone: {request.PhoneId}");
        // Null means the pairing was accepted; any non-null return is the rejection reason. No OTP
        // log entry is written for pairing either way.
        return null; // Success
    }

    /// <summary>
    /// Processes an incoming OTP request.
    /// </summary>
    public OtpProcessingResult HandleOtpRequest(OtpRequest request)
    {
        var config = _configService.LoadConfig();

        // Check license
        if (!config.IsLicensed)
        {
            _logService.LogWarning("Rejected OTP request: application is not licensed");
            // A license rejection only writes a warning line and returns; unlike later rejections,
            // no OtpLogEntry is recorded.
            return OtpProcessingResult.NotLicensed(request.RequestId);
        }

        // Step 1: Validate desktop ID
        if (!string.Equals(request.DesktopId, config.DesktopId, StringComparison.OrdinalIgnoreCase))
        {
            _logService.LogWarning($"Rejected OTP request: desktop ID mismatch. Expected: {config.DesktopId}, Got: {request.DesktopId}");
            var result = OtpProcessingResult.Failure("Desktop ID mismatch", request.RequestId);
            // Passing false for showFullCode makes the entry use the result's MaskedOtp, which
            // Failure leaves empty, so rejected entries carry no code at all.
            LogOtpEvent(result, false, request.Otp);
            return result;
        }

        // Step 2: Validate timestamp
        if (!_securityService.ValidateTimestamp(request.Timestamp, config.MaxCodeAgeSeconds))
        {
            // Reached when the request is older than MaxCodeAgeSeconds or more than 5 seconds
            // ahead of local UTC. With the default of 60, a request stamped 61 seconds ago lands
            // here, and one 4 seconds ahead passes.
            _logService.LogWarning($"Rejected OTP request: timestamp too old or in future. Timestamp: {request.Timestamp:O}");
            var result = OtpProcessingResult.Failure("Timestamp expired", request.RequestId);
            LogOtpEvent(result, false, request.Otp);
            return result;
        }

        // Step 3: Validate OTP format
        if (!_securityService.ValidateOtpFormat(request.Otp))
        {
            _logService.LogWarning("Rejected OTP request: invalid OTP format");
            var result = OtpProcessingResult.Failure("Invalid OTP format", request.RequestId);
            LogOtpEvent(result, false, request.Otp);
            return result;
        }

        // Step 4: Verify HMAC
        var canonicalString = request.BuildCanonicalString();
        if (!_securityService.VerifyHmac(canonicalString, request.Hmac, config.SharedSecret))
        {
            _logService.LogWarning("Rejected OTP request: HMAC verification failed");
            var result = OtpProcessingResult.Failure("Invalid HMAC", request.RequestId);
            LogOtpEvent(result, false, request.Otp);
            return result;
        }

        // Step 5: Check if paused
        var maskedOtp = _securityService.MaskOtp(request.Otp);

        // Pause is checked only after every validation, so a paused service still rejects bad
        // requests with their specific reasons. A valid request gets IsSuccess true, nothing is
        // copied, and the entry shows the masked code, for example "123456" as "12****", unless
        // full codes are enabled.
        if (_isPaused)
        {
            _logService.LogInfo($"OTP request received but service is paused. Source: {request.SourceLabel}");
            var pausedResult = OtpProcessingResult.Paused(maskedOtp, request.SourceLabel, request.RequestId);
            LogOtpEvent(pausedResult, config.ShowFullCodesInLogs, request.Otp);
            return pausedResult;
        }

        // Step 6: Copy to clipboard
        bool clipboardSuccess;
        // Both a thrown exception and a false return from SetText produce the same "Clipboard
        // write failed" result. Callers cannot tell the two apart from the result alone.
        try
        {
            clipboardSuccess = _clipboardService.SetText(request.Otp);
        }
        catch (Exception ex)
        {
            _logService.LogError("Failed to copy OTP to clipboard", ex);
            var result = OtpProcessingResult.Failure("Clipboard write failed", request.RequestId);
            LogOtpEvent(result, false, request.Otp);
            return result;
        }

        if (!clipboardSuccess)
        {
            _logService.LogError("Clipboard service returned false", null);
            var result = OtpProcessingResult.Failure("Clipboard write failed", request.RequestId);
            LogOtpEvent(result, false, request.Otp);
            return result;
        }

        // Success!
        _logService.LogInfo($"OTP copied to clipboard. Source: {request.SourceLabel}, Code: {maskedOtp}");

        var successResult = OtpProcessingResult.Success(maskedOtp, request.SourceLabel, request.RequestId);
        // The full OTP reaches the log only when ShowFullCodesInLogs is true; otherwise the masked
        // form is stored with status "Copied to clipboard".
        LogOtpEvent(successResult, config.ShowFullCodesInLogs, request.Otp);

        // Fire event for UI updates
        OtpProcessed?.Invoke(this, new OtpProcessedEventArgs(maskedOtp, request.SourceLabel, config.ShowNotification));

        // OtpProcessed has already run its subscribers synchronously on this thread, after the
        // success entry was logged.
        return successResult;
    }

    /// <summary>
    /// Applies the privacy choice through OtpLogEntry.FromResult before handing the entry to the
    /// log service.
    /// </summary>
    private void LogOtpEvent(OtpProcessingResult result, bool showFullCode, string fullOtp)
    {
        var entry = OtpLogEntry.FromResult(result, showFullCode, fullOtp);
        _logService.LogOtpEvent(entry);
    }
}

/// <summary>
/// Event arguments for OTP processed events.
/// </summary>
public sealed class OtpProcessedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the masked OTP that was copied.
    /// </summary>
    public string MaskedOtp { get; }

    /// <summary>
    /// Gets the source label.
    /// </summary>
    public string SourceLabel { get; }

    /// <summary>
    /// Gets whether notification should be shown.
    /// </summary>
    public bool ShowNotification { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="OtpProcessedEventArgs"/> class.
    /// </summary>
    public OtpProcessedEventArgs(string maskedOtp, string sourceLabel, bool showNotification)
    {
        // ShowNotification is captured from the config loaded for this request, so handlers need
        // not reload settings.
        MaskedOtp = maskedOtp;
        SourceLabel = sourceLabel;
        ShowNotification = showNotification;
    }
}
