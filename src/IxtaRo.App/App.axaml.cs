/*
 * Starts the desktop app by showing a splash window at once, then loading settings, building the
 * workspace and main view model, and swapping in the main window. ApplyAccent recolors accent
 * brushes in both the Light and Dark theme dictionaries by changing the Color of the existing
 * SolidColorBrush objects; missing keys or non-solid brushes are skipped. A PDF path given on the
 * command line is opened after the main window appears.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using IxtaRo.App.Composition;
using IxtaRo.App.ViewModels;
using IxtaRo.App.Views;

namespace IxtaRo.App;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // Sobrescribe las brochas Rc* de acento en los ResourceDictionary de tema (Light y Dark).
    public static void ApplyAccent(uint argb)
    {
        // Returns silently when no Application instance exists, such as before startup.
        if (Avalonia.Application.Current is null)
        {
            return;
        }

        var accent = Color.FromUInt32(argb);
        SetBrush("RcAccentBrush", accent);
        // The soft brush keeps the accent RGB with alpha 36 of 255 (about 14%); for example
        // 0xFF3366CC becomes 0x243366CC.
        SetBrush("RcAccentSoftBrush", Color.FromArgb(36, accent.R, accent.G, accent.B));
    }

    private static void SetBrush(string key, Color color)
    {
        foreach (ThemeVariant variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            if (Avalonia.Application.Current!.Resources.TryGetResource(key, variant, out var value)
                && value is SolidColorBrush brush)
            {
                brush.Color = color;
            }
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // El splash se muestra YA, pronto, para no aparecer "tarde" tras un arranque
        // silencioso; la ventana principal se construye después.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splash = new SplashWindow();
            splash.Show();
            // Not awaited, so this method returns immediately while startup continues on the UI
            // thread.
            StartAsync(desktop, splash);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async void StartAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        try
        {
            AppSettings settings = AppSettings.Load();
            var workspace = CoreComposition.CreateRuntimeWorkspace(settings);
            var viewModel = new MainWindowViewModel(
                workspace,
                CoreComposition.CreateStructureTool(),
                CoreComposition.CreateOcrService(),
                CoreComposition.CreateConverter(),
                settings,
                CoreComposition.CreatePrintService());

            var main = new MainWindow(settings) { DataContext = viewModel };
            // Keeps the splash up 900 ms more after the main window is built, so it stays visible
            // even when building is fast.
            await Task.Delay(900);                                     // pantalla de inicio breve
            // The main window is set and shown before the splash closes, so at least one window
            // stays open throughout.
            desktop.MainWindow = main;
            main.Show();
            splash.Close();

            // Only the first argument ending in .pdf, in any case, that exists on disk is used.
            string? initial = desktop.Args?.FirstOrDefault(arg =>
                arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(arg));
            if (initial is not null)
            {
                viewModel.LoadDocumentAsync(initial);
            }
        }
        catch
        {
            // The exception is rethrown from an async void method, so it reaches the UI
            // synchronization context and not a caller.
            splash.Close();
            throw;
        }
    }
}
