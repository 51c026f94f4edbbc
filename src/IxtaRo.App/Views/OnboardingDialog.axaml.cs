/*
 * Records the name and email typed on a first-run window into the settings, marks onboarding
 * complete and saves. The window closes with the trimmed key text as its result, or null when
 * skipped.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace IxtaRo.App.Views;

public partial class OnboardingDialog : Window
{
    private readonly AppSettings settings;

    public OnboardingDialog()
        : this(new AppSettings())
    {
    }

    public OnboardingDialog(AppSettings settings)
    {
        this.settings = settings;
        InitializeComponent();
        Opened += (_, _) => FirstNameBox.Focus();
    }

    private void Start_OnClick(object sender, RoutedEventArgs e)
    {
        settings.FirstName = Trimmed("FirstNameBox");
        settings.LastName = Trimmed("LastNameBox");
        settings.Email = Trimmed("EmailBox");
        settings.OnboardingComplete = true;
        settings.Save();
        // The key is returned to whoever opened the window, not stored in settings.
        Close(Trimmed("KeyBox"));
    }

    private void Skip_OnClick(object sender, RoutedEventArgs e)
    {
        settings.OnboardingComplete = true;
        settings.Save();
        Close(null);
    }

    private string? Trimmed(string name)
    {
        string? value = this.FindControl<TextBox>(name)?.Text?.Trim();
        // Blank or whitespace-only fields become null rather than empty strings.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
