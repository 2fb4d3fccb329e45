using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Source of the agent's active entitlements bundle. Mirrors
/// <c>entitlements.proto::EntitlementsSource</c>. Surfaced in
/// <see cref="AgentStatus.EntitlementsSource"/> and
/// <see cref="OnEntitlementsChanged"/> so the WPF can render the F1
/// distinction "this is verified, server-issued" vs. "this is a local
/// disk fallback after the server was unreachable".
/// </summary>
public enum EntitlementsSource
{
    /// <summary>
    /// Unspecified is the proto zero default; an unset source must not be taken as Fresh.
    /// </summary>
    [OriginalName("ENTITLEMENTS_SOURCE_UNSPECIFIED")]
    Unspecified = 0,
    /// <summary>Server-issued bundle, freshly loaded or just pushed.</summary>
    [OriginalName("ENTITLEMENTS_SOURCE_FRESH")]
    Fresh = 1,
    /// <summary>Active bundle loaded from the disk cache after a backend miss.</summary>
    [OriginalName("ENTITLEMENTS_SOURCE_CACHED")]
    Cached = 2,
    /// <summary>Operator-approved seed (no user / no valid bundle available).</summary>
    [OriginalName("ENTITLEMENTS_SOURCE_BASELINE")]
    Baseline = 3,
}
