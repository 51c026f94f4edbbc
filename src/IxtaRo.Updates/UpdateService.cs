/*
 * Wraps a Velopack update manager aimed at a feed for one channel. Off Windows, or if construction
 * throws, the manager stays null and both methods report or do nothing. DownloadAndApplyAsync runs
 * its own check, so CheckAsync need not come first.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace IxtaRo.Updates
{
    public sealed class UpdateService
    {
        private readonly UpdateManager? manager;
        private const string DefaultFeedBase = "https://updates.pdfvendor.example/updates";

        public UpdateService(UpdateChannel channel = UpdateChannel.Stable)
        {
            if (!OperatingSystem.IsWindows())
            {
                manager = null;
                return;
            }

            // IXTARO_UPDATE_FEED replaces the default base; base B with channel Beta gives feed
            // B/beta.
            var baseUrl = Environment.GetEnvironmentVariable("IXTARO_UPDATE_FEED") ?? DefaultFeedBase;
            var channelPath = channel.ToString().ToLowerInvariant();
            try
            {
                manager = new UpdateManager(new SimpleWebSource(baseUrl + "/" + channelPath));
            }
            catch
            {
                manager = null;
            }
        }

        /// <summary>
        /// False when there is no manager or it reports the app as not installed.
        /// </summary>
        public bool IsUpdatable => manager?.IsInstalled ?? false;

        public async Task<UpdateCheckResult> CheckAsync()
        {
            if (manager == null || !manager.IsInstalled)
                return new UpdateCheckResult(false, null);
            try
            {
                var info = await manager.CheckForUpdatesAsync();
                // A null result means nothing newer is on the feed; otherwise the target release's
                // version is returned.
                return info == null
                    ? new UpdateCheckResult(false, null)
                    : new UpdateCheckResult(true, info.TargetFullRelease.Version.ToString());
            }
            catch
            {
                // Any failure, such as an unreachable feed, reads as no update.
                return new UpdateCheckResult(false, null);
            }
        }

        public async Task DownloadAndApplyAsync()
        {
            if (manager == null || !manager.IsInstalled)
                return;
            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
                return;
            // Exceptions here are not caught and reach the caller, unlike in CheckAsync.
            await manager.DownloadUpdatesAsync(update);
            manager.ApplyUpdatesAndRestart(update);
        }
    }
}
