using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Startup diagnostics: a hosted service whose whole job is to stamp a
/// named <see cref="StartupTimeline"/> phase at the moment it STARTS. The host
/// starts HOSTED SERVICES in registration order and awaits each before the next,
/// so registering these first and last brackets all
/// heavyweight service construction deterministically — no reliance on
/// service-instantiation order. Registered singleton so the instance is held
/// (registering a specific singleton also makes it the one `IEnumerable<
/// IHostedService>` resolves). A second marker with the same phase on the same
/// timeline is a no-op (first mark per name wins).
/// </summary>
public sealed class StartupTimelineMarker : IHostedService
{
    private readonly StartupTimeline _timeline;

    /// <summary>
    /// Phase is not validated. A null or repeated name is passed through, and only the first mark
    /// with that name is kept.
    /// </summary>
    public StartupTimelineMarker(string phase, StartupTimeline timeline)
    {
        _timeline = timeline;
        Phase = phase;
    }

    /// <summary>The <see cref="StartupTimeline"/> phase stamped on start.</summary>
    public string Phase { get; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Marking is synchronous and finishes before the host moves on to the next hosted service,
        // so the instant sits right between the neighbouring services' starts.
        _timeline.MarkPhase(Phase);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is recorded on stop. A restarted host keeps the original marks because the first
    /// mark per name wins.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Registration helpers for the startup-timeline markers.</summary>
public static class StartupTimelineMarkerExtensions
{
    /// <summary>Stamps <paramref name="phase"/> (on <see cref="StartupTimeline.Current"/> unless <paramref name="timeline"/> given) when its marker hosted service starts.</summary>
    public static IServiceCollection AddStartupTimelineMarker(
        this IServiceCollection services,
        string phase,
        StartupTimeline? timeline = null)
        => services.AddSingleton<IHostedService>(_ => new StartupTimelineMarker(phase, timeline ?? StartupTimeline.Current));
}
