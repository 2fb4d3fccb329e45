/*
 * Defines recording domain events: an abstract base that adds session and match ids and optional
 * string metadata to DomainEvent, and a sealed started event that adds recording id, options and
 * init-only file and game details.
 */
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

/// <summary>
/// Meta stays on this record; the envelope values go to DomainEvent in a different order, with
/// Version last.
/// </summary>
public abstract record RecordingEvent(
    GameSessionId SessionId, MatchId MatchId,
    DateTimeOffset Timestamp, Guid EventId,
    int Version = 1, Guid? CorrelationId = null, Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null
) : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version);

public sealed record RecordingStartedEvent(
    GameSessionId SessionId, MatchId MatchId, RecordingId RecordingId,
    EffectiveRecordingOptions Options,
    DateTimeOffset Timestamp, Guid EventId,
    int Version = 1, Guid? CorrelationId = null, Guid? CausationId = null, IReadOnlyDictionary<string, string>? Meta = null
) : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta)
{
    /// <summary>
    /// Unset paths read as empty strings rather than null.
    /// </summary>
    public string TempPath { get; init; } = string.Empty;
    public string FinalPath { get; init; } = string.Empty;
    public RecordingSidecarPaths Sidecars { get; init; }
    public int Fps { get; init; }
    public string? RecordingSettingsJson { get; init; }
    public string? GameName { get; init; }
    public string? MapName { get; init; }
    public string? GameMode { get; init; }
    /// <summary>
    /// Separate from Timestamp and null unless the sender sets it.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }
}
