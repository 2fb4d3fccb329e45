using System.Security.Cryptography;
using System.Text;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.Auth.Application;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Auth.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;
using VelveNo.WindowsApp.Core.Features.Connectivity.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Eventing;
using VelveNo.WindowsApp.Core.Shared.Security;
using VelveNo.WindowsApp.Data;

namespace VelveNo.Tests.Sync;

// A4/A5: settings and entitlements as the agent registers them, on the real SQLite file and the shipped keys.
public sealed class SettingsAndEntitlementsTests : IDisposable
{
    private const string User = "uid-settings";
    private readonly string _dir = Directory.CreateTempSubdirectory("velveno-settings-").FullName;
    private readonly ServiceProvider _services;

    public SettingsAndEntitlementsTests()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataSync:ApiBaseAddress"] = "http://127.0.0.1:9/",
        }).Build();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddDbContextFactory<LocalDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(_dir, "local.db")};Pooling=False"));
        services.AddSingleton<IClock>(new AccessTokenTests.TestClock { UtcNow = DateTimeOffset.UtcNow });
        services.AddSingleton<IEventBus, InProcessEventBus>();
        services.AddSingleton<AgentGate>();
        services.AddSingleton<IAgentGate>(sp => sp.GetRequiredService<AgentGate>());
        services.AddSingleton<IEntitlementsGate>(sp => sp.GetRequiredService<AgentGate>());
        services.AddSingleton<IDatabaseGate, DatabaseGate>();
        services.AddSingleton<ITokenValidator, FirebaseTokenDecoder>();
        services.AddSingleton<IAuthenticationProvider, GrpcAuthenticationProvider>();
        services.AddSingleton<IOfflineRevocationLedger>(sp => new FileOfflineRevocationLedger(
            Path.Combine(_dir, "pending-sign-outs.json"), sp.GetRequiredService<ILogger<FileOfflineRevocationLedger>>()));
        services.AddSingleton<IIdentityContext, IdentityContext>();
        services.AddHttpClient();
        services.AddDataProtection().SetApplicationName("VelveNo.Agent");
        services.AddSingleton<IConnectivityService, ConnectivityService>();
        services.AddSingleton<IEntitlementsCache, EntitlementsCache>();
        services.AddSingleton<IGracePeriodPolicy>(sp => new GracePeriodPolicy(sp.GetRequiredService<ILogger<GracePeriodPolicy>>(), TimeSpan.FromHours(72)));
        services.AddSingleton<IJwsVerifier, JwsVerifier>();
        services.AddSingleton<IEntitlementsProvider, OfflineAwareEntitlementsProvider>();
        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();
        services.AddSingleton<ISettingsValidator, SettingsValidator>();
        services.AddSingleton<IDefaultSettingsProvider, DefaultSettingsProvider>();
        services.AddSingleton<IEffectiveSettingsProvider, EffectiveSettingsProvider>();
        services.AddSingleton<SettingsChangePublisher>();
        services.AddSingleton<SettingsApplicationService>();
        _services = services.BuildServiceProvider();
        using var db = _services.GetRequiredService<IDbContextFactory<LocalDbContext>>().CreateDbContext();
        db.Database.Migrate();
    }

    public void Dispose()
    {
        _services.Dispose();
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
