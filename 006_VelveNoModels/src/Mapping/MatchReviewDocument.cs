/*
 * Holds a stored match review as JSON: an optional grade plus lists of moments, insights and
 * events, with spans and annotations nested under insights. Every type keeps unknown properties in
 * its Extra dictionary, so fields this model lacks are read in and written back out by Serialize.
 * TryParse and Serialize share SerializerOptions, so names are camel-case on write and matched
 * without regard to case on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

public sealed class MatchReviewDocument
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Nulls are dropped on write, so a review without a grade has no grade key at all rather than
    /// an explicit null.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public int V { get; set; }
    public ReviewGrade? Grade { get; set; }
    public List<ReviewMoment> Moments { get; set; } = [];
    public List<ReviewInsight> Insights { get; set; } = [];
    public List<ReviewEvent> Events { get; set; } = [];

    /// <summary>
    /// Collects every JSON property that has no matching member, keyed by its name as written, and
    /// emits it again on Serialize.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public string Serialize() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// Returns true with a null document for blank or whitespace input, meaning no review is
    /// stored; false means text was present but did not parse to a review.
    /// </summary>
    public static bool TryParse(
        string json,
        out MatchReviewDocument? document)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            document = null;
            return true;
        }

        try
        {
            document = JsonSerializer.Deserialize<MatchReviewDocument>(json, SerializerOptions);
            // The literal JSON null deserializes to null, so it counts as a failure here, unlike
            // blank input.
            return document is not null;
        }
        catch (JsonException)
        {
            document = null;
            return false;
        }
    }
}

public sealed class ReviewGrade
{
    /// <summary>
    /// Letter and GradeVersion fall back to empty strings when absent from the JSON, while Score
    /// and the other optional fields stay null.
    /// </summary>
    public string Letter { get; set; } = string.Empty;
    public string? VerdictText { get; set; }
    public List<string> VerdictBasis { get; set; } = [];
    public string GradeVersion { get; set; } = string.Empty;
    public string? GradeDisclosure { get; set; }
    public double? Score { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ReviewMoment
{
    public string MomentId { get; set; } = string.Empty;
    public string MomentType { get; set; } = string.Empty;
    public string AvailabilityKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public int? PeakMs { get; set; }
    public int? ThumbnailMs { get; set; }
    public double? Score { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ReviewInsight
{
    public string InsightId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string SkillArea { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string TemplateText { get; set; } = string.Empty;
    public List<ReviewSpan> Spans { get; set; } = [];
    public List<ReviewAnnotation> Annotations { get; set; } = [];
    public string? MetricId { get; set; }
    public string? Tone { get; set; }
    public string? Provenance { get; set; }
    public JsonElement? Slots { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ReviewSpan
{
    public int StartMs { get; set; }
    public int EndMs { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ReviewAnnotation
{
    public string Type { get; set; } = string.Empty;
    public int TMs { get; set; }
    public int? DurationMs { get; set; }
    public string? Text { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ReviewEvent
{
    public int TMs { get; set; }
    public string Kind { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
