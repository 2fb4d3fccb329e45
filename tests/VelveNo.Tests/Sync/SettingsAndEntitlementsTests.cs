using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.Tests.Sync;

// A4/A5 over the agent's gRPC listener: settings patches are validated whole, stored and clamped by the plan's caps;
// an entitlement envelope that does not verify is refused and the caps stay free.
[Collection(AgentHost.Collection)]
public class SettingsAndEntitlementsTests
{
    private const string User = "uid-settings";

    private static SettingsPatchOp Set(string path, Value value) => new() { Path = path, Value = value };

    [Fact]
    public async Task Settings_and_entitlements_answer_for_the_free_plan()
    {
        await using var agent = await AgentHost.StartAsync();
        // Behind the gate: the test signs the user in itself.
        agent.Get<IAuthGate>().SetAuthStatus(true, User, "token");
        var settings = agent.Client<SettingsService.SettingsServiceClient>();
        var asUser = new Metadata { { "user-id", User } };

        // 120 fps needs a paid plan: the whole patch is refused and nothing is stored.
        var refused = await settings.UpdateSettingsPatchAsync(new UpdateSettingsPatchRequest
        {
            Ops = { Set("/recording/autoRecord", Value.ForBool(false)), Set("/recording/framerate", Value.ForNumber(120)) }
        }, asUser);
        Assert.False(refused.Success);
        Assert.True(refused.PathErrors.ContainsKey("/recording/framerate"));
        var applied = await settings.UpdateSettingsPatchAsync(new UpdateSettingsPatchRequest
        {
            Ops = { Set("/recording/autoRecord", Value.ForBool(false)), Set("/recording/framerate", Value.ForNumber(30)) }
        }, asUser);
        Assert.True(applied.Success, applied.Reason);
        var stored = JsonDocument.Parse((await settings.GetAllSettingsAsync(new GetAllSettingsRequest { UserId = User })).SettingsJson).RootElement.GetProperty("recording");
        Assert.False(stored.GetProperty("autoRecord").GetBoolean());
        Assert.Equal(30, stored.GetProperty("framerate").GetInt32());

        // Settings kept from a richer plan are clamped to what the free plan allows.
        var store = agent.Get<ISettingsStore>();
        var all = await store.GetAllAsync(User);
        all.Recording.Resolution = "1440p";
        all.Recording.Framerate = 120;
        await store.SaveAllAsync(User, all);
        await agent.Get<SettingsChangePublisher>().PublishSettingChangedAsync("recording", "framerate", "30", "120");
        // The change is taken up by the facade's debounced recompute, after any recompute already under way.
        var snapshot = await SignInTests.Eventually(async () => await settings.GetConfigSnapshotAsync(new GetAllSettingsRequest { UserId = User }),
            s => JsonDocument.Parse(s.UserSettingsJson).RootElement.GetProperty("recording").GetProperty("framerate").GetInt32() == 120);
        var effective = JsonDocument.Parse(snapshot.EffectiveSettingsJson).RootElement.GetProperty("recording");
        Assert.Equal("1080p", effective.GetProperty("resolution").GetString());
        Assert.Equal(60, effective.GetProperty("framerate").GetInt32());
        Assert.Equal(("1080p", 60), (snapshot.Caps.MaxResolution, snapshot.Caps.MaxFps));
        Assert.NotEmpty(snapshot.ClampedFields);

        // An envelope signed by a key the agent does not pin is refused.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var head = B64(Encoding.UTF8.GetBytes("""{"alg":"RS256","kid":"velveno-entitlements-prod-001"}"""));
        var body = B64(Encoding.UTF8.GetBytes($$"""{"iss":"VelveNo","aud":"VelveNo.Agent","sub":"{{User}}","exp":{{DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds()}},"plan":"elite"}"""));
        using var rsa = RSA.Create(2048);
        var sig = B64(rsa.SignData(Encoding.UTF8.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var entitlements = agent.Client<EntitlementsService.EntitlementsServiceClient>();
        foreach (var jws in new[] { $"{head}.{body}.{sig}", "not-a-jws" })
        {
            Assert.False((await entitlements.UpdateEntitlementsAsync(new UpdateEntitlementsRequest { UserId = User, Jws = jws })).Success);
        }
        var info = await entitlements.GetEntitlementsInfoAsync(new GetEntitlementsInfoRequest { UserId = User });
        Assert.False(info.HasEntitlements);
        Assert.False(agent.Get<IEntitlementsGate>().EntitlementsOk);
    }
}
