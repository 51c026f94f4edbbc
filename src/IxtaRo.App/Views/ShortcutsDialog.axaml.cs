/*
 * Avalonia window that loads its shortcut reference from markup and closes when its click handler
 * fires.
 */
namespace IxtaRo.App.Views;

/// <summary>
/// In-app keyboard shortcut reference.
/// </summary>
public partial class ShortcutsDialog : Avalonia.Controls.Window
{
    public ShortcutsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired from the markup; closes only this dialog window.
    /// </summary>
    private void Close_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
