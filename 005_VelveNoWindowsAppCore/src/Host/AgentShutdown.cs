/*
 * Sets the generic host's shutdown timeout to 25 seconds and registers the recording shutdown
 * hosted service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelveNo.WindowsApp.Core.Features.Recording.Application;

namespace VelveNo.WindowsApp.Core.Host;

public static class AgentShutdown
{
	public static readonly TimeSpan HostShutdownTimeout = TimeSpan.FromSeconds(25);

	/// <summary>
	/// Returns the same collection so registrations can be chained.
	/// </summary>
	public static IServiceCollection AddAgentShutdown(this IServiceCollection services)
	{
		services.Configure<HostOptions>(delegate(HostOptions options)
		{
			options.ShutdownTimeout = HostShutdownTimeout;
		});
		services.AddHostedService<RecordingShutdownService>();
		return services;
	}
}
