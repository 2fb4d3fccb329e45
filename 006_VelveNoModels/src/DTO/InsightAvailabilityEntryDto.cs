using System.Text.Json.Serialization;

namespace VelveNo.Models.DTO;

/// <summary>
/// One precondition read, for any group. The string values are the public
/// reason-code contract — they are intentionally identical to the CLI's
/// InsightAvailabilityReasonCode wire values, so server-reported and client-computed entries
/// may be merged and displayed without translation.
///
/// Fields are flat and conditionally serialised deliberately: at ~50 records a page this dto
/// repeats on every record, and an object-per-record readiness shape measured 13.8 KB on a page
/// whose snapshot payload is 5.77 KB. Basis/Reason/Provisional ride only on the entries that
/// need them; content-free visuals travel as a tiny index list, never as a rendering contract.
/// </summary>
public sealed class InsightAvailabilityEntryDto
{
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Null optional fields are left out of the JSON completely, which keeps each entry on a page
    /// small.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Basis { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Provisional { get; set; }

    // Slot boundaries and ordinal band labels for ComparisonToBaseline visuals. Band ordinals
    // themselves travel per-visual (visuals[i].band) — a payload-wide "active band" cannot
    // describe an account-level key holding bands for two games.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? Bands { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? BandLabels { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Alignment { get; set; }
}
