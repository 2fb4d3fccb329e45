using VelveNo.Models.Mapping;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Projects a <see cref="ScoreTimeline"/> (UTC-anchored) onto the match video's
/// timeline. PURE.
///
/// Conversion: ms = (utcTicks - videoT0Ticks) / 10_000. Samples and marks that
/// fall before the video start or after the match end are dropped.
/// </summary>
public static class MatchTelemetryComposer
{
    /// <summary>
    /// Fewer samples per side than this is a detection too thin to chart (one
    /// point is a horizontal line).
    /// </summary>
    public const int MinPointsPerSide = 2;

    /// <summary>
    /// videoT0Ticks is on <see cref="DateTimeOffset.UtcTicks"/> basis (the same
    /// basis as the timeline samples). Returns null when the projection would
    /// carry no usable data.
    /// </summary>
    public static MatchTelemetryDocument? Compose(ScoreTimeline timeline, long videoT0Ticks)
    {
        // An empty timeline has nothing to project, so no document is produced.
        if (timeline.Samples.Count == 0) return null;

        // A match end that lands before the video start is treated as unknown, so it caps nothing.
        var matchEndMs = timeline.EndUtcTicks is { } end ? ToMs(end, videoT0Ticks) : null;
        if (matchEndMs is < 0) matchEndMs = null;

        var team = new List<int[]>();
        var opp = new List<int[]>();
        var clock = new List<int[]>();
        var objective = new List<int[]>();

        foreach (var s in timeline.Samples)
        {
            // Example: a sample 2.5 s after the video start is 25_000_000 ticks, which gives 2500
            // ms; the division truncates toward zero.
            var t = ToMs(s.UtcTicks, videoT0Ticks);
            // Samples before the video start, or too far away to fit an int, are skipped rather
            // than clamped.
            if (t is null || t < 0) continue;
            if (matchEndMs is { } cap && t > cap) continue;
            // Team and opponent always receive the same timestamps, so both series have equal
            // length.
            team.Add(new[] { t.Value, s.Team });
            opp.Add(new[] { t.Value, s.Opp });
            // Clock readings are optional per sample; negative values are skipped.
            if (s.ClockSec is { } c && c >= 0) clock.Add(new[] { t.Value, c });
            if (s.ObjectiveClockSec is { } o && o >= 0) objective.Add(new[] { t.Value, o });
        }

        // Because team and opp grow together, this check also covers the opponent series.
        if (team.Count < 2) return null; // one point is a line, not a series

        var document = new MatchTelemetryDocument
        {
            ScoreKind = ScoreKinds.Normalize(timeline.ScoreKind),
            ScoreLimit = timeline.MaxScore,
            // A match that started before the recording is clamped to the video start.
            MatchStartMs = Math.Max(0, ToMs(timeline.StartUtcTicks, videoT0Ticks) ?? 0),
            MatchEndMs = matchEndMs,
            JoinedInProgress = timeline.JoinedInProgress
        };
        document.Series.Add(new TelemetrySeries { Key = "score.team", Points = team });
        document.Series.Add(new TelemetrySeries { Key = "score.opponent", Points = opp });
        // Optional series are added only when they hold at least one point.
        if (clock.Count > 0) document.Series.Add(new TelemetrySeries { Key = "clock.remaining", Points = clock });
        if (objective.Count > 0) document.Series.Add(new TelemetrySeries { Key = "objective.remaining", Points = objective });

        foreach (var m in timeline.Marks)
        {
            // Marks use the same window as samples: after the video start and no later than the
            // match end.
            var t = ToMs(m.UtcTicks, videoT0Ticks);
            if (t is null || t < 0) continue;
            if (matchEndMs is { } cap && t > cap) continue;
            document.Marks.Add(new TelemetryMark { T = t.Value, Kind = m.Kind, Label = m.Label, Round = m.Round });
        }
        return document;
    }

    private static int? ToMs(long utcTicks, long videoT0Ticks)
    {
        // Example: a 30-day gap is 2_592_000_000 ms, which is over int.MaxValue, so the result is
        // null and the caller drops the point.
        var ms = (utcTicks - videoT0Ticks) / TimeSpan.TicksPerMillisecond;
        return ms is >= int.MinValue and <= int.MaxValue ? (int)ms : null;
    }
}
