/*
 * Exercises the coaching computations: which matches the gap engine keeps, the goal floor and
 * legacy goal states, private-match classes, the combined-numbers query expression, benchmark
 * building and the embedded peer placement model. Match builds a MatchLite that counts by default,
 * a cod-bo7 multiplayer hardpoint victory ended on score limit with one out.kd value, and tests
 * change single fields with with-expressions.
 */
using VelveNo.Core.Features.Coaching;
using VelveNo.Core.Features.Coaching.Compute;
using VelveNo.Models.Generated;

namespace VelveNo.Tests.Core;

// Job L2: the coaching computations, and the goal and match-counting rules they rest on.
public class CoachingTests
{
    /// <summary>
    /// A higher-is-better, per-match mean that is visible for goals; the gap engine, benchmark and
    /// peer tests all key their values on its out.kd id.
    /// </summary>
    static readonly MetricDefinition Kd = new()
    {
        MetricId = "out.kd", SkillArea = "gunfights", Direction = "higher", Aggregation = "mean",
        Scope = "match", Status = "live", Visibility = MetricDefinition.VisibilityGoal,
    };

    /// <summary>
    /// The day argument sets the day of the month, so days 1 to 8 put the matches in time order.
    /// </summary>
    static MatchLite Match(int day, double kd, string lobby = "multiplayer") =>
        new(Guid.NewGuid(), "cod-bo7", new DateTime(2025, 3, day, 0, 0, 0, DateTimeKind.Utc), 600_000, lobby,
            "Raid", "hardpoint", "victory", null, null, true, false, new Dictionary<string, double> { ["out.kd"] = kd })
        { MatchEndReason = "score_limit" };

    [Fact]
    public void Gap_engine_reads_the_window_that_counts_for_goals()
    {
        // A window of 10 and a baseline minimum of 1 fit all eight matches, so any that drop out
        // are removed by the filters rather than by the window size.
        var config = new CoachingConfig { Game = "cod-bo7", Metrics = [Kd], Rules = new CoachingRules { GapWindowMatches = 10, MinAnalyzedForBaseline = 1 } };
        var kept = new[] { Match(1, 0.8), Match(2, 1.0), Match(3, 1.2) };
        // Each of these changes one field of a counting match and carries a kd of 9 that would
        // show in the points if it slipped through: hardcore, a mock pipeline version, a
        // left-early ending, an unclassified private match, and another game.
        var matches = kept.Concat([
            Match(4, 9) with { IsHardcore = true },
            Match(5, 9) with { PipelineVersion = "mock-cohort-1" },
            Match(6, 9) with { MatchEndReason = "left_early" },
            Match(7, 9, "private") with { PrivateMatchClass = null },
            Match(8, 9) with { Game = "cod-bo6" }]).ToList();
        var rank = new RankProgress("cod-bo7", null, null, null, "none", null, null, null, null, 0, null, 0, [], null);
        // An outcome for the newest kept match with an empty State; the assertions expect its
        // point to report the met given here.
        var outcome = new GoalOutcomeLite(kept[2].MatchGuid, "out.kd", "met") { State = "" };

        var snapshot = GapEngine.Compute(new GapEngineInput(matches, CoachingLobby.ScopeAll, config, rank, [], [outcome]));

        // Only the three kept matches count, and their kd values come out in time order.
        Assert.Equal(3, snapshot.AnalyzedMatchCount);
        var item = Assert.Single(snapshot.Items);
        Assert.Equal([0.8, 1.0, 1.2], item.Points.Select(p => p.Value));
        Assert.Equal("met", item.Points[^1].GoalState);
    }

    [Fact]
    public void Goal_floor_needs_enough_samples_and_coverage_of_the_opportunities()
    {
        var metric = new MetricDefinition { MetricId = "gf.reaction", GoalMinSamples = 3, GoalMinCoverage = 0.5, CoverageOf = "fights" };
        var opportunities = GoalEvaluator.Opportunities(deaths: 4, kills: null, engagements: 10);

        // Two samples fall short of the three required; four pass that check but fail the coverage
        // check, and five pass both.
        Assert.Equal(GoalEvaluator.FloorMinSamples, GoalEvaluator.FloorReason(metric, 2, opportunities));
        Assert.Equal(GoalEvaluator.FloorMinCoverage, GoalEvaluator.FloorReason(metric, 4, opportunities));
        Assert.Null(GoalEvaluator.FloorReason(metric, 5, opportunities));
        // A missing sample count or missing opportunities gives no floor reason, and with all
        // three inputs null Opportunities itself is null.
        Assert.Null(GoalEvaluator.FloorReason(metric, null, opportunities));
        Assert.Null(GoalEvaluator.FloorReason(metric, 4, null));
        Assert.Null(GoalEvaluator.Opportunities(null, null, null));
        // The first argument decides when it is present; null with an unrecognised second value
        // gives NotEvaluated.
        Assert.Equal(GoalEvaluator.States.Missed, GoalEvaluator.States.FromLegacy("missed", "met"));
        Assert.Equal(GoalEvaluator.States.NotEvaluated, GoalEvaluator.States.FromLegacy(null, "bogus"));
    }

