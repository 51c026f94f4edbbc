/*
 * Lets the user type a signature and pick one of the signature fonts with a live preview, or reuse
 * a saved one, and closes with a (text, font) tuple or null. Saved entries hold text and font
 * split by the first '|', and each becomes a button closing with its own pair. The preview is
 * redrawn whenever the text or the font selection changes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using IxtaRo.App.ViewModels;

namespace IxtaRo.App.Views;

/// <summary>Asks for a typed signature: its text and one of the signature fonts, or one saved before.</summary>
public sealed class TypedSignatureDialog : Window
{
    public TypedSignatureDialog(IReadOnlyList<string> savedSignatures)
    {
        Title = "Type signature";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var text = new TextBox { Watermark = "Your name as you sign it" };
        // Starting on the first font means SelectedItem is set before Use signature casts it to
        // string.
        var font = new ComboBox { ItemsSource = MainWindowViewModel.SignatureFonts, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var preview = new TextBlock { FontSize = 30, Height = 48, Foreground = new SolidColorBrush(Color.FromRgb(2, 30, 50)) };
        void UpdatePreview()
        {
            preview.Text = text.Text;
            // The chosen font name goes after '#' in the bundled fonts path, and ", $Default" adds
            // the default font as a fallback.
            preview.FontFamily = new FontFamily("avares://IxtaRo.App/Assets/Fonts#" + font.SelectedItem + ", $Default");
        }
        text.TextChanged += (_, _) => UpdatePreview();
        font.SelectionChanged += (_, _) => UpdatePreview();

        var body = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 12 };
        body.Children.Add(new TextBlock { Classes = { "panel-title" }, Text = "Type signature" });
        if (savedSignatures.Count > 0)
        {
            body.Children.Add(new TextBlock { Classes = { "section" }, Text = "SAVED SIGNATURES" });
            foreach (var entry in savedSignatures.ToList())
            {
                // Splitting at the first '|' only leaves any later '|' in the font part;
                // "text|font" gives both parts, while an entry with no '|' shows just its text and
                // closes with the first signature font.
                var parts = entry.Split('|', 2);
                var reuse = new Button { Classes = { "tool" }, Content = parts[0] + (parts.Length > 1 ? "  (" + parts[1] + ")" : ""), HorizontalAlignment = HorizontalAlignment.Stretch };
                reuse.Click += (_, _) => Close((parts[0], parts.Length > 1 ? parts[1] : MainWindowViewModel.SignatureFonts[0]));
                body.Children.Add(reuse);
            }
            body.Children.Add(new TextBlock { Classes = { "section" }, Text = "NEW SIGNATURE" });
        }
        body.Children.Add(text);
        body.Children.Add(font);
        body.Children.Add(preview);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Classes = { "tool" }, Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(null);
        var use = new Button { Classes = { "primary" }, Content = "Use signature", IsDefault = true };
        use.Click += (_, _) =>
        {
            // Blank or whitespace-only text keeps the dialog open, so this button never returns an
            // empty signature; the text is trimmed before it is returned.
            if (!string.IsNullOrWhiteSpace(text.Text))
            {
                Close((text.Text.Trim(), (string)font.SelectedItem!));
            }
        };
        row.Children.Add(cancel);
        row.Children.Add(use);
        body.Children.Add(row);
        Content = body;
        Opened += (_, _) => text.Focus();
    }
}
