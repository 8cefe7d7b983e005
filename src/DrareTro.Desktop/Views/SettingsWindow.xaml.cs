using System.Windows;

namespace DrareTro.Desktop.Views;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The window sets no DataContext here, so whatever opens it must assign one before the
    /// bindings resolve.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
    }
}
