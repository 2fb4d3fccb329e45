/*
 * A domain event record raised when a semantic event is detected in a session, carrying its
 * identity, category, priority, score, trigger index, data and timestamp.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Events;

public sealed record SemanticEventDetected : Shared.Domain.DomainEvent
{
    public required string SessionId { get; init; }
    public required string SemanticEventId { get; init; }
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required int Priority { get; init; }
    public required float Score { get; init; }
    public required int TriggerIndex { get; init; }
    public required IReadOnlyDictionary<string, object> Data { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// This is the only property not marked required, so it may stay null.
    /// </summary>
    public string PolicyVersion { get; init; }
}
