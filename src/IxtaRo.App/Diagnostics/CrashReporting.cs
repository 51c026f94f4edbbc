/*
 * Sets up the Sentry SDK when settings allow it, then hooks AppLog's info and error sinks so log
 * lines become breadcrumbs and errors become events. All text sent out first passes through
 * RedactPaths. A marker file in the config folder is written at startup and deleted in Shutdown. A
 * marker still present at the next Init is reported as a fatal event, with the redacted log tail
 * attached. Init must run before Shutdown does anything, because the shared enabled flag is only
 * set once every setup step has succeeded.
 */
using System.Text.RegularExpressions;
using Sentry;

namespace IxtaRo.App.Diagnostics;

public static class CrashReporting
{
    // Public ingest DSN, project "IxtaRo".
    private const string Dsn = "https://00000000000000000000000000000000@crash-reports.example/2";

    /// <summary>
    /// True only after Init has finished without throwing; Shutdown returns early while it is
    /// false.
    /// </summary>
    private static bool enabled;
    private static string? sessionMarkerPath;

    public static void Init(AppSettings settings)
    {
        try
        {
            if (!settings.CrashReportsEnabled)
            {
                AppLog.Info("Crash reporting disabled by settings.");
                return;
            }

            var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaRo");
            Directory.CreateDirectory(configDir);
            sessionMarkerPath = Path.Combine(configDir, "session.marker");
            var release = "ixtaro@" + AppVersion.Display;

            SentrySdk.Init(options =>
            {
                options.Dsn = Dsn;
                options.Release = release;
                options.Distribution = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;
                options.Environment = "production";
                options.CacheDirectoryPath = Path.Combine(configDir, "sentry-cache");
                options.SendDefaultPii = false;
                options.ServerName = "desktop"; // never the hostname/username
                options.AutoSessionTracking = true;
                options.IsGlobalModeEnabled = true;
                // Events are redacted in place and always sent, never dropped.
                options.SetBeforeSend(e =>
                {
                    Scrub(e);
                    return e;
                });
                // The breadcrumb is rebuilt with its message redacted and with no data dictionary,
                // so only type, category and level carry over.
                options.SetBeforeBreadcrumb(b =>
                {
                    var msg = b.Message is null ? null : RedactPaths(b.Message);
                    return new Breadcrumb(msg, b.Type, null, b.Category, b.Level);
                });
            });

            // The install id is created once as 32 hex digits and saved. Later runs reuse it as
            // the anonymous user id.
            if (string.IsNullOrEmpty(settings.InstallId))
            {
                settings.InstallId = Guid.NewGuid().ToString("N");
                settings.Save();
            }
            SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Id = settings.InstallId });

            // Diagnostics breadcrumbs feed Sentry; captured exceptions become events.
            AppLog.InfoSink = message => SentrySdk.AddBreadcrumb(RedactPaths(message), "app");
            AppLog.ErrorSink = (message, exception) =>
            {
                if (exception is not null)
                {
                    SentrySdk.CaptureException(exception, scope => scope.SetExtra("log_message", RedactPaths(message)));
                }
                else
                {
                    SentrySdk.CaptureMessage(RedactPaths(message), SentryLevel.Error);
                }
            };

            // Unclean-death detection: a marker left by the previous session means the
            // previous run died without completing shutdown (native crash, kill -9, power cut).
            ReportPreviousSessionIfDied();
            // This must come after the check above; writing first would make every start look like
            // a crash.
            File.WriteAllText(sessionMarkerPath, DateTimeOffset.Now.ToString("O"));
            enabled = true;
            AppLog.Info("Crash reporting active (GlitchTip).");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Crash reporting failed to initialise: " + ex.Message);
        }
    }

    public static void Shutdown()
    {
        // If Init was skipped or failed, shutdown touches neither the marker nor the SDK.
        if (!enabled)
        {
            return;
        }

        try
        {
            if (sessionMarkerPath is not null)
            {
                File.Delete(sessionMarkerPath); // clean exit
            }
            // Waits at most two seconds for queued events before closing the SDK.
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
            SentrySdk.Close();
        }
        catch
        {
            // Never throw during shutdown.
        }
    }

    private static void ReportPreviousSessionIfDied()
    {
        if (sessionMarkerPath is null || !File.Exists(sessionMarkerPath))
        {
            return;
        }

        var startedAt = "unknown";
        try { startedAt = File.ReadAllText(sessionMarkerPath).Trim(); } catch { }

        SentrySdk.CaptureMessage("Previous session ended uncleanly (probable native crash or kill)", scope =>
        {
            scope.Level = SentryLevel.Fatal;
            scope.SetExtra("previous_session_started", startedAt);
            scope.SetExtra("log_tail", ReadRedactedLogTail());
        });
    }

    public static string ReadDiagnosticsTail()
    {
        return ReadRedactedLogTail();
    }

    public static string? LastEventId
    {
        get
        {
            // Gives null both when nothing has been captured, which is the empty id, and when the
            // SDK call throws.
            try { var id = SentrySdk.LastEventId; return id == SentryId.Empty ? null : id.ToString(); }
            catch { return null; }
        }
    }

    private static string ReadRedactedLogTail()
    {
        try
        {
            var path = AppLog.LogPath;
            if (path is null || !File.Exists(path))
            {
                return "(no log)";
            }
            // ReadWrite sharing lets the file be read while AppLog may still be appending to it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var length = stream.Length;
            // Only the last 6144 bytes are kept: a 10000-byte log is read from offset 3856, and a
            // smaller one from the start.
            stream.Seek(Math.Max(0, length - 6 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return RedactPaths(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            return "(log tail unavailable: " + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// The message is replaced by one that holds only the redacted formatted text, and each
    /// exception's Value text is redacted as well.
    /// </summary>
    private static void Scrub(SentryEvent e)
    {
        if (e.Message?.Formatted is { } formatted)
        {
            e.Message = new SentryMessage { Formatted = RedactPaths(formatted) };
        }
        if (e.SentryExceptions is { } exceptions)
        {
            foreach (var ex in exceptions)
            {
                if (ex.Value is { } v)
                {
                    ex.Value = RedactPaths(v);
                }
            }
        }
    }

    // Never ship user file paths: replace path-like tokens. Quoted ones are
    // redacted first as a whole-token pass so the quotes don't leak around them.
    private static readonly Regex QuotedPathLike = new(@"['""](?:/|[A-Za-z]:\\)[^'""]*['""]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex PathLike = new(@"(/(?:home|Users|tmp|mnt|media|run)/\S+|[A-Za-z]:\\\S+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex DocumentFileLike = new(@"[^\s'""]+\.(?:pdf|docx?|xlsx?|pptx?|odt|ods|odp|rtf|txt|csv|png|jpe?g|tiff?|bmp|webp)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string RedactPaths(string text)
    {
        text = QuotedPathLike.Replace(text, "'<path>'");
        text = PathLike.Replace(text, "<path>");
        return DocumentFileLike.Replace(text, "<file>");
    }
}
