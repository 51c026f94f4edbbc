/*
 * Handles three main-window clicks: a feature-request dialog, a diagnostics upload and the
 * settings dialog. Both dialogs open modally over this window and use its settings; the upload's
 * outcome appears in the bound view model's status message.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxtaRo.App.Diagnostics;
using IxtaRo.App.Support;
using IxtaRo.App.ViewModels;

namespace IxtaRo.App.Views;

public partial class MainWindow : Window
{
    private async void RequestFeature_OnClick(object? sender, RoutedEventArgs e)
    {
        // isBug false opens the dialog as a feature request, passing the saved email.
        await new SupportDialog(isBug: false, settings.Email).ShowDialog(this);
    }

    private async void SendDiagnostics_OnClick(object? sender, RoutedEventArgs e)
    {
        var support = new SupportClient();
        // Sends a "bug" submission with version, OS, redacted log tail and last crash id; ok is
        // the returned success flag.
        var ok = await support.SendAsync(new SupportClient.SupportSubmission(
            "bug",
            settings.Email,
            "(user-initiated diagnostics upload)",
            AppVersion.Display,
            $"{Environment.OSVersion.Platform} {Environment.OSVersion.VersionString}",
            SupportClient.ReadRedactedLogTail(),
            CrashReporting.LastEventId));
        // With no bound view model, the result is not shown.
        if (boundViewModel is not null)
        {
            boundViewModel.StatusMessage = ok
                ? "Diagnostics sent. Thank you."
                : "Could not send diagnostics. Check your connection.";
        }
    }

    private async void Settings_OnClick(object? sender, RoutedEventArgs e)
    {
        await new SettingsDialog(settings).ShowDialog(this);
    }
}
