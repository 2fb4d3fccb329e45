/*
 * Checks the analysis backfill, which copies a final score and result from match telemetry JSON
 * onto a Match, and the embedded catalog lookups for map names, hardpoint hill counts and modes.
 * Telemetry builds a two-series document and splices raw marks text into its serialized JSON, so
 * tests can feed marks the typed model would not produce.
 */
using VelveNo.Core.Features.Analysis.Services;
using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Tests.Core;

// Job L3: analysis rules and the embedded catalogs.
public class AnalysisTests
{
    /// <summary>
    /// Builds rounds telemetry where the team ends on 6 and the opponent on 4 at 90 000 ms; the
    /// Replace only works if Serialize writes an empty marks array as the exact text "marks":[].
    /// </summary>
    static string Telemetry(string finalSource, string marks)
    {
        var doc = new MatchTelemetryDocument { ScoreKind = "rounds", FinalSource = finalSource };
        doc.Series.Add(new TelemetrySeries { Key = "score.team", Points = [[0, 0], [90_000, 6]] });
        doc.Series.Add(new TelemetrySeries { Key = "score.opponent", Points = [[0, 0], [90_000, 4]] });
        return doc.Serialize().Replace("\"marks\":[]", $"\"marks\":{marks}");
    }

    [Fact]
    public void Confirmed_telemetry_fills_the_missing_score_and_result()
    {
        var match = new Match();
        // With finalSource board and no score on the match, the last points 6 and 4 are copied
        // over and give a victory.
        var outcome = AnalysisResultBackfill.Apply(match, Telemetry("board", """[{"t":5,"kind":"round"}]"""));

        Assert.True(outcome.Changed);
        Assert.Equal((6, 4, AnalysisQueueMessage.MatchResultVictory), (match.TeamScore, match.OpposingTeamScore, match.MatchResult));
    }

    [Fact]
    public void Telemetry_backfill_skips_what_it_cannot_trust_but_keeps_a_score_past_bad_marks()
    {
        // Three skips: unparseable JSON, a finalSource the backfill does not accept (reported as
        // none), and a match that already has a score and result.
        Assert.Equal("no telemetry", AnalysisResultBackfill.Apply(new Match(), "{oops").SkipReason);
        Assert.Equal("final score not confirmed (finalSource none)",
            AnalysisResultBackfill.Apply(new Match(), Telemetry("guess", "[]")).SkipReason);
        Assert.Equal("agent captured",
            AnalysisResultBackfill.Apply(new Match { TeamScore = 1, OpposingTeamScore = 2, MatchResult = "defeat" }, Telemetry("board", "[]")).SkipReason);

        // A mark whose t is a string cannot be read, yet TryParseKeepingScore still succeeds,
        // flags the dropped marks and keeps the series, so the backfill still fills the scores.
        Assert.True(MatchTelemetryDocument.TryParseKeepingScore(Telemetry("roundLimit", """[{"t":"late"}]"""), out var doc, out var marksDropped));
        Assert.True(marksDropped);
        Assert.Equal(6, doc!.GetSeries("score.team")!.Points[^1][1]);
        Assert.True(AnalysisResultBackfill.Apply(new Match(), Telemetry("roundLimit", """[{"t":"late"}]""")).FilledScores);
    }

    [Fact]
    public void Embedded_catalogs_name_maps_modes_and_hardpoint_rotations()
    {
        Assert.Equal("Raid", CatalogMapNames.DisplayName("cod-bo7", "raid"));
        Assert.Contains("cod-bo6", CatalogMapNames.Games);
        // The hill lookup ignores surrounding spaces and case, since " Raid " and "raid" both give
        // 5, and Hill 7 with that count is labelled P2.
        Assert.Equal(5, CatalogHardpointHills.Count("cod-bo7", " Raid "));
        Assert.Null(CatalogHardpointHills.Count("cod-bo7", "Express"));
        Assert.Equal("P2", CatalogHardpointHills.RotationLabel("Hill 7", CatalogHardpointHills.Count("cod-bo7", "raid")));
        Assert.False(CatalogModes.Offers("cod-bo7", "gun_game"));
        Assert.True(CatalogModes.Offers("cod-bo7", "search_and_destroy"));
        // A game with no mode catalog makes Offers answer true rather than block the mode.
        Assert.True(CatalogModes.Offers("unknown-game", "gun_game"));
    }
}
