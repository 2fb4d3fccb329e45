using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Shared.Application;

/// <summary>
/// Interface for services that need to subscribe to events.
/// Separates subscription logic from the service itself.
/// </summary>
public interface IEventSubscriber : IDisposable
{
    /// <summary>
    /// Subscribe to events from the event bus.
    /// </summary>
    void Subscribe();
}
