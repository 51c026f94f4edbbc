using Avalonia.Controls;
using Avalonia.Interactivity;
using IxtaRo.Licensing;

namespace IxtaRo.App.Views;

/// <summary>
/// Activation dialog. The user pastes a signed licence key; if it verifies,
/// the key is returned as the dialog result.
/// </summary>
public partial class LicenceDialog : Window
{
    public LicenceDialog() : this("Trial")
    {
    }

    public LicenceDialog(string currentStatus)
    {
        InitializeComponent();
        StatusText.Text = "Current: " + currentStatus;
        Opened += (_, _) => KeyBox.Focus();
    }

    private void Activate_OnClick(object? sender, RoutedEventArgs e)
    {
        // Trimmed so stray whitespace from pasting doesn't fail verification; an empty box becomes
        // an empty key.
        var key = KeyBox.Text?.Trim() ?? string.Empty;
        if (SignedLicence.Verify(key) is not null)
        {
            Close(key);
        }
        else
        {
            // The dialog stays open so the user can retry.
            ErrorText.IsVisible = true;
        }
    }

    /// <summary>
    /// A null result means no key was accepted.
    /// </summary>
    private void Cancel_OnClick(object? sender, RoutedEventArgs e) => Close(null);
}
