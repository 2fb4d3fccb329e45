using System.Globalization;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Accumulates readings observed during one match into a <see
/// cref="ScoreTimeline"/>: score-step gate, pending-step reconfirmation, marks.
///
/// Contract:
///   - a score step is accepted only if the score is monotone and the growth
///     since the last sample is within the allowance per side (1 for rounds,
///     otherwise max(5, ceil(3 * seconds_elapsed))); an implausible step
///     becomes PENDING and is accepted when the next reading is plausible
///     against it;
///   - a pending step that is not reconfirmed is replaced by the next
///     implausible one, or dropped when a plausible reading arrives.
///
/// Single-threaded by contract.
/// </summary>
public sealed class ScoreTimelineBuilder
{
    /// <summary>Same-kind marks within this window are treated as duplicates.</summary>
    public static readonly TimeSpan MarkDedupeWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Holds one implausible reading awaiting reconfirmation; only the latest is kept.
    /// </summary>
    private (int Team, int Opp, DateTimeOffset At, int? Clock, int? Objective)? _candidate;
    private DateTimeOffset? _closedAt;
    private readonly List<ScoreSample> _samples = [];
    private readonly List<TimelineMark> _marks = [];

    public ScoreTimelineBuilder(MatchId matchId, string modeKey, string scoreKind, int? maxScore)
    {
        MatchId = matchId;
        ModeKey = modeKey;
        ScoreKind = ScoreKinds.Normalize(scoreKind);
        MaxScore = maxScore;
    }

    public MatchId MatchId { get; }
    public string ModeKey { get; }
    public string ScoreKind { get; }
    public int? MaxScore { get; }
    public int Count => _samples.Count;
    public bool IsClosed => _closedAt is not null;

    /// <summary>
    /// True when the first accepted sample was not at 0:0 - ie the player
    /// joined a match already in progress.
    /// </summary>
    public bool JoinedInProgress { get; private set; }

    /// <summary>UTC time of the first accepted sample — the anchor for the video-timeline projection.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>
    /// Feeds one reading observed at <paramref name="utc"/>. A plausible step is
    /// accepted right away; an implausible one is kept pending and is accepted
    /// only if the next reading is plausible against it. Readings outside the
    /// score limit, after close, or negative are ignored. Returns true when
    /// something was recorded.
    /// </summary>
    public bool TryAppend(DateTimeOffset utc, int team, int opp, int? clockSec = null, int? objectiveClockSec = null)
    {
        // Closed timelines and negative readings are rejected before any state changes.
        if (_closedAt is not null || team < 0 || opp < 0) return false;
        if (MaxScore is { } max && (team > max || opp > max))
            return false; // outside the mode's score limit = OCR error
        // The first reading is never gated; it sets the anchor and the joined-in-progress flag.
        if (_samples.Count == 0)
        {
            Accept(utc, team, opp, clockSec, objectiveClockSec);
            StartedAt = utc;
            JoinedInProgress = team != 0 || opp != 0;
            return true;
        }
        var last = _samples[^1];
        // Samples store UTC ticks, so the offset is rebuilt as zero to compare against utc.
        var lastAt = new DateTimeOffset(last.UtcTicks, TimeSpan.Zero);
        if (IsPlausibleStep(last.Team, last.Opp, lastAt, team, opp, utc))
        {
            // Any plausible reading clears the pending step, even an unchanged score.
            _candidate = null; // a real reading supersedes any dead pending
            if (team == last.Team && opp == last.Opp)
            {
                // An unchanged score is still recorded when it carries a clock
                // or objective reading; score-only repeats are not.
                if (objectiveClockSec is not null || clockSec is not null)
                {
                    Accept(utc, team, opp, clockSec, objectiveClockSec);
                    return true;
                }
                // A repeated score without a clock adds no information, so false tells the caller
                // nothing was recorded.
                return false;
            }
            Accept(utc, team, opp, clockSec, objectiveClockSec);
            return true;
        }
        // Implausible against what preceded it: kept pending; if the next
        // reading is plausible against it, the pending sample is appended
        // first, followed by the new reading when it differs.
        if (_candidate is { } c && IsPlausibleStep(c.Team, c.Opp, c.At, team, opp, utc))
        {
            // The pending step keeps its own timestamp, so samples stay in time order before the
            // new reading.
            Accept(c.At, c.Team, c.Opp, c.Clock, c.Objective);
            if (team != c.Team || opp != c.Opp) Accept(utc, team, opp, clockSec, objectiveClockSec);
            _candidate = null;
            return true;
        }
        // A newer implausible reading replaces the older pending one; nothing is recorded yet.
        _candidate = (team, opp, utc, clockSec, objectiveClockSec);
        return false;
    }

