using System;
using System.Collections.Generic;
using System.Linq;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One game's consecutive run of played matches, derived at read time.
/// Nothing here is persisted. Each MatchLite carries its own Game; the deriver
/// groups on it and emits sessions newest-first.
/// </summary>
/// <param name="Matches">
/// The session's member matches, UTC-ascending, so the session's counts and
/// its match list are one collection.
/// </param>
public sealed record PlaySession(
    string Game,
    DateTime StartedAtUtc,
    DateTime EndedAtUtc,
    int MatchCount,
    int RankedCount,
    int MultiplayerCount,
    int PrivateCount,
    int AnalyzedCount,
    int? SrDelta,
    bool Closed,
    IReadOnlyList<MatchLite> Matches)
{
    /// <summary>
    /// The session's link key: <c>{Game}:{StartedAtUtc:o}</c>. Derived rather
    /// than stored, so the key can never disagree with StartedAtUtc.
    /// </summary>
    public string SessionKey => $"{Game}:{StartedAtUtc:o}";
}

/// <summary>
/// The session deriver — see <see cref="PlaySession"/>. Split out of the record
/// so the record stays plain data with one nested Matches list.
/// </summary>
public static class PlaySessionDeriver
{
    /// <summary>
    /// Groups the given matches into play sessions, newest-first: matches are
    /// bucketed by <see cref="MatchLite.Game"/> (OrdinalIgnoreCase), ordered
    /// within a game by StartTimeUtc then MatchGuid, and a match starting at
    /// least <c>sessionGapMinutes</c> after the latest end seen so far in the
    /// current session starts a new one. Sessions emit newest-first by
    /// StartedAtUtc.
    ///
    /// Each emitted PlaySession carries its member matches
    /// (<see cref="PlaySession.Matches"/>, UTC-ascending).
    /// </summary>
    /// <param name="matches">Any scope's matches; their order does not matter.</param>
    /// <param name="sessionGapMinutes">Gap that splits sessions; must be positive.</param>
    /// <param name="nowUtc">
    /// Closure reference: Closed = (now − ended ≥ gap). Passing it keeps the
    /// derivation deterministic.
    /// </param>
    public static IReadOnlyList<PlaySession> Derive(
        IEnumerable<MatchLite> matches, int sessionGapMinutes, DateTime nowUtc)
    {
        // A null sequence throws here, but an empty one yields an empty list because no group
        // forms.
        ArgumentNullException.ThrowIfNull(matches);
        // A zero or negative gap would make every comparison against it true, splitting every
        // match into its own session and marking every session closed.
        if (sessionGapMinutes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sessionGapMinutes));
        }

        TimeSpan gap = TimeSpan.FromMinutes(sessionGapMinutes);
        List<PlaySession> emitted = [];

        foreach (IGrouping<string, MatchLite> byGame in matches
            .GroupBy(m => m.Game, StringComparer.OrdinalIgnoreCase))
        {
            // MatchGuid breaks ties between equal start times so the session order, and therefore
            // which match opens a session, does not depend on input order.
            List<MatchLite> ordered = byGame
                .OrderBy(m => m.StartTimeUtc)
                .ThenBy(m => m.MatchGuid)
                .ToList();

            List<MatchLite> current = [];
            DateTime? currentEnd = null;
            foreach (MatchLite match in ordered)
            {
                // The gap is measured from the latest end seen, not the previous match's end, so a
                // long match that overlaps later short ones keeps them together. Example: with a
                // 30-minute gap, a match ending at 10:00 and the next starting at 10:30 opens a
                // new session; starting at 10:29 joins the current one.
                if (currentEnd is { } end && match.StartTimeUtc - end >= gap)
                {
                    emitted.Add(Build(byGame.Key, current, gap, nowUtc));
                    current = [];
                }

                current.Add(match);
                DateTime matchEnd = match.EndTimeUtc;
                // Keep the running maximum so a short match ending earlier never pulls the
                // session's end backwards.
                currentEnd = currentEnd is { } e && e > matchEnd ? e : matchEnd;
            }

            if (current.Count > 0)
            {
                emitted.Add(Build(byGame.Key, current, gap, nowUtc));
            }
        }

        // Sessions from different games interleave here; ordering by start time alone means two
        // sessions starting at the same instant keep their per-game emission order.
        return emitted.OrderByDescending(s => s.StartedAtUtc).ToList();
    }

    static PlaySession Build(
        string game, List<MatchLite> matches, TimeSpan gap, DateTime nowUtc)
    {
        // The list is never empty when called, and matches are start-ascending, so the first
        // element holds the earliest start.
        DateTime start = matches[0].StartTimeUtc;
        // End is the maximum, not the last match's end, because an earlier match can finish after
        // later ones.
        DateTime end = matches.Max(m => m.EndTimeUtc);

        // A match contributes to SrDelta exactly when it is ranked AND carries
        // a resolved SrDelta; a ranked match with a null SrDelta contributes
        // nothing. Unanalyzed ranked matches still sum their SrDelta. With no
        // contributing match the session's SrDelta is null.
        List<int> sr = matches
            .Where(m => m.IsRanked && m.SrDelta != null)
            .Select(m => m.SrDelta!.Value)
            .ToList();

        return new PlaySession(
            Game: game,
            StartedAtUtc: start,
            EndedAtUtc: end,
            MatchCount: matches.Count,
            RankedCount: matches.Count(m => m.IsRanked),
            MultiplayerCount: matches.Count(m => m.LobbyType == "multiplayer"),
            PrivateCount: matches.Count(m => m.LobbyType == "private"),
            AnalyzedCount: matches.Count(m => m.IsAnalyzed),
            SrDelta: sr.Count > 0 ? sr.Sum() : null,
            Closed: nowUtc - end >= gap,
            Matches: matches);
    }
}
