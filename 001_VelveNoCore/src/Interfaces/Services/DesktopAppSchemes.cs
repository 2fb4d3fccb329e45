namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// The deep-link schemes the shipped desktop app owns, one per release lane.
/// <para>
/// Kept apart per lane so a lane's OAuth handoff and MagicLink install verification reach ITS OWN
/// build rather than whichever lane happens to own a shared <c>velveno://</c> handler. The three sibling
/// values carry the lane suffixes (<c>beta</c> / <c>alpha</c> / <c>dev</c>).
/// </para>
/// </summary>
public static class DesktopAppSchemes
{
    /// <summary>
    /// Matching is ordinal and so case-sensitive: "VelveNo" or "VELVENO-beta" is not a known scheme.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "velveno",
        "velveno-beta",
        "velveno-alpha",
        "velveno-dev",
    };

    /// <summary>
    /// Null and any scheme outside the four lane values return false.
    /// </summary>
    public static bool IsKnown(string? scheme) => scheme is not null && All.Contains(scheme);
}
