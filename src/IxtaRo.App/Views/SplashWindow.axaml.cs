using Avalonia.Controls;

namespace IxtaRo.App.Views;

// The branded customer-facing loading screen shown while IxtaRo initialises.
// Fixed size, no window chrome.
public partial class SplashWindow : Window
{
    /// <summary>
    /// Size, chrome and placement come from the XAML alone.
    /// </summary>
    public SplashWindow()
    {
        InitializeComponent();
    }
}
