/*
 * Decides whether cached entitlements are still usable at a given time, given the GracePeriod
 * window.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public interface IGracePeriodPolicy
{
    Boolean IsUsable(CachedEntitlements cached, DateTimeOffset now);
    TimeSpan GracePeriod { get; }
}
