/*
 * Reads a JWT string into a ClaimsPrincipal and copies its subject, email and name under both
 * short claim names and the schema URI names. It then appends the token's other claims.
 * ExtractUserInfo reads the principal back with ordered fallbacks and returns a username, a
 * normalized email and a uid. A blank or unparseable token gives null rather than an exception.
 */
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Auth.Infrastructure;

public sealed class FirebaseTokenDecoder : VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports.ITokenValidator
{
    private readonly Microsoft.Extensions.Logging.ILogger<FirebaseTokenDecoder> _logger;
    private readonly System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler _handler = new();

    public FirebaseTokenDecoder(Microsoft.Extensions.Logging.ILogger<FirebaseTokenDecoder> logger)
    {
        _logger = logger;
    }

    public System.Threading.Tasks.Task<System.Security.Claims.ClaimsPrincipal?> ValidateTokenAsync(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            _logger.LogWarning("Token is null/empty");
            return System.Threading.Tasks.Task.FromResult<System.Security.Claims.ClaimsPrincipal?>(null);
        }

        try
        {
            // ReadJwtToken throws on a malformed string, and the catch below turns that into a
            // null result.
            var jwt = _handler.ReadJwtToken(token);
            var claims = new List<System.Security.Claims.Claim>();
            if (!string.IsNullOrWhiteSpace(jwt.Subject))
            {
                // The subject goes under three claim types so that a lookup by uid, sub or
                // nameidentifier all find the same value.
                claims.Add(new("uid", jwt.Subject));
                claims.Add(new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", jwt.Subject));
                claims.Add(new("sub", jwt.Subject));
            }

            // When the token has several claims of one type, only the first one is copied.
            var email = jwt.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
            if (!string.IsNullOrEmpty(email))
            {
                claims.Add(new("email", email));
                claims.Add(new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", email));
            }

            var name = jwt.Claims.FirstOrDefault(c => c.Type == "name")?.Value;
            if (!string.IsNullOrEmpty(name))
            {
                claims.Add(new("name", name));
                claims.Add(new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", name));
            }

            var emailVerified = jwt.Claims.FirstOrDefault(c => c.Type == "email_verified")?.Value;
            if (!string.IsNullOrEmpty(emailVerified))
            {
                claims.Add(new("email_verified", emailVerified));
            }

            // Types that were already added above are skipped here to avoid duplicates. A uid
            // claim inside the token is dropped as well, so uid always comes from the subject.
            foreach (var c in jwt.Claims)
            {
                if (c.Type != "uid" && c.Type != "sub" && c.Type != "email" && c.Type != "name" && c.Type != "email_verified"
                    && c.Type != "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"
                    && c.Type != "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"
                    && c.Type != "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                {
                    claims.Add(c);
                }
            }

            // A non-empty authentication type makes ClaimsIdentity.IsAuthenticated true.
            var principal = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(claims, "FirebaseDecoded"));
            _logger.LogDebug("Decoded Firebase token for uid={Uid}", principal.FindFirst("uid")?.Value ?? principal.FindFirst("sub")?.Value);
            return System.Threading.Tasks.Task.FromResult<System.Security.Claims.ClaimsPrincipal?>(principal);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, so callers only ever see a null principal and never
            // an error.
            _logger.LogWarning(ex, "Failed to decode JWT token");
            return System.Threading.Tasks.Task.FromResult<System.Security.Claims.ClaimsPrincipal?>(null);
        }
    }

    public (string? Username, string? Email, string? Uid) ExtractUserInfo(System.Security.Claims.ClaimsPrincipal? principal)
    {
        if (principal is null)
        {
            // A null principal yields empty strings, not nulls, even though the tuple elements are
            // nullable.
            return (string.Empty, string.Empty, string.Empty);
        }

        var uid = principal.FindFirst("uid")?.Value
            ?? principal.FindFirst("sub")?.Value
            ?? principal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
            ?? string.Empty;

        var username = principal.FindFirst("name")?.Value
            ?? principal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
            ?? principal.FindFirst("email")?.Value
            ?? string.Empty;

        var emailFromToken = principal.FindFirst("email")?.Value
            ?? principal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
            ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(emailFromToken))
        {
            // Email is trimmed and lower-cased with invariant rules, so comparisons of stored
            // emails do not depend on case or culture.
            emailFromToken = emailFromToken.Trim().ToLowerInvariant();
        }

        // Username and email pass through PiiMask before logging, while the uid is logged
        // unmasked.
        _logger.LogDebug(
            "Extracted user info from decoded token: uid={Uid}, username={Username}, email={Email}",
            uid,
            VelveNo.Core.Diagnostics.PiiMask.MaskUserName(username),
            VelveNo.Core.Diagnostics.PiiMask.MaskEmail(emailFromToken));

        // The tuple order is username, email, uid, which differs from the order of the lookups
        // above.
        return (username, emailFromToken, uid);
    }
}
