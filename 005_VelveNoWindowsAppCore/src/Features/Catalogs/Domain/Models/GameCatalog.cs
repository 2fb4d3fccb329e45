using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// A game's catalog file (<c>catalogs/{game}.json</c>): the playlists, modes, maps and terms
/// that OCR text resolves onto, with their detection patterns and aliases.
/// </summary>
public sealed class GameCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("catalog_version")]
    public string? CatalogVersion { get; set; }

    [JsonPropertyName("game_id")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("game_name")]
    public string GameName { get; set; } = string.Empty;

    [JsonPropertyName("playlists")]
    public List<PlaylistDefinition> Playlists { get; set; } = [];

    [JsonPropertyName("modes")]
    public List<ModeDefinition> Modes { get; set; } = [];

    [JsonPropertyName("maps")]
    public List<MapDefinition> Maps { get; set; } = [];

    [JsonPropertyName("terms")]
    public List<TermDefinition>? Terms { get; set; }

    [JsonPropertyName("mode_variants")]
    public List<ModeVariantDefinition> ModeVariants { get; set; } = [];

    /// <summary>Explicit alias → entity id entries, applied after every pattern.</summary>
    [JsonPropertyName("aliases")]
    public Dictionary<string, string> Aliases { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Schema 2 and later only.</summary>
    [JsonPropertyName("rank_ladder")]
    public RankLadderDefinition? RankLadder { get; set; }
}

/// <summary>
/// Alternative spellings of an entity: exact phrases, single tokens, and per-variant names
/// (keyed by a <c>mode_variants</c> id).
/// </summary>
public sealed class Aliases
{
    [JsonPropertyName("exact")]
    public List<string> Exact { get; set; } = [];

    [JsonPropertyName("tokens")]
    public List<string> Tokens { get; set; } = [];

    [JsonPropertyName("variants")]
    public Dictionary<string, List<string>?> Variants { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class PlaylistDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("detection_patterns")]
    public List<string> DetectionPatterns { get; set; } = [];

    [JsonPropertyName("aliases")]
    public Aliases? Aliases { get; set; }
}

public sealed class ModeDefinition : PlaylistDefinition
{
    [JsonPropertyName("icon_url")]
    public string? IconUrl { get; set; }

    /// <summary>"ground_war" marks a Ground War mode.</summary>
    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("max_score")]
    public int? MaxScore { get; set; }

    [JsonPropertyName("score_kind")]
    public string? ScoreKind { get; set; }

    /// <summary>Ids of the playlists this mode is played in.</summary>
    [JsonPropertyName("playlists")]
    public List<string> Playlists { get; set; } = [];
}

public sealed class MapDefinition : PlaylistDefinition
{
    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    /// <summary>"ground_war" marks a map that only exists in Ground War.</summary>
    [JsonPropertyName("size")]
    public string? Size { get; set; }

    /// <summary>Score limit per mode id, where the map differs from the mode's default.</summary>
    [JsonPropertyName("score_limits")]
    public Dictionary<string, int>? ScoreLimits { get; set; }

    /// <summary>Mode id read on screen → mode id actually played on this map.</summary>
    [JsonPropertyName("mode_overrides")]
    public Dictionary<string, string>? ModeOverrides { get; set; }

    /// <summary>Ids of the modes played on this map.</summary>
    [JsonPropertyName("modes")]
    public List<string> Modes { get; set; } = [];
}

public sealed class TermDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("detection_patterns")]
    public List<string> DetectionPatterns { get; set; } = [];

    [JsonPropertyName("aliases")]
    public Aliases? Aliases { get; set; }
}

public sealed class ModeVariantDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Text put before a mode's display name, e.g. "Hardcore".</summary>
    [JsonPropertyName("display_prefix")]
    public string? DisplayPrefix { get; set; }
}

public sealed class RankLadderDefinition
{
    [JsonPropertyName("rating_name")]
    public string RatingName { get; set; } = string.Empty;

    [JsonPropertyName("bands")]
    public List<RankBandDefinition> Bands { get; set; } = [];

    [JsonPropertyName("leaderboard_statuses")]
    public List<LeaderboardRankStatusDefinition> LeaderboardStatuses { get; set; } = [];
}

public sealed class RankBandDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("sr_floor")]
    public int SrFloor { get; set; }

    /// <summary>Exclusive; null only on the final band.</summary>
    [JsonPropertyName("sr_ceiling")]
    public int? SrCeiling { get; set; }

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    [JsonPropertyName("division")]
    public int? Division { get; set; }

    [JsonPropertyName("icon_key")]
    public string IconKey { get; set; } = string.Empty;
}

public sealed class LeaderboardRankStatusDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("minimum_sr")]
    public int MinimumSr { get; set; }

    [JsonPropertyName("maximum_position")]
    public int MaximumPosition { get; set; }

    [JsonPropertyName("icon_key")]
    public string IconKey { get; set; } = string.Empty;
}
