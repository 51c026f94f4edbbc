/*
 * Outcome of an update check; TargetVersion is null whenever UpdateAvailable is false.
 */
namespace IxtaRo.Updates
{
    public sealed record UpdateCheckResult(bool UpdateAvailable, string? TargetVersion);
}
