namespace VelveNo.Models.DTO.Admin;

/// <summary>
/// One page of the raw log of client telemetry, with the query that produced it,
/// the known event names and the per-event counts.
/// </summary>
public sealed record AdminGrowthEvents(
    DateTimeOffset GeneratedAtUtc,
    AdminGrowthEventQuery Inputs,
    IReadOnlyList<string> EventNames,
    IReadOnlyList<AdminGrowthEventCount> Counts,
    IReadOnlyList<AdminGrowthEventRow> Rows,
    /// <summary>Cursor for the next (older) page, or null when there is none.</summary>
    long? NextBeforeId
);
