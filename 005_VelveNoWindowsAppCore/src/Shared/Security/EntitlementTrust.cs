using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Shared.Security;

/// <summary>
/// Which backend this build trusts for entitlement tokens, and the signing key(s) it recognises
/// in that backend's key set. An entitlement token is only accepted when it was signed by one of
/// these keys and carries this backend's issuer and audience.
/// </summary>
public sealed record EntitlementTrust(
    string Backend,
    IReadOnlyList<string> KeyIds,
    string Issuer,
    string Audience)
{
    /// <summary>The development backend and localhost.</summary>
    public static EntitlementTrust Dev { get; } = new(
        Backend: "dev",
        KeyIds: ["velveno-entitlements-dev-002"],
        Issuer: "https://dev.api.licensing.example",
        Audience: AgentAudience);

    /// <summary>
    /// Release builds trust only this key set, issuer and audience; the issuer here is a bare name,
    /// not a URL, and must match the token's iss claim exactly.
    /// </summary>
    public static EntitlementTrust Production { get; } = new(
        Backend: "prod",
        KeyIds: ["velveno-entitlements-prod-001"],
        Issuer: "VelveNo",
        Audience: AgentAudience);

    /// <summary>
    /// The audience every token we mint (dev and prod) carries. A mismatch fails verification.
    /// </summary>
    public const string AgentAudience = "VelveNo.Agent";

    /// <summary>The key a release build must trust.</summary>
    public static EntitlementTrust ForBuild() => ForApiBaseUrl("https://api.licensing.example");

    /// <summary>
    /// The trust belonging to an API base URL. The host decides, not the URL as a whole; only
    /// https URLs are accepted.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// The URL is not https or maps to no known backend. The caller must not fall back to
    /// <see cref="Production"/>: an unknown host is exactly what a tampered base URL looks like.
    /// </exception>
    public static EntitlementTrust ForApiBaseUrl(string apiBaseUrl)
    {
        // A relative URL or any non-https scheme fails here, before the host is looked at, so an
        // http URL naming a known host still gets no trust.
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new System.InvalidOperationException(
                $"Entitlements trust: '{apiBaseUrl}' is not an https API base URL. Refusing to trust any signing key.");
        }

        // Lowercased so a host written as "API.Licensing.Example" still matches; the port and path
        // never take part in the choice.
        return uri.Host.ToLowerInvariant() switch
        {
            // Exact hosts only. An unrecognised host fails closed.
            "api.licensing.example" => Production,
            // localhost shares the dev key.
            "dev.api.licensing.example" or "localhost" => Dev,
            _ => throw new System.InvalidOperationException(
                $"Entitlements trust: no backend is defined for the API host '{uri.Host}'. " +
                $"Refusing to trust any signing key. Add the host to EntitlementTrust.ForApiBaseUrl " +
                $"with that API's kid, issuer and audience."),
        };
    }
}
