namespace VelveNo.Models.DTO.Admin;

/// <summary>One signal in the admin log page. `PropertiesSummary` is a short text
/// digest of the event's properties.
/// </summary>
public sealed record AdminGrowthEventRow(
    long Id,
    Guid? EventId,
    int SchemaVersion,
    string EventName,
    DateTime ClientTimestampUtc,
    DateTime ReceivedAtUtc,
    Guid? UserGuid,
    bool HasAccountIdentity,
    Guid? InstallId,
    Guid? SessionId,
    string AppVersion,
    string PropertiesSummary
);
