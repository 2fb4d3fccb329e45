/*
 * Publish/subscribe for DomainEvent types. Subscribers register async handlers per event type and
 * can detach either by disposing the returned handle or by calling Unsubscribe.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Shared.Application;

public interface IEventBus
{
    Task PublishAsync<TEvent>(TEvent domainEvent, CancellationToken cancellationToken = default)
        where TEvent : DomainEvent;

    IDisposable Subscribe<TEvent>(Func<TEvent, CancellationToken, Task> handler)
        where TEvent : DomainEvent;

    void Unsubscribe<TEvent>(Func<TEvent, CancellationToken, Task> handler)
        where TEvent : DomainEvent;
}
