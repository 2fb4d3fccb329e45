/*
 * Builds the event raised when a tracked game process exits, carrying its key, id, name and how
 * long it was tracked. Create and From work out that duration from a detection time against the
 * current UTC clock. The internal constructor rebuilds a serialized event and keeps its stored
 * metadata and duration as they are.
 */
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Events;

public sealed record GameProcessExited : DomainEvent
{
    public required string GameKey { get; init; }

    public required int ProcessId { get; init; }

    public required string ProcessName { get; init; }

    /// <summary>
    /// How long the process was tracked before exiting (UX + bonus calc).
    /// </summary>
    public TimeSpan TrackedDuration { get; init; }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public GameProcessExited(
        string gameKey,
        int processId,
        string processName,
        TimeSpan trackedDuration)
    {
        GameKey = gameKey?.Trim() ?? throw new ArgumentNullException(nameof(gameKey));
        ProcessId = processId;
        ProcessName = processName?.Trim() ?? throw new ArgumentNullException(nameof(processName));
        // A negative duration is clamped to zero; for example, minus three seconds is stored as
        // zero.
        TrackedDuration = trackedDuration < TimeSpan.Zero ? TimeSpan.Zero : trackedDuration;
        SchemaVersion = 1;
    }

    [System.Text.Json.Serialization.JsonConstructor]
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    internal GameProcessExited(
        string gameKey,
        int processId,
        string processName,
        TimeSpan trackedDuration,
        DateTimeOffset occurredAt,
        Guid eventId,
        Guid? correlationId,
        Guid? causationId,
        int schemaVersion)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        GameKey = gameKey?.Trim() ?? throw new ArgumentNullException(nameof(gameKey));
        ProcessId = processId;
        ProcessName = processName?.Trim() ?? throw new ArgumentNullException(nameof(processName));
        // Unlike the public constructor, this one does not clamp the duration, so a deserialized
        // value is kept as written, and SchemaVersion comes from the base call instead of being
        // fixed to 1.
        TrackedDuration = trackedDuration;
    }

    public static GameProcessExited Create(
        string gameKey,
        int processId,
        string processName,
        DateTimeOffset detectedAt)
        => new(gameKey, processId, processName, SafeDurationSince(detectedAt));

    /// <summary>From an existing tracked row (fills duration).</summary>
    public static GameProcessExited From(TrackedGameProcess p)
        => new(p.GameKey, p.ProcessId, p.ProcessName, SafeDurationSince(p.DetectedAt));

    private static TimeSpan SafeDurationSince(DateTimeOffset start)
    {
        // DateTimeOffset subtraction compares instants, so a start recorded with any offset still
        // gives the true span. If the start is two seconds in the future, elapsed is minus two
        // seconds and the method returns zero.
        var elapsed = DateTimeOffset.UtcNow - start;

        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }
}
