namespace VelveNo.WindowsApp.Core.Shared.Kernel;

/// <summary>
/// Base class for entities: identity by <see cref="Id"/>, stamped with its creation and last
/// modification times.
/// </summary>
public abstract class Entity
{
    protected Entity(DateTimeOffset createdAtUtc)
    {
        Id = Guid.NewGuid();
        CreatedAtUtc = createdAtUtc;
        ModifiedAtUtc = createdAtUtc;
    }

    public Guid Id { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset ModifiedAtUtc { get; private set; }

    protected void MarkAsModified(DateTimeOffset atUtc) => ModifiedAtUtc = atUtc;

    public override bool Equals(object? obj) =>
        obj is Entity other && other.GetType() == GetType() && other.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>Marks an entity that is the root of its aggregate.</summary>
public interface IAggregateRoot
{
}
