/*
 * Checks the model mapping helpers. A Match goes to its DTO and back onto an entity, degraded
 * counts blank the figures derived from them, and a positions document reads a wrongly typed
 * string field as null.
 */
using VelveNo.Models.DTO.GameStats;
using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Tests.Models;

// Job L7: the models' mapping helpers.
public class MappingTests
{
    [Fact]
    public void Match_maps_to_its_dto_and_back_onto_an_entity()
    {
        var guid = Guid.NewGuid();
        var entity = new Match
        {
            Id = 7, MatchGuid = guid, Game = "cod-bo7", MapName = "raid", GameMode = "hardpoint",
            StartingSr = 1200, AvailableInsights = "{not json", UpdatedAtUtc = new DateTime(2025, 1, 2),
        };

        // ToDto builds the video link from MatchGuid and turns insights text that isn't valid JSON
        // into null instead of failing.
        var dto = MatchMapping.ToDto(entity);
        Assert.Equal($"/dashboard/matchvideo/{guid}", dto.VideoUrl);
        Assert.Null(dto.AvailableInsights);

        // With no target entity, ToEntity leaves Id at 0 and takes UserId from the argument. When
        // a target entity is passed, its Id (9) is kept. A DTO with no MapName is rejected with
        // ArgumentException.
        var back = MatchMapping.ToEntity(dto, userId: 3);
        Assert.Equal((0, 3, "raid", 1200), (back.Id, back.UserId, back.MapName, back.StartingSr));
        Assert.Equal(9, MatchMapping.ToEntity(dto, 3, new Match { Id = 9 }).Id);
        dto.MapName = null;
        Assert.Throws<ArgumentException>(() => MatchMapping.ToEntity(dto, 3));
    }

    [Fact]
    public void Degraded_counts_blank_the_figures_built_from_them()
    {
        var summary = new MatchSummaryDto { Kills = 10, Deaths = 5, Assists = 2, KdRatio = 2.0 };
        // A degraded deaths count nulls Deaths and the KdRatio built from it, while Kills and
        // Assists stay. An empty map leaves DegradedMetrics null.
        DegradedMetrics.Apply(summary, new Dictionary<string, string> { ["deaths"] = "ocr" });
        Assert.Equal((10, (int?)null, 2, (double?)null), (summary.Kills, summary.Deaths, summary.Assists, summary.KdRatio));
        DegradedMetrics.Apply(summary, new Dictionary<string, string>());
        Assert.Null(summary.DegradedMetrics);
    }

    [Fact]
    public void A_non_string_where_a_string_belongs_reads_as_null_without_failing_the_document()
    {
        Assert.True(MatchPositionsDocument.TryParse(
            """{"mapId":"raid","pack":{"ranked":{"map":7,"mode":"hp"}}}""", out var doc));
        Assert.Equal(("raid", null, "hp"), (doc.MapId, doc.Pack!.Ranked.Map, doc.Pack.Ranked.Mode));
    }
}
