using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;

/// <summary>
/// Resolves where the active entitlements bundle came from (Fresh / Cached /
/// Baseline) so the status endpoint and <c>OnEntitlementsChanged</c> frames
/// surface the F1 distinction. Decouples the IpcServer (which serves both
/// surfaces) from <c>EntitlementsFetchCoordinator</c> (the long-lived singleton
/// that owns the cache reads).
/// </summary>
public interface IEntitlementsSourceAccessor
{
    /// <summary>Current source of the active bundle. <see cref="EntitlementsSource.Baseline"/> when not yet authenticated.</summary>
    EntitlementsSource CurrentSource { get; }

    /// <summary>
    /// Fires when the source transitions (login with valid cache → Cached;
    /// backend fetch success → Fresh; logout → Baseline). Idempotent — the
    /// publisher's dedup is based on (source, bundle.StateVersion). Firing on
    /// a no-op transition is fine; the publisher does the dedup.
    /// </summary>
    event Action<EntitlementsSource> SourceChanged;

    /// <summary>F1 Phase 3: most recent envelope rejection reason from the cleaner.</summary>
    string LastEnvelopeRejection { get; }
}
