/*
 * Drives AccessTokenSource with a hand-set clock, and BearerTokenHandler over a handler that
 * records what it sends. A token is handed out only while it is pushed and not near its expiry,
 * and a GetAsync already waiting completes when a new token is pushed. The handler retries a 401
 * with the fresh token. It throws when the identity bound to the request differs from the token's
 * owner.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using VelveNo.WindowsApp.Core.Host.Ipc.Auth;
using VelveNo.WindowsApp.Core.Shared.Application.Http;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.Tests.Sync;

// A3/A11: the pushed access token, its expiry, and the bearer header the API clients send under an owner's identity.
public class AccessTokenTests
{
    /// <summary>
    /// Time moves only when a test sets UtcNow, and the monotonic timestamp follows UtcNow's ticks.
    /// </summary>
    internal sealed class TestClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; } = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        public long MonotonicTimestamp100ns => UtcNow.UtcTicks;
        public TimeSpan ElapsedSinceStart => TimeSpan.Zero;
    }

    /// <summary>
    /// Builds a three-part token whose middle part is base64url JSON carrying user_id. The
    /// replacements turn standard base64 into its URL-safe form.
    /// </summary>
    internal static string Jwt(string uid) =>
        "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"user_id":"{{uid}}"}""")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    private static AccessTokenSource Source(TestClock clock) => new(clock, NullLogger<AccessTokenSource>.Instance, TimeSpan.FromMilliseconds(200));

    [Fact]
    public async Task An_expired_token_is_not_handed_out_until_a_fresh_one_is_pushed()
    {
        var clock = new TestClock();
        var tokens = Source(clock);
        await Assert.ThrowsAsync<InvalidOperationException>(() => tokens.GetAsync());

        var first = Jwt("uid-a");
        tokens.UpdatePushed(first, clock.UtcNow.UtcDateTime.AddMinutes(5), "uid-a");
        Assert.Equal(first, (await tokens.GetAsync()).token);
        Assert.Equal("uid-a", tokens.IdentityOf(first));

        // Within the skew of its expiry the token counts as expired; nothing pushed means no token.
        clock.UtcNow = clock.UtcNow.AddMinutes(5).AddSeconds(-10);
        await Assert.ThrowsAsync<InvalidOperationException>(() => tokens.GetAsync());

        // The call starts before the push and ends with the new token, so a pending caller waits
        // for UpdatePushed rather than failing at once.
        var waiting = tokens.GetAsync();
        var second = Jwt("uid-a") + "2";
        tokens.UpdatePushed(second, clock.UtcNow.UtcDateTime.AddHours(1), "uid-a");
        Assert.Equal(second, (await waiting).token);

        tokens.Clear();
        Assert.Null(tokens.Peek());
    }

    /// <summary>
    /// Records each request's bearer parameter and answers with whatever status the test's function
    /// picks.
    /// </summary>
    private sealed class Api(Func<HttpRequestMessage, HttpStatusCode> answer) : HttpMessageHandler
    {
        public List<string?> Sent { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Sent.Add(request.Headers.Authorization?.Parameter);
            return Task.FromResult(new HttpResponseMessage(answer(request)));
        }
    }

    [Fact]
    public async Task Bearer_handler_refreshes_after_401_and_refuses_another_accounts_token()
    {
        var clock = new TestClock();
        var tokens = Source(clock);
        var stale = Jwt("uid-a");
        var fresh = Jwt("uid-a") + "x";
        tokens.UpdatePushed(stale, clock.UtcNow.UtcDateTime.AddHours(1), "uid-a");
        // Only the stale token is refused, so the first send gets 401 and the call can succeed
        // only with the token pushed later.
        var api = new Api(r => r.Headers.Authorization?.Parameter == stale ? HttpStatusCode.Unauthorized : HttpStatusCode.OK);
        using var client = new HttpClient(new BearerTokenHandler(tokens, NullLogger<BearerTokenHandler>.Instance) { InnerHandler = api })
        { BaseAddress = new Uri("http://api.invalid/") };

        // The request is left running until the stale attempt is recorded. The test then pushes
        // the fresh token for the handler's retry, and Sent ends up holding exactly the two tries.
        var call = client.GetAsync("api/matches");
        while (api.Sent.Count == 0) await Task.Delay(10); // the stale token has been sent and refused
        tokens.UpdatePushed(fresh, clock.UtcNow.UtcDateTime.AddHours(1), "uid-a");
        Assert.Equal(HttpStatusCode.OK, (await call).StatusCode);
        Assert.Equal([stale, fresh], api.Sent);

        // With uid-a bound, the token's owner matches and the call goes through. Binding uid-b
        // makes the handler throw before anything is sent, which is why Sent stays at 3.
        using (RequestIdentity.Bind("uid-a"))
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/matches")).StatusCode);
        }
        using (RequestIdentity.Bind("uid-b"))
        {
            await Assert.ThrowsAsync<RequestIdentityChangedException>(() => client.GetAsync("api/matches"));
        }
        Assert.Equal(3, api.Sent.Count);
        // Once both bindings are disposed, no identity remains bound.
        Assert.Null(RequestIdentity.Current);
    }
}
