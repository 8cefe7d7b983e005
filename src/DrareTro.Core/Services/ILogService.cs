using DrareTro.Core.Models;

namespace DrareTro.Core.Services;

/// <summary>
/// Defines the interface for logging operations.
/// </summary>
public interface ILogService
{
    /// <summary>
    /// Logs a general information message.
    /// </summary>
    void LogInfo(string message);

    /// <summary>
    /// Logs a warning message.
    /// </summary>
    void LogWarning(string message);

    /// <summary>
    /// Logs an error message.
    /// </summary>
    void LogError(string message, Exception? ex = null);

    /// <summary>
    /// Logs an OTP event (received, accepted, or rejected).
    /// </summary>
    void LogOtpEvent(OtpLogEntry entry);

    /// <summary>
    /// Gets recent OTP events from logs.
    /// </summary>
    IReadOnlyList<OtpLogEntry> GetRecentOtpEntries(int count = 100);

    /// <summary>
    /// Exports OTP logs to a file.
    /// </summary>
    void ExportOtpLogs(string filePath);

    /// <summary>
    /// Clears all OTP logs.
    /// </summary>
    void ClearOtpLogs();
}
