using Avalonia;
using IxtaRo.App.Diagnostics;
using Velopack;

namespace IxtaRo.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack first: an install or update hook runs here and exits before the app starts.
        VelopackApp.Build().Run();
        // The log, the crash reports and the trial all live under AppData/IxtaRo, so it must exist first.
        Directory.CreateDirectory(AppSettings.Folder);
        AppLog.Init();
        CrashReporting.Init(AppSettings.Load());
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // Reached only at a clean exit, so a crash leaves the session marker for the next start to report.
        CrashReporting.Shutdown();
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
