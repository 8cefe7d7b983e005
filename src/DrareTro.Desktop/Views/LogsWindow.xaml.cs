using System.Windows;

namespace DrareTro.Desktop.Views;

/// <summary>
/// Interaction logic for LogsWindow.xaml
/// </summary>
public partial class LogsWindow : Window
{
    /// <summary>
    /// The window sets no DataContext here, so whatever opens it must assign one before the
    /// bindings resolve.
    /// </summary>
    public LogsWindow()
    {
        InitializeComponent();
    }
}
