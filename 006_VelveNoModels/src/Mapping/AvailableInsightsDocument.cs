using VelveNo.Models.DTO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

/// <summary>
/// The stored <c>available_insights</c> document, <c>{"v":1,"insights":{"&lt;id&gt;":{...}}}</c>:
/// what is available is not the same as what is open, and which analysis was withheld on purpose
/// is carried too so it can tell the player so rather than advertise what is not offered.
/// </summary>
public static class AvailableInsightsDocument
{
    /// <summary>The wire spelling: camelCase, fields the reconciler left out are left out rather than nulled.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The versioned wrapper around the insights map; V is written as 1 on every save.
    /// </summary>
    private sealed class Envelope
    {
        public int V { get; set; } = 1;
        public Dictionary<string, InsightAvailabilityEntryDto> Insights { get; set; } = [];
    }

    /// <summary>
    /// Copies the caller's map so a later change to it cannot alter the envelope while it is
    /// serialised.
    /// </summary>
    public static string Serialize(IReadOnlyDictionary<string, InsightAvailabilityEntryDto> insights) =>
        JsonSerializer.Serialize(new Envelope
        {
            V = 1,
            Insights = new Dictionary<string, InsightAvailabilityEntryDto>(insights),
        }, Options);

    /// <summary>
    /// Reads the document back. The <c>V</c> tag is parsed but not branched on while there is only
    /// one version. Returns false on malformed JSON rather than throwing, so an unreadable column
    /// is not mistaken for a fetched one that found nothing.
    /// </summary>
    public static bool TryParse(string? json, out Dictionary<string, InsightAvailabilityEntryDto>? insights)
    {
        // Null or blank means no analysis has been stored yet: success with a null map, unlike a
        // parsed document with an empty map.
        if (string.IsNullOrWhiteSpace(json))
        {
            insights = null;
            return true;
        }
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json, Options);
            // A literal JSON null or a missing insights property yields an empty map, so a
            // readable column never comes back null.
            insights = envelope?.Insights ?? [];
            return true;
        }
        catch (JsonException)
        {
            insights = null;
            return false;
        }
    }

    /// <summary>
    /// Whether the stored column holds a readable insights document. False on an empty or blank
    /// column (fresh recording, no analysis yet) and on one that does not parse.
    /// </summary>
    public static bool HasAnalysis(string? storedJson) =>
        !string.IsNullOrEmpty(storedJson)
        && TryParse(storedJson, out var insights)
        && insights is not null;
}
