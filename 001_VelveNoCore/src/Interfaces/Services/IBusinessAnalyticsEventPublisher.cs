/*
 * Publishes one business analytics event through a synchronous call that returns nothing.
 */
namespace VelveNo.Core.Interfaces.Services;

public interface IBusinessAnalyticsEventPublisher
{
    void Publish(BusinessAnalyticsEvent evt);
}
