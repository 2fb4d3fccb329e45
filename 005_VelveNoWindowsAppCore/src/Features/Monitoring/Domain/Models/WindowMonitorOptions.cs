/*
 * Sets the size limits and the minimized grace period for window monitoring; Default sets the
 * grace to two seconds, because new() leaves it zero.
 */
namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

public sealed record WindowMonitorOptions(
    int MinWidth = 800,
    int MinHeight = 600,
    TimeSpan MinimizedGrace = default,
    bool PreferLargest = true)
{
    public static WindowMonitorOptions Default { get; } = new()
    {
        MinimizedGrace = TimeSpan.FromSeconds(2)
    };
}
