namespace VelveNo.WindowsApp.Core.Shared.Domain;

/// <summary>
/// Base record of every event published on the in-process event bus. Events built with the
/// parameterless form get a fresh id and the current time; events that carry their own identity
/// pass it through the second form.
/// </summary>
public abstract record DomainEvent
{
    protected DomainEvent()
        : this(DateTimeOffset.UtcNow, Guid.NewGuid(), null, null, 1)
    {
    }

    protected DomainEvent(DateTimeOffset Timestamp, Guid EventId, Guid? CorrelationId, Guid? CausationId, int Version)
    {
        OccurredAt = Timestamp;
        this.EventId = EventId;
        this.CorrelationId = CorrelationId;
        this.CausationId = CausationId;
        this.Version = Version;
    }

    /// <summary>When the event happened.</summary>
    public DateTimeOffset OccurredAt { get; init; }

    public Guid EventId { get; init; }
    public Guid? CorrelationId { get; init; }
    public Guid? CausationId { get; init; }
    public int Version { get; init; }

    /// <summary>The version of the event's shape; the same value as <see cref="Version"/>.</summary>
    public int SchemaVersion
    {
        get => Version;
        init => Version = value;
    }
}
