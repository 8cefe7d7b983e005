using System.Windows;

namespace DrareTro.Desktop.Views;

/// <summary>
/// Interaction logic for ActivationWindow.xaml
/// </summary>
public partial class ActivationWindow : Window
{
    /// <summary>
    /// The window sets no DataContext here, so whatever opens it must assign one before the
    /// bindings resolve.
    /// </summary>
    public ActivationWindow()
    {
        InitializeComponent();
    }
}
