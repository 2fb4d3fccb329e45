using VelveNo.Core.Contracts.Entitlements;

namespace VelveNo.Core.Helpers;

/// <summary>
/// Converts resolution caps between string form and the enum.
///
/// Accepts both the short form the API uses on the wire ("720p", "1080p", "1440p", "4K")
/// and the legacy form stored in old rows ("_720p", "_1080p", ...). The wire form drops
/// the leading underscore because identifiers can't start with a digit.
///
/// <see cref="Parse" /> never throws — an unknown value resolves to the plan default —
/// so a forged resolution cannot break the entitlements contract, only fail to raise it.
/// </summary>
public static class ResolutionHelper
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "4k" or "720P" fall to the default; null does too,
    /// and "native" and "unlimited" have no underscore form.
    /// </summary>
    public static Resolution Parse(string? resolution) => resolution switch
    {
        "720p" or "_720p" => Resolution._720p,
        "1080p" or "_1080p" => Resolution._1080p,
        "1440p" or "_1440p" => Resolution._1440p,
        "4K" or "_4K" => Resolution._4K,
        "native" => Resolution.native,
        "unlimited" => Resolution.unlimited,
        _ => Resolution._1080p
    };

    /// <summary>
    /// Values outside the known members map to "1080p", the same default Parse falls back to, so an
    /// out-of-range value comes back as 1080p when parsed.
    /// </summary>
    public static string ToString(Resolution resolution) => resolution switch
    {
        Resolution._720p => "720p",
        Resolution._1080p => "1080p",
        Resolution._1440p => "1440p",
        Resolution._4K => "4K",
        Resolution.native => "native",
        Resolution.unlimited => "unlimited",
        _ => "1080p"
    };
}
