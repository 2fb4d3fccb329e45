using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;

/// <summary>
/// Health warning raised for an active recording: the kind of problem that tripped, a
/// readable message, and the current count measured against its maximum.
/// </summary>
public sealed record RecordingHealthWarning(
    string Type,
    string Message,
    int CurrentCount,
    int MaxCount) : DomainEvent;
