/*
 * Verifies compact RS256 JWS entitlement tokens against RSA public keys read from an
 * EntitlementKeys.json key set. Only the key ids named by the EntitlementTrust are loaded.
 * Construction reads the JSON (embedded resource first, then a file under the app directory) and
 * imports the matching keys; it fails if any trusted kid has no key. Verify checks the token's
 * shape, alg and kid, then the signature over the first two segments, then the iss, aud and exp
 * claims. On success the caller receives the payload JsonDocument and owns its disposal. Dispose
 * releases the RSA keys this instance holds.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Shared.Security;

/// <summary>
/// JWS (JSON Web Signature) verifier for entitlement tokens
/// </summary>
public sealed class JwsVerifier : IJwsVerifier, IDisposable
{
    /// <summary>
    /// GetManifestResourceStream returns null when no resource has exactly this name, which sends
    /// ReadEmbeddedKeysJson to its file fallback.
    /// </summary>
    private const string KeysResourceName = "VelveNo.WindowsApp.Core.Shared.Security.EntitlementKeys.json";
    /// <summary>
    /// Keyed by kid with ordinal comparison. It holds only kids listed in _trust, and this instance
    /// disposes every RSA in it.
    /// </summary>
    private Dictionary<string, RSA> _keys;
    private readonly EntitlementTrust _trust;
    private readonly ILogger<JwsVerifier> _logger;

    /// <summary>
    /// Production wiring uses the release build's trust and the key file shipped with the app.
    /// Tests use the internal overload instead.
    /// </summary>
    public JwsVerifier(ILogger<JwsVerifier> logger)
        : this(logger, EntitlementTrust.ForBuild(), ReadEmbeddedKeysJson())
    {
    }

    /// <param name="keysJson">Raw contents of EntitlementKeys.json; injectable for tests.</param>
    internal JwsVerifier(ILogger<JwsVerifier> logger, EntitlementTrust trust, string keysJson)
    {
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        _trust = trust ?? throw new System.ArgumentNullException(nameof(trust));

        try
        {
            _keys = LoadTrustedKeys(keysJson, trust);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Failed to load the pinned entitlements key(s) for the {Backend} backend", trust.Backend);
            // Rethrowing means no verifier exists without its pinned keys. The log only adds which
            // backend was being loaded.
            throw;
        }
    }

    /// <summary>
    /// Reads the embedded key file; falls back to a copy in the application directory.
    /// </summary>
    internal static string ReadEmbeddedKeysJson()
    {
        using var resource = typeof(JwsVerifier).Assembly.GetManifestResourceStream(KeysResourceName);
        if (resource != null)
        {
            using var reader = new System.IO.StreamReader(resource);
            return reader.ReadToEnd();
        }

        var baseDir = System.AppContext.BaseDirectory;
        // Resolves to <BaseDirectory>\Shared\Security\EntitlementKeys.json.
        var fileName = System.IO.Path.Combine(baseDir, "Shared", "Security", "EntitlementKeys.json");
        if (System.IO.File.Exists(fileName))
        {
            return System.IO.File.ReadAllText(fileName);
        }

        throw new System.InvalidOperationException($"EntitlementKeys.json not found as embedded resource or at {fileName}");
    }

    private Dictionary<string, RSA> LoadTrustedKeys(string json, EntitlementTrust trust)
    {
        var keys = new Dictionary<string, RSA>(StringComparer.Ordinal);

        using var jsonDoc = JsonDocument.Parse(json);
        var root = jsonDoc.RootElement;
        // A key set with no "keys" array makes GetProperty throw, which the constructor logs and
        // rethrows.
        var keysArray = root.GetProperty("keys");

        foreach (var key in keysArray.EnumerateArray())
        {
            var kid = key.GetProperty("kid").GetString();

            // Only this build's backend key(s) are loaded; no other key may vouch for a token here.
            if (!trust.KeyIds.Contains(kid, StringComparer.Ordinal)) continue;

            // Only the modulus and exponent are imported, so this is a public key, which is all
            // signature checking needs.
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Base64UrlDecode(key.GetProperty("n").GetString()!),
                Exponent = Base64UrlDecode(key.GetProperty("e").GetString()!)
            });
            // If the file lists the same kid twice, the later entry replaces the earlier one.
            keys[kid!] = rsa;
        }

        // A build without its key refuses to start rather than verifying tokens without it.
        var missing = trust.KeyIds.Where(kid => !keys.ContainsKey(kid)).ToList();
        if (missing.Count > 0)
        {
            // The keys loaded so far are released here because the failed constructor leaves no
            // instance whose Dispose could free them.
            foreach (var key in keys.Values) key.Dispose();
            throw new System.InvalidOperationException(
                $"EntitlementKeys.json pins no public key for kid(s) {string.Join(", ", missing)}, " +
                $"which the {trust.Backend} backend signs with. Refusing to start without the " +
                $"key this build must trust.");
        }

        _logger.LogInformation(
            "Entitlements trust: {Backend} backend, kid(s) {Kids}, iss {Issuer}, aud {Audience}",
            trust.Backend, string.Join(", ", keys.Keys), trust.Issuer, trust.Audience);

        return keys;
    }

    public (bool valid, JsonDocument? payload, string? error) Verify(string jws, TimeSpan leeway)
    {
        try
        {
            // Compact JWS is header.payload.signature. Any other count of dots is rejected before
            // anything is decoded.
            var parts = jws.Split('.');
            if (parts.Length != 3)
            {
                return (false, null, "Invalid JWS format - expected 3 parts");
            }

            // Decode header to get kid
            var headerJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
            var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
            var signature = Base64UrlDecode(parts[2]);

            using var headerDoc = JsonDocument.Parse(headerJson);
            // A header without alg or kid makes GetProperty throw. The catch below then turns that
            // into a "Verification error" result.
            var alg = headerDoc.RootElement.GetProperty("alg").GetString();
            var kid = headerDoc.RootElement.GetProperty("kid").GetString();

            // Only support RS256
            if (alg != "RS256")
            {
                return (false, null, $"Unsupported algorithm: {alg}. Only RS256 is supported.");
            }

            if (string.IsNullOrEmpty(kid))
            {
                return (false, null, "Missing 'kid' in JWS header");
            }

            // Only the key this build trusts for its backend.
            if (!_trust.KeyIds.Contains(kid, StringComparer.Ordinal) || !_keys.TryGetValue(kid, out var rsa))
            {
                return (false, null, $"Unknown key id: {kid}. This build trusts only the {_trust.Backend} backend's entitlements key(s).");
            }

            // Verify signature
            var data = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
            // RS256 is RSASSA-PKCS1-v1_5 with SHA-256. The signing input is the two encoded
            // segments exactly as received, which is why the data is built from parts[0] and
            // parts[1] and not from re-serialized JSON.
            if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return (false, null, "Invalid signature");
            }

            // Parse and validate payload
            var payload = JsonDocument.Parse(payloadJson);
            var error = ValidateClaims(payload.RootElement, leeway);
            if (error != null)
            {
                payload.Dispose();
                return (false, null, error);
            }

            _logger.LogDebug("JWS verified successfully with kid: {Kid}", kid);
            return (true, payload, null);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Error verifying JWS");
            return (false, null, "Verification error: " + ex.Message);
        }
    }

    /// <summary>
    /// The signature only proves which backend minted the token; the iss/aud claims pin that
    /// minting to the API this build was built to reach. exp is checked with the caller's leeway.
    /// </summary>
    private string? ValidateClaims(JsonElement root, TimeSpan leeway)
    {
        // A missing or non-string iss is treated as null, so the ordinal comparison with the
        // trusted issuer fails.
        var issuer = root.TryGetProperty("iss", out var issProp) && issProp.ValueKind == JsonValueKind.String
            ? issProp.GetString()
            : null;

        if (!string.Equals(issuer, _trust.Issuer, StringComparison.Ordinal))
        {
            return $"Invalid iss: expected '{_trust.Issuer}', got '{issuer ?? "(none)"}'";
        }

        if (!HasAudience(root, _trust.Audience))
        {
            return $"Invalid aud: expected '{_trust.Audience}'";
        }

        var now = DateTimeOffset.UtcNow;

        // exp is optional, and a token without it passes this check. Example: with exp at 12:00:00
        // and a 5-minute leeway, a check at 12:04 passes. At 12:06 it fails with "Token expired
        // 6.0 minutes ago". A non-numeric exp throws and is reported by Verify.
        if (root.TryGetProperty("exp", out var expProp)
            && DateTimeOffset.FromUnixTimeSeconds(expProp.GetInt64()).Add(leeway) < now)
        {
            var expired = now - DateTimeOffset.FromUnixTimeSeconds(expProp.GetInt64());
            return $"Token expired {expired.TotalMinutes:F1} minutes ago";
        }

        // A token issued ahead of "now" means this PC's clock is behind, not that the token is
        // invalid; it is accepted with a warning.
        var issuedAt = ReadUnixTime(root, "iat") ?? ReadUnixTime(root, "nbf");
        // iat is preferred over nbf. Either value only triggers a warning and never rejects the
        // token.
        if (issuedAt.HasValue && issuedAt.Value.Subtract(leeway) > now)
        {
            _logger.LogWarning(
                "Entitlements issued {Minutes:F1} min ahead of this PC's clock - the clock is behind; accepted (signature verified)",
                (issuedAt.Value - now).TotalMinutes);
        }

        return null;
    }

    /// <summary>
    /// A claim that is absent or not a JSON number yields null, so it is ignored rather than
    /// failing the token.
    /// </summary>
    private static DateTimeOffset? ReadUnixTime(JsonElement root, string claim) =>
        root.TryGetProperty(claim, out var prop) && prop.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(prop.GetInt64())
            : null;

    /// <summary>
    /// JWT "aud" is either a single string or an array of strings; accept both.
    /// </summary>
    private static bool HasAudience(JsonElement root, string audience) =>
        root.TryGetProperty("aud", out var prop) && prop.ValueKind switch
        {
            JsonValueKind.String => string.Equals(prop.GetString(), audience, StringComparison.Ordinal),
            JsonValueKind.Array => prop.EnumerateArray()
                .Any(a => a.ValueKind == JsonValueKind.String && string.Equals(a.GetString(), audience, StringComparison.Ordinal)),
            _ => false,
        };

    /// <summary>
    /// Base64url drops padding. For example, a 43-character segment gets one "=" to reach 44. A
    /// remainder of 1 cannot come from any byte count, so it is rejected.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        // Base64url uses different characters than standard base64
        var base64 = input
            .Replace('-', '+')
            .Replace('_', '/');

        // Pad with '=' to make length multiple of 4
        switch (base64.Length % 4)
        {
            case 0: break;
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
            default: throw new FormatException("Invalid base64url string");
        }

        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// After this, _keys is empty, so a later Verify call fails its key lookup and reports an
    /// unknown key id.
    /// </summary>
    public void Dispose()
    {
        foreach (var key in _keys.Values)
        {
            key.Dispose();
        }
        _keys.Clear();
    }
}
