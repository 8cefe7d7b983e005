/*
 * Shows recent OTP log entries from the log service and lets the user refresh, export or clear
 * them. Loading replaces the whole LogEntries collection instead of changing it in place, so the
 * property change makes bound lists pick up the new instance. Export and Clear interact with the
 * user through modal WPF dialogs before calling the log service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DrareTro.Core.Models;
using DrareTro.Core.Services;

namespace DrareTro.Desktop.ViewModels;

public partial class LogsViewModel : ObservableObject
{
    private readonly ILogService _logService;
    private readonly IConfigService _configService;

    [ObservableProperty]
    private ObservableCollection<OtpLogEntry> _logEntries = new();

    public LogsViewModel(ILogService logService, IConfigService configService)
    {
        _logService = logService;
        _configService = configService;
        LoadLogs();
    }

    private void LoadLogs()
    {
        // At most 100 entries are shown. Refresh repeats this same load, discarding the old
        // collection.
        var entries = _logService.GetRecentOtpEntries(100);
        LogEntries = new ObservableCollection<OtpLogEntry>(entries);
    }

    [RelayCommand]
    private void Refresh()
    {
        LoadLogs();
    }

    [RelayCommand]
    private void Export()
    {
        // The suggested file name carries the local time as yyyyMMdd_HHmmss, so repeated exports
        // do not collide by default.
        var saveFileDialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"draretro_logs_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        // ShowDialog returns a nullable bool, and both false and null (cancelled) skip the export.
        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                // The service writes to whatever path was chosen, whichever filter was selected.
                // Its errors are reported in a message box instead of propagating.
                _logService.ExportOtpLogs(saveFileDialog.FileName);
                System.Windows.MessageBox.Show(
                    $"Logs exported to:\n{saveFileDialog.FileName}",
                    "Export Complete",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Failed to export logs:\n{ex.Message}",
                    "Export Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }

    [RelayCommand]
    private void Clear()
    {
        var result = System.Windows.MessageBox.Show(
            "Are you sure you want to clear all log entries?\n\nThis cannot be undone.",
            "Clear Logs",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            // After the service clears its store, the visible collection is emptied in place
            // rather than reloaded.
            _logService.ClearOtpLogs();
            LogEntries.Clear();
        }
    }
}