    /// <summary>
    /// Only the cdl variant, matched after trimming and ignoring case, with no bots and a known
    /// result is competitive; two bots, a null result or another variant give practice.
    /// </summary>
    [Theory]
    [InlineData(" CDL ", 0, "victory", "competitive")]
    [InlineData("cdl", 2, "victory", "practice")]
    [InlineData("cdl", 0, null, "practice")]
    [InlineData("hardcore", 0, "victory", "practice")]
    public void Private_matches_are_competitive_only_on_the_cdl_variant_without_bots(string variant, int bots, string? result, string expected)
        => Assert.Equal(expected, PrivateMatchClasses.ClassifyUnanalysed("private_match", variant, bots, result));

    [Fact]
    public void Combined_numbers_query_agrees_with_the_in_memory_rule_and_expands_for_a_query_provider()
    {
        // A null end leaves the analysis summary null, so the row has no end reason at all.
        Match Row(string lobby, string? cls, string? end) => new()
        {
            LobbyType = lobby, PrivateMatchClass = cls,
            MatchAnalysisSummary = end is null ? null : new MatchAnalysisSummary { MatchEndReason = end },
        };
        var rows = new[] { Row("multiplayer", null, null), Row("multiplayer", null, "host_ended"), Row("private_match", null, "score_limit"),
            Row("private_match", "competitive", "time_limit"), new() { LobbyType = "multiplayer", ModeVariant = "hardcore" } };

        var query = CombinedNumbers.CountsQuery.Compile();
        // The expanded tree must behave like the compiled query and must no longer contain a
        // Compose call, which a query provider would otherwise have to translate.
        var expanded = CombinedNumbers.CountsQuery.Expand();
        // A plain multiplayer row with no summary counts, host_ended does not, an unclassified
        // private match does not, a competitive private match ended on time does, and a hardcore
        // multiplayer row does not.
        Assert.Equal([true, false, false, true, false], rows.Select(query));
        Assert.Equal(rows.Select(query), rows.Select(expanded.Compile()));
        Assert.DoesNotContain("Compose", expanded.ToString());
    }

    [Fact]
    public void Benchmark_leaves_out_maps_the_game_catalog_does_not_know()
    {
        // Two Raid rows with kd 1 and 2 and one row on a map outside the catalog, all graded in a
        // single gold band with floor 0.
        var rows = new[] { "Raid", "Raid", "Nowhere" }.Select((map, i) => new BenchmarkInputRow(
            i, "cod-bo7", "s1", "ranked_play", map, "gold", false, false, null, new Dictionary<string, double> { ["out.kd"] = 1.0 + i })).ToList();
        var bands = new List<BandConfig> { new() { BandId = "gold", Tier = "gold", Order = 1, SrFloor = 0 } };

        var result = BenchmarkBuilder.Build(new BenchmarkBuildInput("cod-bo7", "s1", rows, [Kd], bands, new CoachingRules()));

        // The unknown map is counted once under its exclusion key while the Raid cell keeps n of
        // 2; Note trims and ignores case, and returns null for a game with no catalog.
        Assert.Equal(1, result.Exclusions[BenchmarkBuilder.ExcludedUngradedMap]);
        Assert.NotNull(UngradedMaps.Note("cod-bo7", "Nowhere"));
        Assert.Null(UngradedMaps.Note("cod-bo7", " raid "));
        Assert.Null(UngradedMaps.Note("no-catalog-game", "Nowhere"));
        Assert.Contains(result.Cells, c => c.MetricId == "out.kd" && c.MapName == "Raid" && c.N == 2);
    }

    [Fact]
    public void The_shipped_peer_placement_model_loads_and_places_a_player()
    {
        var model = PeerPlacementModels.Embedded["cod-bo7"];
        var window = Enumerable.Range(1, 6).Select(d => Match(d, 1.4, "ranked_play")).ToList();

        // Six identical ranked matches at kd 1.4 feed both window arguments, and the model's value
        // is checked to nine decimals.
        var reference = PeerComparison.FromCorpusModel(model, "out.kd", window, window, 5, MetricCutoffs.From([Kd]));

        Assert.Equal("cod-bo7", reference!.Game);
        Assert.Equal(1.35, reference.Value, 9);
    }
}
