using VelveNo.Core.Features.Telemetry;

namespace VelveNo.Core.Interfaces;

/// <summary>
/// Persistence for accepted client telemetry.
///
/// <para>Insert-only and create-only: events are written once and never read back by a
/// user. Reads happen off the warehouse, and only to compute aggregates — never
/// per-event values.</para>
/// </summary>
public interface ITelemetryEventRepository
{
    /// <summary>
    /// Inserts the events as one unit of work. The caller does not own a transaction,
    /// so this must either write them all or none.
    /// </summary>
    Task AddRangeAsync(IReadOnlyList<TelemetryEvent> events, CancellationToken cancellationToken = default);
}
