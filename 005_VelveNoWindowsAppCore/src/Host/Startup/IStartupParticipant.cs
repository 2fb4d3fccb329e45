/*
 * A named component with start and stop hooks, tagged with a startup Stage and a Priority.
 */
namespace VelveNo.WindowsApp.Core.Host.Startup;

public interface IStartupParticipant
{
    string Name { get; }
    StartupStages Stage { get; }
    int Priority { get; }
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
