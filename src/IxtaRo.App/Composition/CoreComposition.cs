using IxtaRo.Engine.Abstractions;
using IxtaRo.Engine.Pdfium;
using IxtaRo.Engine.Qpdf;
using IxtaRo.Engine.Milalor;
using IxtaRo.Licensing;
using IxtaRo.Application.Workspace;
using IxtaRo.Tools;

namespace IxtaRo.App.Composition;

internal static class CoreComposition
{
    public static IPdfStructureTool CreateStructureTool()
    {
        return new QpdfService("qpdf");
    }

    public static IOcrService CreateOcrService()
    {
        return new TesseractOcrService("tesseract", "qpdf", "eng");
    }

    public static IDocumentConverter CreateConverter()
    {
        return new LibreOfficeConverter("soffice");
    }

    public static IPrintService CreatePrintService()
    {
        return OperatingSystem.IsWindows() ? new WindowsPrintService() : new CupsPrintService();
    }

    public static IxtaRoWorkspace CreateRuntimeWorkspace(AppSettings settings)
    {
        return new IxtaRoWorkspace(new PdfiumPdfEngine(), ResolveLicence(settings, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// A signed key that activates wins. Otherwise a local trial is used, with its start stored
    /// under AppData/IxtaRo on the first call and reused after that. The time is passed in, so the
    /// decision can be evaluated at a fixed moment.
    /// </summary>
    internal static LicenceState ResolveLicence(AppSettings settings, DateTimeOffset now)
    {
        var activated = SignedLicence.Activate(settings.LicenceKey, now);
        if (activated is not null)
        {
            return activated;
        }
        var trialStart = TrialAnchor.GetOrCreateTrialStart(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaRo"), now);
        return IxtaRoLicencePolicy.CreateLocalTrial(now, trialStart);
    }

    public static IxtaRoWorkspace CreateDesignWorkspace()
    {
        // Design-time workspace that uses the planning engine and a trial with no stored start, so
        // no licence key or AppData is read.
        return new IxtaRoWorkspace(new MilalorPlanningPdfEngine(), IxtaRoLicencePolicy.CreateLocalTrial(DateTimeOffset.UtcNow));
    }
}
