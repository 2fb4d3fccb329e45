/*
 * Builds the event raised when a tracked game process starts, carrying its key, id, name and an
 * optional executable path. The public constructor and From fix the schema version at 1. The
 * internal constructor rebuilds a serialized event with its stored metadata.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Events;

public sealed record GameProcessStarted : DomainEvent
{
    public required string GameKey { get; init; }

    public int ProcessId { get; init; }

    public required string ProcessName { get; init; }

    public string? ExePath { get; init; }

    [SetsRequiredMembers]
    public GameProcessStarted(string gameKey, int processId, string processName, string? exePath = null)
    {
        // Key and name are stored as given, without trimming, and only null values are rejected.
        GameKey = gameKey ?? throw new ArgumentNullException(nameof(gameKey));
        ProcessId = processId;
        ProcessName = processName ?? throw new ArgumentNullException(nameof(processName));
        ExePath = exePath;
        SchemaVersion = 1;
    }

    [JsonConstructor]
    [SetsRequiredMembers]
    internal GameProcessStarted(string gameKey, int processId, string processName,
                                string? exePath, DateTimeOffset occurredAt,
                                Guid eventId, Guid? correlationId, Guid? causationId, int schemaVersion)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        // This constructor has no null checks, so deserialized values are taken as they are.
        GameKey = gameKey; ProcessId = processId; ProcessName = processName; ExePath = exePath;
    }

    public static GameProcessStarted From(TrackedGameProcess p)
        => new(p.GameKey, p.ProcessId, p.ProcessName, p.ExePath);
}
