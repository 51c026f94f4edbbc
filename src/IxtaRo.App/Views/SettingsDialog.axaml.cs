/*
 * Builds the settings window's controls from a shared AppSettings object and writes every edit
 * straight back to that object, with nothing copied or buffered. Accent buttons also apply their
 * colour to the running app at once through App.ApplyAccent. Saved signatures are stored as
 * "text|font" strings and are redrawn from scratch after each removal. Settings are persisted only
 * when the close button's handler calls Save.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Linq;

namespace IxtaRo.App.Views;

/// <summary>
/// Settings window: accent colour, crash reporting and saved signatures.
/// Changes are written to AppSettings and saved when the window is closed.
/// </summary>
public partial class SettingsDialog : Window
{
    private readonly AppSettings settings;

    /// <summary>
    /// Each ARGB value is stored as is in settings and passed to App.ApplyAccent; the FF alpha byte
    /// makes every swatch opaque.
    /// </summary>
    private static readonly (string Name, uint Argb)[] Accents =
    {
        ("Teal", 0xFF21C9D0u),
        ("Navy", 0xFF021E32u),
        ("Blue", 0xFF1D6FB8u),
        ("Violet", 0xFF6C4AB6u),
        ("Green", 0xFF127C3Au),
        ("Amber", 0xFFE08A00u),
        ("Red", 0xFFC0392Bu)
    };

    /// <summary>
    /// Edits made through this constructor go to a new AppSettings instance rather than one passed
    /// in by a caller.
    /// </summary>
    public SettingsDialog() : this(new AppSettings()) { }
    public SettingsDialog(AppSettings settings)
    {
        this.settings = settings;
        // This must run before the FindControl calls below, or the named controls do not exist
        // yet.
        InitializeComponent();
        BuildAccentSwatches();
        BuildSignatureList();

        var crashToggle = this.FindControl<CheckBox>("CrashReportsToggle")!;
        crashToggle.IsChecked = settings.CrashReportsEnabled;
        crashToggle.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate (null) state counts as disabled.
            settings.CrashReportsEnabled = crashToggle.IsChecked == true;
        };
    }

    private void BuildAccentSwatches()
    {
        var panel = this.FindControl<WrapPanel>("AccentSwatches")!;
        panel.Children.Clear();
        foreach (var (_, argb) in Accents)
        {
            var swatch = new Border
            {
                Width = 20, Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromUInt32(argb))
            };
            var button = new Button
            {
                Classes = { "swatch" },
                Margin = new Thickness(0, 0, 8, 8),
                Content = swatch
            };
            // The lambda captures this iteration's argb, so each button applies its own colour.
            button.Click += (_, _) =>
            {
                settings.AccentColorArgb = argb;
                App.ApplyAccent(argb);
            };
            panel.Children.Add(button);
        }
    }

    private void BuildSignatureList()
    {
        var panel = this.FindControl<StackPanel>("SignatureList")!;
        panel.Children.Clear();
        if (settings.SavedSignatures.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Classes = { "muted" },
                FontSize = 12,
                Margin = new Thickness(6, 8, 0, 0),
                Text = "No saved signatures yet."
            });
            return;
        }
        // The loop reads a copy, so removing an entry cannot change the sequence being enumerated.
        foreach (var entry in settings.SavedSignatures.ToList())
        {
            // A split limited to two parts turns "Ana|Great Vibes" into "Ana" and "Great Vibes",
            // and "A|B|C" into "A" and "B|C". An entry with no bar falls back to Great Vibes.
            var parts = entry.Split('|', 2);
            var text = parts[0];
            var font = parts.Length > 1 ? parts[1] : "Great Vibes";
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("avares://IxtaRo.App/Assets/Fonts#" + font + ", $Default"),
                FontSize = 26,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(2, 30, 50))
            });
            var remove = new Button
            {
                Classes = { "tool" },
                Content = "Remove",
                FontSize = 12
            };
            Grid.SetColumn(remove, 1);
            remove.Click += (_, _) =>
            {
                // This removes the first equal string, so each click removes only one of several
                // duplicate entries. The rebuild then shows the placeholder if the list is now
                // empty.
                settings.SavedSignatures.Remove(entry);
                BuildSignatureList();
            };
            row.Children.Add(remove);
            panel.Children.Add(row);
        }
    }

    private void Close_OnClick(object? sender, RoutedEventArgs e)
    {
        // Saving first means the edits are persisted before the window goes away.
        settings.Save();
        Close();
    }
}
