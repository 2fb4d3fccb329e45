/*
 * Records, as an immutable event, that a process lost its window binding, with the last handle and
 * a WindowLossReason. New events come from the public constructor or From, which copies a
 * WindowLost and stamps SchemaVersion 1; the JSON constructor restores a stored event and passes
 * its timing, identity and schema fields to the DomainEvent base. ToString and PrintMembers render
 * the base members followed by the three properties.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Events;

/// <summary>
/// Event contract emitted when a previously valid <see cref="Models.WindowBinding"/> is invalidated.
/// </summary>
public sealed record class WindowInvalidated : DomainEvent
{
    [SetsRequiredMembers]
    public WindowInvalidated(int processId, nint lastHwnd, Models.WindowLossReason reason)
    {
        ProcessId = processId;
        LastHwnd = lastHwnd;
        Reason = reason;
        // Only freshly raised events are stamped version 1; the JSON constructor keeps the stored
        // schemaVersion.
        SchemaVersion = 1;
    }

    [JsonConstructor]
    [SetsRequiredMembers]
    internal WindowInvalidated(
        int processId,
        nint lastHwnd,
        Models.WindowLossReason reason,
        DateTimeOffset occurredAt,
        Guid eventId,
        Guid? correlationId,
        Guid? causationId,
        int schemaVersion)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        ProcessId = processId;
        LastHwnd = lastHwnd;
        Reason = reason;
    }

    public required int ProcessId { get; init; }

    public required nint LastHwnd { get; init; }

    public required Models.WindowLossReason Reason { get; init; }

    public static WindowInvalidated From(Models.WindowLost lost) => new(lost.ProcessId, lost.LastHwnd, lost.Reason);

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(WindowInvalidated));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// A ", " separator is written only if the base printed members, and the constant true return
    /// makes ToString add the space before "}".
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("ProcessId = ");
        builder.Append(ProcessId);
        builder.Append(", LastHwnd = ");
        builder.Append(LastHwnd);
        builder.Append(", Reason = ");
        builder.Append(Reason);
        return true;
    }
}
