using VelveNo.Models;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Derives ranked match "SR out" (<c>ending_sr</c>) from the adjacent match's SR-in, for the
/// matches whose SR-out is missing.
///
/// Rule (estimated, not measured): for a ranked match N whose SR-out is null, the next ranked match
/// in time with a known SR-in implies <c>SR-out(N) == SR-in(next)</c>. SR moves only via a match, so
/// the value is taken only when the next match starts no earlier than N ended and no more than
/// <paramref name="sessionGapMinutes"/> later (the gap AT the bound is still adjacent). Wider gaps
/// leave the value missing.
/// </summary>
public static class SrAdjacency
{
    /// <summary>Fills the nulls; known values pass through untouched. <paramref name="newestFirst"/> may be any
    /// mix of ranked and unranked matches — only ranked ones carry SR, so the adjacency chain runs over
    /// the ranked subset.</summary>
    public static List<MatchLite> DeriveMissingEndingSr(IReadOnlyList<MatchLite> newestFirst,
        int sessionGapMinutes)
    {
        var list = newestFirst.ToList();
        if (list.Count < 2) return list;

        // The gap is clamped to at least one minute, so a zero or negative setting still lets
        // back-to-back matches link.
        var gap = TimeSpan.FromMinutes(Math.Max(1, sessionGapMinutes));
        int? priorIdx = null; // the list is newest-first, so the previously seen ranked element is the NEXT match in time

        for (var i = 0; i < list.Count; i++)
        {
            var m = list[i];
            if (!m.IsRanked) continue;

            // Only the nearest later ranked match is consulted; if it has no SR-in, the value is
            // not looked up any further ahead.
            if (!m.EndingSr.HasValue && priorIdx is int p)
            {
                var next = list[p]; // the later match; its SR-in is this match's SR-out
                // A negative gap means the matches overlap in time, and those are rejected.
                var between = next.StartTimeUtc - m.EndTimeUtc;
                if (next.StartingSr.HasValue && between >= TimeSpan.Zero && between <= gap)
                    list[i] = m with { EndingSr = next.StartingSr };
            }

            // Moved on every ranked match, including ones that got no value, so each match links
            // only to its immediate ranked successor.
            priorIdx = i;
        }

        return list;
    }
}
