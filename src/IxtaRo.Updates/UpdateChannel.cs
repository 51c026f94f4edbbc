/*
 * Release tracks; UpdateService turns the lowercased name into the feed path.
 */
namespace IxtaRo.Updates
{
    public enum UpdateChannel
    {
        Stable,
        Beta,
        Internal
    }
}
