/*
 * Registers the rank-observation options and policy with dependency injection, binding options
 * from the RankObservation configuration section when configuration is given and otherwise keeping
 * the option defaults.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace VelveNo.WindowsApp.Core.Features.RankObservation.Application;







public static class RankObservationConfiguration
{
public static IServiceCollection AddRankObservation(
this IServiceCollection services,
IConfiguration? configuration)
{
if (configuration is not null)
{
services.Configure<RankObservationOptions>(
configuration.GetSection(RankObservationOptions.SectionName));
}
else
{
services.Configure<RankObservationOptions>(_ => { });
}

services.TryAddSingleton<RankObservationPolicy>();
// Exposes the same singleton instance as an event subscriber, so handlers and tracker state are
// not duplicated.
services.TryAddEnumerable(ServiceDescriptor.Singleton<
Shared.Application.IEventSubscriber, RankObservationPolicy>(
sp => sp.GetRequiredService<RankObservationPolicy>()));

return services;
}
}
