/*
 * Checks FileLogService against a temporary directory. OTP entries written by one instance are
 * read back by a second instance on the same directory, then exported to CSV and cleared. Text log
 * lines are checked for their level tag and exception text.
 */
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Tests;

public sealed class FileLogServiceTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory and starts with
    /// empty files.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    private static OtpLogEntry Entry(string requestId, string source = "Bank") => new()
    {
        ReceivedLocal = new DateTime(2026, 12, 13, 21, 5, 20),
        DisplayOtp = "12****",
        SourceLabel = source,
        IsSuccess = true,
        Status = "Copied to clipboard",
        RequestId = requestId
    };

    [Fact]
    public void OtpLog_ListsNewestFirst_ExportsCsv_AndClears()
    {
        var writer = new FileLogService(_directory);
        writer.LogOtpEvent(Entry("req-1"));
        // A source holding a comma and quotes checks CsvField: the field is wrapped in quotes and
        // each inner quote doubled, so the row still has five columns.
        writer.LogOtpEvent(Entry("req-2", source: "Shop, \"online\""));
        writer.LogOtpEvent(Entry("req-3"));

        // A later start reads what an earlier one wrote.
        var log = new FileLogService(_directory);
        // TakeLast(2) keeps req-2 and req-3 in file order and Reverse puts req-3 first, so req-1
        // is left out.
        Assert.Equal(new[] { "req-3", "req-2" }, log.GetRecentOtpEntries(2).Select(e => e.RequestId));

        var csvPath = Path.Combine(_directory, "export.csv");
        log.ExportOtpLogs(csvPath);
        // The export keeps file order, oldest first. The time is unquoted and uses the invariant
        // culture; the other four fields are always quoted.
        Assert.Equal(new[]
        {
            "Time,Code,Source,Status,RequestId",
            "2026-12-13 21:05:20,\"12****\",\"Bank\",\"Copied to clipboard\",\"req-1\"",
            "2026-12-13 21:05:20,\"12****\",\"Shop, \"\"online\"\"\",\"Copied to clipboard\",\"req-2\"",
            "2026-12-13 21:05:20,\"12****\",\"Bank\",\"Copied to clipboard\",\"req-3\""
        }, File.ReadAllLines(csvPath));

        // After clearing, the file exists but is empty, so reading yields no entries.
        log.ClearOtpLogs();
        Assert.Empty(log.GetRecentOtpEntries());
    }

    [Fact]
    public void TextLog_HoldsLevelAndException()
    {
        var log = new FileLogService(_directory);
        log.LogInfo("DrareTro Desktop started");
        log.LogError("Failed to start HTTP server on port 5055", new InvalidOperationException("in use"));

        var lines = File.ReadAllLines(Path.Combine(_directory, "draretro.log"));
        Assert.EndsWith("[INFO] DrareTro Desktop started", lines[0]);
        Assert.Contains("[ERROR] Failed to start HTTP server on port 5055: System.InvalidOperationException: in use", lines[1]);
    }
}
