using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

public sealed class MatchReviewSummary
{
    public const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // Summaries must preserve explicit nulls so consumers can distinguish
        // absent chapter data from an omitted field.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Independent summary schema version. Incremented only for incompatible
    /// changes to this projection shape.
    /// </summary>
    public int Sv { get; set; }
    public bool Present { get; set; }
    public bool HasGrade { get; set; }
    public string? GradeLetter { get; set; }
    public double? GradeScore { get; set; }
    public List<ReviewMoment> Moments { get; set; } = [];
    public ReviewInsight? TopInsight { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }

    /// <summary>
    /// Unknown or null severities rank 0, below "low"; matching is case-sensitive.
    /// </summary>
    public static int SeverityRank(string? severity) => severity switch
    {
        "high" => 3,
        "medium" => 2,
        "low" => 1,
        _ => 0,
    };

    /// <summary>
    /// Projects the persisted review document to the compact Sv1 summary that
    /// rides with match data. A null input IS the canonical absent summary
    /// (expected, not corruption).
    /// </summary>
    public static MatchReviewSummary From(MatchReviewDocument? review)
    {
        // Absent review: Present is false and the counts and grade fields stay at their defaults.
        if (review is null)
        {
            return new MatchReviewSummary { Sv = CurrentVersion, Present = false };
        }

        var summary = new MatchReviewSummary
        {
            Sv = CurrentVersion,
            Present = true,
            HasGrade = review.Grade is not null,
            GradeLetter = review.Grade?.Letter,
            GradeScore = review.Grade?.Score,
            // Severity-ordered precedence: high > medium > low. The stored list
            // order does not guarantee the highest severity insight appears first.
            TopInsight = review.Insights?.OrderByDescending(i => SeverityRank(i.Severity)).FirstOrDefault(),
        };

        // An empty list is a real Sv1 shape.
        summary.Moments = review.Moments?.ToList() ?? [];
        // Only exact "kill" and "death" kinds are counted; other event kinds are ignored.
        summary.Kills = review.Events?.Count(e => e.Kind == "kill") ?? 0;
        summary.Deaths = review.Events?.Count(e => e.Kind == "death") ?? 0;

        return summary;
    }

    /// <summary>
    /// Blank input and unparseable JSON both collapse to the absent summary, so a corrupt review
    /// looks like none.
    /// </summary>
    public static MatchReviewSummary FromStored(string reviewJson) =>
        From(MatchReviewDocument.TryParse(reviewJson, out var review) ? review : null);

    /// <summary>
    /// Null review JSON gives no summary at all, while an empty string gives a serialized absent
    /// summary.
    /// </summary>
    public static string? ForStoredReview(string? reviewJson) =>
        reviewJson is null ? null : FromStored(reviewJson).Serialize();

    public string Serialize() => JsonSerializer.Serialize(this, SerializerOptions);

    public static bool TryParse(
        string? json,
        out MatchReviewSummary? summary)
    {
        summary = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<MatchReviewSummary>(json, SerializerOptions);
            // Any other schema version is rejected rather than read partially.
            if (parsed is null || parsed.Sv != CurrentVersion)
            {
                return false;
            }

            // An explicit null for moments is normalized to an empty list, so callers never see
            // null.
            parsed.Moments ??= [];
            summary = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
