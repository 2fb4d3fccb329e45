using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

/// <summary>
/// The match telemetry column: the score series (and clocks) on the match video's timeline, as
/// [ms, value] points, plus timeline marks. The agent writes it; the analysis may add FinalSource,
/// which says how the final score was confirmed.
/// </summary>
public sealed class MatchTelemetryDocument
{
    /// <summary>The final-score sources that confirm a final score; anything else is unstated.</summary>
    public static readonly IReadOnlySet<string> FinalSources = new HashSet<string>(StringComparer.Ordinal)
    {
        "board", "roundLimit"
    };

    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ScoreKind { get; set; } = "points";
    public int? ScoreLimit { get; set; }
    public int MatchStartMs { get; set; }
    public int? MatchEndMs { get; set; }
    public bool JoinedInProgress { get; set; }
    public string? FinalSource { get; set; }
    public List<TelemetrySeries> Series { get; set; } = [];
    public List<TelemetryMark> Marks { get; set; } = [];

    [JsonIgnore]
    public string? KnownFinalSource => FinalSource is not null && FinalSources.Contains(FinalSource) ? FinalSource : null;

    /// <summary>The first series with this key (ordinal), or null.</summary>
    public TelemetrySeries? GetSeries(string key) =>
        Series?.FirstOrDefault(s => s is not null && string.Equals(s.Key, key, StringComparison.Ordinal));

    public string Serialize() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// Parses the column. Blank input succeeds with no document. When the whole document does not
    /// parse, it is read again without its marks, so a bad mark never costs the score; then
    /// <paramref name="marksDropped"/> is true. Unparsable JSON, or a score part that does not
    /// parse, declines.
    /// </summary>
    public static bool TryParseKeepingScore(string? json, out MatchTelemetryDocument? document, out bool marksDropped)
    {
        marksDropped = false;
        document = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return true;
        }

        if (TryDeserialize(json, out document))
        {
            return true;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }

        var marksKey = root?.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, "marks", StringComparison.OrdinalIgnoreCase));
        if (root is null || marksKey is null)
        {
            return false;
        }

        root.Remove(marksKey);
        marksDropped = TryDeserialize(root.ToJsonString(), out document);
        return marksDropped;
    }

    private static bool TryDeserialize(string json, out MatchTelemetryDocument? document)
    {
        try
        {
            document = JsonSerializer.Deserialize<MatchTelemetryDocument>(json, SerializerOptions);
            return document is not null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            document = null;
            return false;
        }
    }
}

/// <summary>One named series ("score.team", "score.opponent", "clock.remaining"...) of [ms, value] points.</summary>
public sealed class TelemetrySeries
{
    public string Key { get; set; } = string.Empty;
    public List<int[]> Points { get; set; } = [];
}

/// <summary>A mark on the timeline at T ms.</summary>
public sealed class TelemetryMark
{
    public int T { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? Round { get; set; }
}
