namespace IxtaRo.App.Diagnostics;

/// <summary>
/// Minimal always-on diagnostics for a release app with no visible console.
/// Writes to %APPDATA%/IxtaRo/logs/ixtaro.log (rolled at 2 MB). Debug level is
/// emitted only when IXTARO_DEBUG=1 so release logs stay quiet but useful.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static string? logPath;
    private static bool debugEnabled;

    public static string? LogPath => logPath;

    /// <summary>Optional crash-report sink (wired by CrashReporting). Receives scrub-free messages.</summary>
    public static Action<string, Exception?>? ErrorSink { get; set; }

    public static Action<string>? InfoSink { get; set; }

    public static void Init()
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaRo", "logs");
            Directory.CreateDirectory(directory);
            // Set before RollIfLarge and the first Write. Until then Write reaches the console
            // only.
            logPath = Path.Combine(directory, "ixtaro.log");
            debugEnabled = string.Equals(Environment.GetEnvironmentVariable("IXTARO_DEBUG"), "1", StringComparison.Ordinal);
            // Size is checked only here at startup, so one session can append past MaxBytes. Only
            // one backup is kept.
            RollIfLarge();
            Write("INFO", $"IxtaRo started (pid {Environment.ProcessId}, debug={debugEnabled}).");

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Error("Unhandled exception", e.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Error("Unobserved task exception", e.Exception);
                // Marks the exception handled so it does not escalate under the runtime's
                // unobserved-exception policy.
                e.SetObserved();
            };
        }
        catch
        {
            // Diagnostics must never take the app down.
        }
    }

    public static void Info(string message)
    {
        Write("INFO", message);
        try { InfoSink?.Invoke(message); }
        catch { }
    }
    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null)
    {
        // The file gets the full exception text, including the stack trace. The sink gets the bare
        // message and the exception object.
        Write("ERROR", exception == null ? message : $"{message} :: {exception.GetType().Name}: {exception.Message}\n{exception}");
        try { ErrorSink?.Invoke(message, exception); }
        catch { }
    }

    public static void Debug(string message)
    {
        // False until Init reads IXTARO_DEBUG, so Debug calls made before Init are dropped.
        if (debugEnabled)
        {
            Write("DEBUG", message);
        }
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        try
        {
            Console.WriteLine(line);
        }
        catch
        {
            // Console may be unavailable in a GUI process; file still receives the line.
        }

        if (logPath is null)
        {
            return;
        }

        // Serialises appends from concurrent threads into the one file.
        lock (Gate)
        {
            try
            {
                File.AppendAllText(logPath, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch
            {
                // Never throw from diagnostics paths.
            }
        }
    }

    private static void RollIfLarge()
    {
        try
        {
            if (logPath is not null && File.Exists(logPath) && new FileInfo(logPath).Length > MaxBytes)
            {
                var backup = logPath + ".1";
                // Deleting a missing backup does not throw, and any previous backup is replaced.
                File.Delete(backup);
                File.Move(logPath, backup);
            }
        }
        catch
        {
            // Best effort.
        }
    }
}
