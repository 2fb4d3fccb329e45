using System.Security.Cryptography;
using System.Text;
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsService;

namespace VelveNo.Tests.Sync;

// A4/A5: settings and entitlements from the agent's own host (Program), on a real SQLite file and the shipped keys.
public sealed class SettingsAndEntitlementsTests : IDisposable
{
    private const string User = "uid-settings";
    private readonly string _dir = Directory.CreateTempSubdirectory("velveno-settings-").FullName;
    private readonly IHost _host;
    private readonly IServiceProvider _services;

    public SettingsAndEntitlementsTests()
    {
        _host = Program.CreateHostBuilder([$"--ConnectionStrings:LocalDb=Data Source={Path.Combine(_dir, "local.db")};Pooling=False"]).Build();
        _services = _host.Services;
        using var db = _services.GetRequiredService<IDbContextFactory<LocalDbContext>>().CreateDbContext();
        db.Database.Migrate();
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private static SettingsPatchOp Set(string path, Value value) => new() { Path = path, Value = value };

    [Fact]
    public async Task A_patch_is_validated_as_a_whole_stored_and_published_and_the_effective_config_is_clamped_to_free_caps()
    {
        var settings = _services.GetRequiredService<SettingsApplicationService>();
        var changed = new List<string>();
        _services.GetRequiredService<IEventBus>().Subscribe<SettingChanged>((e, _) => { lock (changed) changed.Add(e.Key); return Task.CompletedTask; });

        // 120 fps needs a paid plan: the whole patch is refused and nothing is stored.
        var refused = await settings.PatchAsync(User, [Set("/recording/autoRecord", Value.ForBool(false)), Set("/recording/framerate", Value.ForNumber(120))]);
        Assert.False(refused.Success);
        Assert.True(refused.PathErrors.ContainsKey("/recording/framerate"));
        Assert.True((await settings.GetAllSettingsAsync(User)).UserSettings.Recording.AutoRecord);

        var applied = await settings.PatchAsync(User, [Set("/recording/autoRecord", Value.ForBool(false)), Set("/recording/framerate", Value.ForNumber(30))]);
        Assert.True(applied.Success, applied.Reason);
        var stored = (await settings.GetAllSettingsAsync(User)).UserSettings.Recording;
        Assert.False(stored.AutoRecord);
        Assert.Equal(30, stored.Framerate);
        Assert.NotEmpty(changed);

        // Settings stored under a richer plan are clamped to what the current (free) plan allows.
        var all = await _services.GetRequiredService<ISettingsStore>().GetAllAsync(User);
        all.Recording.Resolution = "1440p";
        all.Recording.Framerate = 120;
        await _services.GetRequiredService<ISettingsStore>().SaveAllAsync(User, all);
        var (config, clamped) = await settings.GetEffectiveRecordingAsync(User);
        Assert.Equal("1080p", config.Resolution);
        Assert.Equal(60, config.Fps);
        Assert.NotEmpty(clamped);
    }

    [Fact]
    public void An_envelope_that_does_not_verify_is_refused_and_the_caps_stay_free()
    {
        var entitlements = _services.GetRequiredService<IEntitlementsProvider>();
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var head = B64("""{"alg":"RS256","kid":"velveno-entitlements-prod-001"}""");
        var body = B64($$"""{"iss":"VelveNo","aud":"VelveNo.Agent","sub":"{{User}}","exp":{{DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds()}},"plan":"elite"}""");
        using var rsa = RSA.Create(2048);
        var sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        foreach (var envelope in new[] { $"{head}.{body}.{sig}", $"{head}.{body}", "not-a-jws" })
        {
            Assert.False(entitlements.TryApplyEnvelope(envelope, User, out var error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        Assert.Equal(EntitlementCaps.ForPlan("free"), entitlements.Current);
        Assert.False(_services.GetRequiredService<IEntitlementsGate>().EntitlementsOk);
    }
}
