using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Shared.Security;

/// <summary>
/// Verifies a compact JWS against the keys this build trusts. On success the caller owns the
/// returned payload and disposes it.
/// </summary>
public interface IJwsVerifier
{
    (bool valid, JsonDocument? payload, string? error) Verify(string jws, TimeSpan leeway);
}