    /// <summary>
    /// Records a mark (objective kill, round boundary) at <paramref name="utc"/>.
    /// A same-kind mark within <see cref="MarkDedupeWindow"/> (and, in rounds
    /// mode, in the same round) suppresses the new one; older same-kind marks
    /// are history and never suppress a new one. Returns false when nothing new
    /// was recorded.
    /// </summary>
    public bool TryAddMark(DateTimeOffset utc, string kind, string? label)
    {
        if (_closedAt is not null || string.IsNullOrWhiteSpace(kind)) return false;
        // In rounds mode, the round comes from the last accepted score, before this mark is added.
        var round = CurrentRound();
        // Only the most recent same-kind mark is considered; the loop stops at the first match.
        for (var i = _marks.Count - 1; i >= 0; i--)
        {
            var mark = _marks[i];
            if (!string.Equals(mark.Kind, kind, StringComparison.OrdinalIgnoreCase)) continue;
            var sameRound = mark.Round == round;
            // Example: same-kind marks 59 s apart are duplicates, but 60 s apart is a new mark.
            var recent = utc - new DateTimeOffset(mark.UtcTicks, TimeSpan.Zero) < MarkDedupeWindow;
            if (sameRound && recent) return false;      // duplicate report of the latest one
            if (round is null && recent) return false;  // re-report without round tracking
            // Otherwise: an older same-kind mark is history and must not steal
            // a genuinely new marker.
            break;
        }
        // The kind is stored lowercased so later case-insensitive matches see one form.
        _marks.Add(new TimelineMark(utc.UtcTicks, kind.ToLowerInvariant(), label, round));
        return true;
    }

    /// <summary>Closes the timeline at match end: later readings are ignored.</summary>
    public void Close(DateTimeOffset utc)
    {
        // ??= keeps the first close time; later Close calls do not move the end.
        _closedAt ??= utc;
        // A pending step at close is discarded and never becomes a sample.
        _candidate = null;
    }

    /// <summary>Immutable snapshot; null when the match produced no samples.</summary>
    public ScoreTimeline? Build()
    {
        // StartedAt is set together with the first sample, so both checks agree.
        if (_samples.Count == 0 || StartedAt is not { } start) return null;
        return new ScoreTimeline(
            ScoreKind,
            MaxScore,
            start.UtcTicks,
            _closedAt?.UtcTicks,
            JoinedInProgress,
            [.. _samples],
            [.. _marks]);
    }

    /// <summary>
    /// Parses a countdown ("M:SS") into whole seconds; null when absent or the
    /// seconds part is 60 or more.
    /// </summary>
    public static int? ParseClockSeconds(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The pattern is not anchored, so it matches the first M:SS inside larger text; minutes
        // are capped at two digits, up to 99.
        var match = Regex.Match(raw, @"(\d{1,2}):(\d{2})");
        if (!match.Success) return null;
        var minutes = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var seconds = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // Example: "3:75" returns null, while "12:05" returns 725.
        if (seconds >= 60) return null;
        return minutes * 60 + seconds;
    }

    private void Accept(DateTimeOffset utc, int team, int opp, int? clockSec, int? objectiveClockSec) =>
        _samples.Add(new ScoreSample(utc.UtcTicks, team, opp, clockSec, objectiveClockSec));

    /// <summary>
    /// Round in progress (1-based), rounds mode only — derived from the last
    /// accepted score.
    /// </summary>
    private int? CurrentRound()
    {
        // The round is derived as 1 + team + opp, so it depends on every round producing exactly
        // one point.
        if (ScoreKind != "rounds") return null;
        if (_samples.Count == 0) return 1;
        var last = _samples[^1];
        return 1 + last.Team + last.Opp;
    }

    /// <summary>
    /// A step is plausible when neither side decreases and each side grows by
    /// no more than the allowance for the elapsed time.
    /// </summary>
    private bool IsPlausibleStep(int fromTeam, int fromOpp, DateTimeOffset fromAt, int team, int opp, DateTimeOffset at)
    {
        if (team < fromTeam || opp < fromOpp) return false;
        // A reading timed before the reference counts as zero elapsed, so it gets the minimum
        // allowance.
        var elapsed = Math.Max(0d, (at - fromAt).TotalSeconds);
        var allowance = Allowance(elapsed);
        return team - fromTeam <= allowance && opp - fromOpp <= allowance;
    }

    /// <summary>
    /// Growth allowance per side for the elapsed gap: 1 for rounds, otherwise
    /// max(5, ceil(3 * elapsed)).
    /// </summary>
    private int Allowance(double elapsedSec) => ScoreKind switch
    {
        "rounds" => 1,
        _ => Math.Max(5, (int)Math.Ceiling(3 * elapsedSec)),
    };
}
