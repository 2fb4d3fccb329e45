using System;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Raised when a detected match returns to idle without a regular finish.
/// </summary>
public sealed record MatchAbortDetected : DomainEvent
{
    /// <summary>The game session in which the match was detected.</summary>
    public required string SessionId { get; init; }
    
    /// <summary>The detected game identifier.</summary>
    public required string GameId { get; init; }
    
    /// <summary>The previous lifecycle state.</summary>
    public required string FromState { get; init; }
    
    /// <summary>The reason the match aborted.</summary>
    public required string TriggeringEvent { get; init; }

    /// <summary>
    /// Minimum match duration the policy expects, if any.
    /// </summary>
    public TimeSpan? MinMatchDuration { get; init; }

    /// <summary>
    /// True if the match is to be discarded rather than aborted.
    /// </summary>
    public bool Discard { get; init; }

    /// <summary>The time the abort was detected.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>Policy version in effect for this session.</summary>
    public string? PolicyVersion { get; init; }
}
