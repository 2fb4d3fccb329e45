using System;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

/// <summary>
/// Tunables for process monitoring. Defaults: scan interval 2.5 s,
/// respawn grace 1 s, exe path resolution off, max jitter 500 ms.
/// </summary>
public sealed record ProcessMonitorOptions
{
    public TimeSpan ScanInterval { get; init; } = TimeSpan.FromSeconds(2.5);
    public TimeSpan RespawnGrace { get; init; } = TimeSpan.FromSeconds(1);
    public bool ResolveExePath { get; init; }
    public int MaxJitterMs { get; init; } = 500;

    /// <summary>
    /// Shared instance with every property at its default; records are immutable, so callers can
    /// derive variants with a with-expression.
    /// </summary>
    public static ProcessMonitorOptions Default { get; } = new();
}
