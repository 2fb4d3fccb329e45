/*
 * Covers sign-in through the agent's gRPC auth service against a CloudStandIn API: rejected and
 * unregistered tokens, registration, the local user row, sign-out, and behaviour after a restart
 * with the API out of reach. Push builds a signed status update, and Eventually polls state that
 * the agent updates in the background. The test keeps its own database file so the restart sees
 * what the first agent stored.
 */
using Google.Protobuf.WellKnownTypes;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.Tests.Sync;

// A3 through the agent's gRPC listener against the cloud API stand-in.
[Collection(AgentHost.Collection)]
public class SignInTests
{
    /// <summary>
    /// Builds a signed-in update whose token from CloudStandIn and stated expiry agree, one hour
    /// ahead unless given.
    /// </summary>
    internal static AuthStatusUpdate Push(string uid, DateTimeOffset? expires = null)
    {
        var until = expires ?? DateTimeOffset.UtcNow.AddHours(1);
        return new AuthStatusUpdate
        {
            IsAuthenticated = true, UserId = uid, AccessToken = CloudStandIn.Token(uid, $"{uid}@mail.test", until),
            AccessTokenExpiresAt = Timestamp.FromDateTimeOffset(until)
        };
    }

    /// <summary>
    /// Reads, then waits 50 ms between tries until done holds or the deadline passes; on timeout it
    /// returns the last value without failing, so callers must assert on the result.
    /// </summary>
    internal static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 15)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(50))
        {
            var value = await read();
            if (done(value) || DateTime.UtcNow > deadline) return value;
        }
    }

    [Fact]
    public async Task A_new_user_registers_signs_in_and_signs_out_for_good()
    {
        const string uid = "uid-signin";
        await using var api = await CloudStandIn.StartAsync();
        // A fresh database file of its own, kept across both agent starts.
        var db = Path.Combine(Directory.CreateTempSubdirectory("velveno-signin-").FullName, "agent.db");
        // StartGraceSeconds=0 is passed on both starts.
        string[] args = [.. api.AgentArgs, $"--ConnectionStrings:LocalDb=Data Source={db}", "--OfflineSession:StartGraceSeconds=0"];
        LocalUser? stored;
        await using (var agent = await AgentHost.StartAsync(args))
        {
            var auth = agent.Client<AuthService.AuthServiceClient>();
            var gate = agent.Get<IAuthGate>();

            // A token the API refuses (expired in its own claims) keeps the gate closed.
            var stale = Push(uid);
            // The token's own claims say it expired 5 minutes ago, so the API rejects it.
            stale.AccessToken = CloudStandIn.Token(uid, "x@mail.test", DateTimeOffset.UtcNow.AddMinutes(-5));
            Assert.Equal("token-rejected", (await auth.UpdateAuthStatusAsync(stale)).Reason);

            // Not registered yet: the gate stays closed.
            Assert.Equal("not-registered", (await auth.UpdateAuthStatusAsync(Push(uid))).Reason);
            Assert.False(gate.IsAuthenticated);

            var registered = await auth.CompleteUserRegistrationAsync(new UserRegistrationRequest
            {
                UserId = uid, UserName = "Player One", DisplayName = "P1", AgeConfirmed = true
            });
            Assert.True(registered.Success, registered.Message);
            // Registration opens the gate directly, with no reopen left pending.
            Assert.False(registered.GateReopenPending);
            Assert.True(File.Exists(api.PathOf("users", uid, "profile.json")));
            Assert.True(gate.IsAuthenticated);
            var state = await auth.GetAuthStateAsync(new Empty());
            Assert.True(state.IsAuthenticated);
            Assert.Equal(uid, state.UserId);
            Assert.NotNull(state.AccessTokenExpiresAt);

            // The API's profile becomes the local user, eligible for an offline session.
            var users = agent.Get<ILocalUserRepository>();
            var apiGuid = System.Text.Json.JsonDocument.Parse(File.ReadAllText(api.PathOf("users", uid, "profile.json"))).RootElement.GetProperty("userGuid").GetGuid();
            // The local user row is written in the background, so it is polled until
            // LastOnlineAuthAtUtc is set.
            stored = await Eventually(() => users.GetAsync(apiGuid), u => u?.LastOnlineAuthAtUtc is not null);
            Assert.Equal((uid, "Player One", uid), (stored?.FirebaseUid, stored?.Username, stored?.HomeAccountId));
            Assert.NotNull(stored!.LastOnlineAuthAtUtc);

            // Sign-out closes the gate and ends the offline eligibility.
            Assert.True((await auth.UpdateAuthStatusAsync(new AuthStatusUpdate { IsAuthenticated = false, UserId = uid })).Success);
            Assert.False(gate.IsAuthenticated);
            Assert.False((await auth.GetAuthStateAsync(new Empty())).IsAuthenticated);
            // The offline eligibility is cleared in the background too, so the row is polled until
            // the field is null.
            stored = await Eventually(() => users.GetAsync(stored.UserGuid), u => u?.LastOnlineAuthAtUtc is null);
            Assert.Null(stored?.LastOnlineAuthAtUtc);
        }

        // After a restart no offline session starts for the signed-out account; with the API out of reach a
        // sign-in cannot be checked and the gate stays closed.
        await using (var agent = await AgentHost.StartAsync([.. args, $"--ApiBaseUrl=http://127.0.0.1:{CloudStandIn.FreePort()}"]))
        {
            var identity = agent.Get<IIdentityContext>();
            // The identity is initialised only once the database gate reports Ready.
            await Eventually(() => Task.FromResult(agent.Get<IDatabaseGate>().Snapshot.State), s => s == DatabaseGateState.Ready);
            await identity.InitializeAsync();
            Assert.Equal(IdentityState.Unauthenticated, identity.IdentityState);
            // With the API out of reach, the pushed sign-in is answered as "degraded" and the gate
            // stays closed.
            Assert.Equal("degraded", (await agent.Client<AuthService.AuthServiceClient>().UpdateAuthStatusAsync(Push(uid))).Reason);
            Assert.False(agent.Get<IAuthGate>().IsAuthenticated);
        }
    }
}
