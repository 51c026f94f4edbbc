/*
 * Describes a release: version, channel, download location, SHA-256 hash and notes.
 */
using System;

namespace IxtaRo.Updates
{
    public sealed record UpdateManifest(
        string Version,
        UpdateChannel Channel,
        Uri DownloadUri,
        string Sha256,
        string ReleaseNotes);
}
