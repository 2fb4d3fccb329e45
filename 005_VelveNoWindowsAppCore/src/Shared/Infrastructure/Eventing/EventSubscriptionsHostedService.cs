using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure.Eventing;

/// <summary>
/// Starts every registered <see cref="IEventSubscriber"/> by calling its <c>Subscribe</c> once the
/// event bus is up, ahead of the stages that publish.
/// </summary>
public sealed class EventSubscriptionsHostedService : IStartupParticipant
{
    private readonly IEnumerable<IEventSubscriber> _subscribers;
    private readonly ILogger<EventSubscriptionsHostedService> _logger;

    public EventSubscriptionsHostedService(
        IEnumerable<IEventSubscriber> subscribers,
        ILogger<EventSubscriptionsHostedService> logger)
    {
        _subscribers = subscribers;
        _logger = logger;
    }

    public string Name => "Event Subscriptions";
    public StartupStages Stage => StartupStages.Messaging;
    public int Priority => 0;

    public Task StartAsync(CancellationToken ct)
    {
        var count = 0;
        foreach (var subscriber in _subscribers)
        {
            subscriber.Subscribe();
            count++;
        }

        _logger.LogInformation("Subscribed {Count} event subscribers", count);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
