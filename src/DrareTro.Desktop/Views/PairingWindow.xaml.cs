/*
 * Code-behind for the pairing window. ShowPairingSuccess starts the success and close storyboards
 * from the window's resources together, and the window closes when the close storyboard completes
 * or the close button is clicked.
 */
using System.Windows;

namespace DrareTro.Desktop.Views;

/// <summary>
/// Interaction logic for PairingWindow.xaml
/// </summary>
public partial class PairingWindow : Window
{
    private bool _isClosing;

    public PairingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the pairing success animation and closes after a delay.
    /// </summary>
    public void ShowPairingSuccess()
    {
        // The flag makes repeated success calls start the storyboards only once.
        if (_isClosing) return;
        _isClosing = true;

        Title = "Paired Successfully";
        
        var showSuccess = (System.Windows.Media.Animation.Storyboard)FindResource("ShowSuccessStoryboard");
        var closeStoryboard = (System.Windows.Media.Animation.Storyboard)FindResource("CloseWindowStoryboard");
        
        showSuccess.Begin(this);
        closeStoryboard.Begin(this);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CloseStoryboard_Completed(object? sender, EventArgs e)
    {
        Close();
    }

}
