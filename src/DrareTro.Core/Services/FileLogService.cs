using System.Globalization;
using System.Text;
using System.Text.Json;
using DrareTro.Core.Models;

namespace DrareTro.Core.Services;

/// <summary>
/// Writes the application log as text and the OTP log as one JSON entry per line, both in one
/// directory.
/// </summary>
public sealed class FileLogService : ILogService
{
    private readonly string _logFilePath;
    private readonly string _otpLogFilePath;
    /// <summary>
    /// Server threads and the UI write and read the files at once.
    /// </summary>
    private readonly object _lock = new();

    public FileLogService(string logDirectory)
    {
        Directory.CreateDirectory(logDirectory);
        _logFilePath = Path.Combine(logDirectory, "draretro.log");
        _otpLogFilePath = Path.Combine(logDirectory, "otp_log.jsonl");
    }

    public void LogInfo(string message) => WriteLine("INFO", message);

    public void LogWarning(string message) => WriteLine("WARNING", message);

    public void LogError(string message, Exception? ex = null) =>
        WriteLine("ERROR", ex is null ? message : $"{message}: {ex}");

    public void LogOtpEvent(OtpLogEntry entry)
    {
        lock (_lock)
        {
            File.AppendAllText(_otpLogFilePath, JsonSerializer.Serialize(entry) + Environment.NewLine);
        }
    }

    public IReadOnlyList<OtpLogEntry> GetRecentOtpEntries(int count = 100)
    {
        // The file holds the oldest entry first; the list shows the newest first.
        return ReadOtpEntries().TakeLast(count).Reverse().ToList();
    }

    public void ExportOtpLogs(string filePath)
    {
        var csv = new StringBuilder("Time,Code,Source,Status,RequestId").AppendLine();
        foreach (var entry in ReadOtpEntries())
        {
            csv.AppendLine(string.Join(",",
                entry.ReceivedLocal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                CsvField(entry.DisplayOtp),
                CsvField(entry.SourceLabel),
                CsvField(entry.Status),
                CsvField(entry.RequestId)));
        }
        File.WriteAllText(filePath, csv.ToString());
    }

    public void ClearOtpLogs()
    {
        lock (_lock)
        {
            File.WriteAllText(_otpLogFilePath, string.Empty);
        }
    }

    private void WriteLine(string level, string message)
    {
        lock (_lock)
        {
            File.AppendAllText(_logFilePath,
                $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} [{level}] {message}{Environment.NewLine}");
        }
    }

    private List<OtpLogEntry> ReadOtpEntries()
    {
        lock (_lock)
        {
            if (!File.Exists(_otpLogFilePath)) return new List<OtpLogEntry>();

            return File.ReadLines(_otpLogFilePath)
                .Where(line => line.Length > 0)
                .Select(line => JsonSerializer.Deserialize<OtpLogEntry>(line)!)
                .ToList();
        }
    }

    /// <summary>
    /// Quotes a field, since a source label may hold commas or quotes.
    /// </summary>
    private static string CsvField(string value) => $"\"{value.Replace("\"", "\"\"")}\"";
}
