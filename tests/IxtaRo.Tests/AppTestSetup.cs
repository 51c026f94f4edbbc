using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using IxtaRo.App;
using IxtaRo.App.ViewModels;
using IxtaRo.Application.Workspace;
using IxtaRo.Engine.Pdfium;
using IxtaRo.Engine.Qpdf;
using IxtaRo.Licensing;
using IxtaRo.Tools;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(IxtaRo.Tests.AppTestSetup))]

namespace IxtaRo.Tests;

/// <summary>The program's App under Avalonia's headless platform, with its settings folder in a temporary place.</summary>
public static class AppTestSetup
{
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPdf.NewFolder());

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The view model as App.StartAsync joins it: the PDFium engine and the real tools.</summary>
    public static MainWindowViewModel ViewModel(AppSettings? settings = null, LicenceState? licence = null)
        => new(new IxtaRoWorkspace(new PdfiumPdfEngine(), licence ?? IxtaRoLicencePolicy.CreateLocalTrial(DateTimeOffset.UtcNow)),
            new QpdfService("qpdf"), new TesseractOcrService("tesseract", "qpdf", "eng"), new LibreOfficeConverter("soffice"),
            settings ?? new AppSettings(), new CupsPrintService());

    /// <summary>Settles the work that the UI thread has queued, such as page renders.</summary>
    public static async Task Settle(Func<bool>? until = null)
    {
        for (var i = 0; i < 100 && (i < 3 || until?.Invoke() == false); i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
