/*
 * Shows one support form for either a bug report or a feature request, chosen by a constructor
 * flag that sets the titles and hides the log option for features. On send it checks that a
 * description was typed, disables the button while SupportClient submits, then closes with true on
 * success or re-enables sending on failure. Cancel closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxtaRo.App.Diagnostics;
using IxtaRo.App.Support;

namespace IxtaRo.App.Views;

/// <summary>
/// One form that both the bug report and feature request open, so the wording can evolve in a single
/// place instead of two near-identical pages.
/// </summary>
public partial class SupportDialog : Window
{
    private readonly SupportClient client = new();
    /// <summary>
    /// Fixed at construction; later picks the submission kind and whether the last crash event id
    /// is sent.
    /// </summary>
    private readonly bool isBug;

    /// <summary>
    /// Opens the bug form with no prefilled email.
    /// </summary>
    public SupportDialog() : this(true, null)
    {
    }

    public SupportDialog(bool isBug, string? prefillEmail)
    {
        this.isBug = isBug;
        InitializeComponent();

        if (isBug)
        {
            Title = "Report a bug";
            TitleText.Text = "Report a bug";
            SubtitleText.Text = "Tell us what went wrong. The report includes your app version and OS.";
        }
        else
        {
            Title = "Request a feature";
            TitleText.Text = "Request a feature";
            SubtitleText.Text = "What should IxtaRo do that it does not do today?";
            AttachLogBox.IsVisible = false;
            // Unchecking as well as hiding means a feature request never attaches the log tail.
            AttachLogBox.IsChecked = false;
            MessageBox.Watermark = "Describe the feature and when you would use it.";
        }

        EmailBox.Text = prefillEmail ?? string.Empty;
        Opened += (_, _) => MessageBox.Focus();
    }

    private async void Send_OnClick(object? sender, RoutedEventArgs e)
    {
        var message = MessageBox.Text?.Trim();
        // The text is trimmed first, so a message of only spaces is rejected.
        if (string.IsNullOrWhiteSpace(message))
        {
            ResultText.Text = "Add a short description first.";
            ResultText.IsVisible = true;
            return;
        }

        // Stays disabled until the send finishes, so repeated clicks cannot submit twice.
        SendButton.IsEnabled = false;
        ResultText.Text = "Sending...";
        ResultText.IsVisible = true;

        // A blank email is sent as null, not empty, and the log tail is read only when the box is
        // checked.
        var ok = await client.SendAsync(new SupportClient.SupportSubmission(
            Kind: isBug ? "bug" : "feature",
            Email: string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
            Message: message,
            AppVersion: AppVersion.Display,
            Os: $"{Environment.OSVersion.Platform} {Environment.OSVersion.VersionString}",
            LogTail: AttachLogBox.IsChecked == true ? SupportClient.ReadRedactedLogTail() : null,
            EventId: isBug ? CrashReporting.LastEventId : null));

        if (ok)
        {
            ResultText.Text = "Sent. Thank you.";
            // A short pause keeps the thank-you visible before the dialog closes.
            await Task.Delay(700);
            Close(true);
        }
        else
        {
            ResultText.Text = "Could not send right now. Check your connection, or email info@support.example.";
            SendButton.IsEnabled = true;
        }
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs e) => Close(false);
}
