// Stand-in for the sign-in service's token check: the API resolves the user from the bearer token. This
// stand-in only decodes the token (a JWT such as a Firebase ID token) and takes the user it names (sub, else
// user_id or uid) and its email; it checks NO signature and trusts any well-formed, unexpired token. It is a
// stand-in for a sign-in service, for local runs only.
using System.Buffers.Text;
using System.Text.Json;

namespace VelveNo.Api.StandIn;

/// <summary>The user a request's bearer token names.</summary>
public sealed record Caller(string Uid, string Email)
{
    public static Caller? FromBearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var segments = header["Bearer ".Length..].Trim().Split('.');
        if (segments.Length != 3)
        {
            return null;
        }

        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(segments[1]));
            var claims = payload.RootElement;
            if (claims.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
                && DateTimeOffset.FromUnixTimeSeconds(seconds) < DateTimeOffset.UtcNow)
            {
                return null;
            }

            var uid = Claim(claims, "sub") ?? Claim(claims, "user_id") ?? Claim(claims, "uid");
            return FolderStore.IsName(uid) ? new Caller(uid!, Claim(claims, "email") ?? string.Empty) : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Handlers take the caller as a parameter; the /api middleware in Program.cs has put it there.</summary>
    public static ValueTask<Caller?> BindAsync(HttpContext context) =>
        ValueTask.FromResult(context.Items[nameof(Caller)] as Caller);

    private static string? Claim(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
