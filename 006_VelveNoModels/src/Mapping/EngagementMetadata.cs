using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

/// <summary>
/// The per-match "how heavily one-sided was this?" signal: done damage vs continuously-available HP.
/// </summary>
public sealed class EngagementMetadata
{
    /// <summary>
    /// The engagement grade; <c>null</c> when it is unknown.
    /// </summary>
    public string? Grade { get; set; }

    /// <summary>Total damage dealt this match.</summary>
    public int? DamageDealt { get; set; }

    /// <summary>Total damage taken this match.</summary>
    public int? DamageReceived { get; set; }

    /// <summary>
    /// Written only when the list has at least one element; an empty list is stored as absent.
    /// </summary>
    public List<string>? MeasurementFlags { get; set; }

    /// <summary>
    /// Round-trip safety for any future additive writer-side key: keys this type does not know are
    /// kept here when read and written back out on serialisation.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Names are written in camelCase and null values are left out, so a value that was never
    /// computed is absent from the document rather than null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        // The upstream client emits camelCase ("grade" / "damageDealt" / "damageReceived"), which the
        // default camel casing already maps; case-insensitive parsing keeps a hand-inspection variant
        // or a future writer's PascalCase working too.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serialises only the keys the client actually computed, mirroring the client's own emit-or-omit rule:
    /// a reader that sees a key with a non-null value can trust it as present; a key that is missing means
    /// "this client did not compute it" (a legacy match, or a match whose grade/damage data was unavailable).
    /// </summary>
    public static string? Serialize(string? grade, int? damageDealt, int? damageReceived, List<string>? measurementFlags = null)
    {
        // With nothing computed there is no document, and the column stays null instead of holding
        // "{}".
        if (grade is null && damageDealt is null && damageReceived is null && (measurementFlags is null || measurementFlags.Count <= 0))
        {
            return null;
        }
        return JsonSerializer.Serialize(new EngagementMetadata
        {
            Grade = grade,
            DamageDealt = damageDealt,
            DamageReceived = damageReceived,
            MeasurementFlags = measurementFlags is { Count: > 0 } ? measurementFlags : null,
        }, Options);
    }

    /// <summary>
    /// Reads the stored document back. An empty column is not an error and yields <c>null</c>;
    /// malformed JSON returns false rather than throwing.
    /// </summary>
    public static bool TryParse(string? json, out EngagementMetadata? metadata)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            metadata = null;
            return true;
        }
        try
        {
            metadata = JsonSerializer.Deserialize<EngagementMetadata>(json, Options);
            // A literal JSON null parses without error but counts as a failure, unlike an empty
            // column.
            return metadata is not null;
        }
        catch (JsonException)
        {
            metadata = null;
            return false;
        }
    }
}
