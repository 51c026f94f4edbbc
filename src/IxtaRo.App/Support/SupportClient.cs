using IxtaRo.App.Diagnostics;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxtaRo.App.Support;

/// <summary>
/// Posts a support request or bug report to the licence server
/// (<c>POST /v1/support</c>). It never throws, it just reports
/// success/failure so the UI can say "sent" or "send it by email instead".
/// </summary>
public sealed class SupportClient
{
    /// <summary>
    /// Shared for the process to reuse connections. The 20 s timeout surfaces as an exception,
    /// which is caught and reported as failure.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    public sealed record SupportSubmission(
        string Kind,
        string Email,
        string Message,
        string AppVersion,
        string Os,
        string LogTail,
        string EventId);

    private static string BaseUrl
    {
        get
        {
            // An environment override takes precedence. A trailing slash is trimmed so that
            // appending the path doesn't double it.
            string? raw = Environment.GetEnvironmentVariable("IXTARO_SUPPORT_URL");
            return string.IsNullOrEmpty(raw) ? "https://licence.example" : raw.TrimEnd('/');
        }
    }

    public async Task<bool> SendAsync(SupportSubmission submission, CancellationToken cancellationToken = default)
    {
        try
        {
            // The anonymous object fixes the camelCase JSON field names the server receives,
            // independent of the record's property names.
            HttpResponseMessage response = await Http.PostAsJsonAsync(
                BaseUrl + "/v1/support",
                new
                {
                    kind = submission.Kind,
                    email = submission.Email,
                    message = submission.Message,
                    appVersion = submission.AppVersion,
                    os = submission.Os,
                    logTail = submission.LogTail,
                    eventId = submission.EventId,
                },
                cancellationToken);
            // Any non-2xx status returns false. The body isn't read.
            if (response.IsSuccessStatusCode)
            {
                AppLog.Info("Support submission sent (" + submission.Kind + ").");
                return true;
            }

            AppLog.Warn($"Support submission failed: HTTP {(int)response.StatusCode}.");
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Support submission failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The diagnostics tail for the current install, for the support UI.
    /// Wrapper over <see cref="CrashReporting.ReadDiagnosticsTail"/>.
    /// </summary>
    public static string ReadRedactedLogTail() => CrashReporting.ReadDiagnosticsTail();
}
