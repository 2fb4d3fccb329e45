/*
 * Fills a match's missing scores and result from analysis telemetry, and reports what it changed.
 * It skips the match when scores and result are all present, when the telemetry fails to parse,
 * when the final source is neither "board" nor "roundLimit", or when either score series has no
 * final value. Scores are written only when both are missing, and the result only when it is blank
 * and the scores differ.
 */
using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Analysis.Services;

public static class AnalysisResultBackfill
{
    /// <summary>
    /// SkipReason is null whenever the method got as far as the fill step, even if nothing ended up
    /// filled.
    /// </summary>
    public sealed record Outcome(bool FilledScores, bool FilledResult, string? SkipReason)
    {
        public static Outcome Skipped(string reason) => new(false, false, reason);

        public bool Changed => FilledScores || FilledResult;
    }

    public static Outcome Apply(Match match, string? analysisTelemetryJson)
    {
        ArgumentNullException.ThrowIfNull(match);

        if (match.TeamScore.HasValue && match.OpposingTeamScore.HasValue && !string.IsNullOrWhiteSpace(match.MatchResult))
        {
            return Outcome.Skipped("agent captured");
        }

        if (!MatchTelemetryDocument.TryParseKeepingScore(analysisTelemetryJson, out var telemetry, out _) || telemetry is null)
        {
            return Outcome.Skipped("no telemetry");
        }

        var finalSource = telemetry.KnownFinalSource;
        if (finalSource != "board" && finalSource != "roundLimit")
        {
            return Outcome.Skipped("final score not confirmed (finalSource " + (finalSource ?? "none") + ")");
        }

        var teamScore = FinalValue(telemetry.GetSeries("score.team"));
        var opposingScore = FinalValue(telemetry.GetSeries("score.opponent"));
        if (!teamScore.HasValue || !opposingScore.HasValue)
        {
            return Outcome.Skipped("no final score");
        }

        var filledScores = false;
        // When only one score is present, neither score is overwritten, but the result can still
        // be filled from the telemetry scores below.
        if (!match.TeamScore.HasValue && !match.OpposingTeamScore.HasValue)
        {
            match.TeamScore = teamScore;
            match.OpposingTeamScore = opposingScore;
            filledScores = true;
        }

        var filledResult = false;
        // A tie leaves the result blank. Otherwise a team score of 6 against 4 gives victory, and
        // 4 against 6 gives defeat.
        if (string.IsNullOrWhiteSpace(match.MatchResult) && teamScore.Value != opposingScore.Value)
        {
            match.MatchResult = teamScore.Value > opposingScore.Value
                ? AnalysisQueueMessage.MatchResultVictory
                : AnalysisQueueMessage.MatchResultDefeat;
            filledResult = true;
        }

        return new Outcome(filledScores, filledResult, null);
    }

    /// <summary>
    /// Returns the second element of the last point. For points [[0,0],[120,3]] it returns 3. An
    /// empty series, a missing series, or a last point with fewer than two elements gives null.
    /// </summary>
    private static int? FinalValue(TelemetrySeries? series)
    {
        if (series?.Points is null || series.Points.Count == 0)
        {
            return null;
        }

        var lastPoint = series.Points[^1];
        if (lastPoint.Length < 2)
        {
            return null;
        }

        return lastPoint[1];
    }
}
