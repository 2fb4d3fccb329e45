/*
 * Exercises the outbox repository against a real SQLite file, registered through
 * AddDataSyncServices as the agent does. A shared test clock replaces IClock, so leases, backoff,
 * re-plan age and pruning are driven by moving time forward instead of waiting. A retry budget of
 * 2 is set in configuration. The constructor migrates a fresh database in a temporary folder, and
 * Dispose releases the provider and deletes the folder. The single test runs one entry from queued
 * through leased, stuck, retried, failed, re-planned and succeeded to pruned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Data;

namespace VelveNo.Tests.Sync;

// A11: the outbox on the real SQLite file, as data sync registers it: owner-scoped leasing, retry budget, re-plan.
public sealed class OutboxTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder and so its own database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velveno-outbox-").FullName;
    /// <summary>
    /// Registered as IClock below; the test advances UtcNow to make leases and backoffs expire.
    /// </summary>
    private readonly AccessTokenTests.TestClock _clock = new();
    private readonly ServiceProvider _services;

    public OutboxTests()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataSync:ApiBaseAddress"] = "http://127.0.0.1:9/",
            ["DataSync:MaxRetryCount"] = "2",
        }).Build();
        var services = new ServiceCollection().AddLogging();
        // Pooling off means no pooled connection keeps the database file open when Dispose deletes
        // the folder.
        services.AddDbContextFactory<LocalDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(_dir, "local.db")};Pooling=False"));
        services.AddSingleton<IClock>(_clock);
        services.AddDataSyncServices(configuration);
        _services = services.BuildServiceProvider();
        using var db = _services.GetRequiredService<IDbContextFactory<LocalDbContext>>().CreateDbContext();
        // Builds the schema before any repository call.
        db.Database.Migrate();
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Entries_are_leased_to_their_owner_retried_with_backoff_failed_and_replanned()
    {
        using var scope = _services.CreateScope();
        var outbox = scope.ServiceProvider.GetRequiredService<IOutboxRepository>();
        var match = Guid.NewGuid();
        var mine = new OutboxEntry { Type = "match", CorrelationGuid = match, OwnerLocalUserId = 1, PayloadJson = "{}", CreatedAt = _clock.UtcNow.UtcDateTime };
        await outbox.EnqueueAsync(mine);
        await outbox.EnqueueAsync(new OutboxEntry { Type = "file", CorrelationGuid = Guid.NewGuid(), OwnerLocalUserId = 1, PayloadJson = "{}" });
        await outbox.EnqueueAsync(new OutboxEntry { Type = "match", CorrelationGuid = Guid.NewGuid(), OwnerLocalUserId = 2, PayloadJson = "{}" });
        Assert.True(await outbox.HasActiveEntryAsync("match", match));
        // Owner 1 has two queued entries, the match and the file; owner 2's entry is not counted.
        Assert.Equal(2, await outbox.CountQueuedAsync(1));

        // Only this owner's non-file entry is claimed, and a leased entry is not claimed twice.
        var claimed = Assert.Single(await outbox.GetPendingAsync(10, includeFileUploads: false, 1, CancellationToken.None));
        Assert.Equal(mine.Id, claimed.Id);
        Assert.Empty(await outbox.GetPendingAsync(10, false, 1, CancellationToken.None));

        // A lease that runs out shows the entry as stuck, and the next claim takes it back.
        _clock.UtcNow = _clock.UtcNow.AddMinutes(16);
        Assert.Equal(OutboxStatus.Stuck, (await outbox.GetLatestEntryAsync("match", match))!.Status);
        Assert.Single(await outbox.GetPendingAsync(10, false, 1, CancellationToken.None));

        // A counted failure backs off; a transient one spends no budget; the budget's end is Failed.
        await outbox.RecordFailureAsync(mine.Id, OutboxFailureKind.Retryable, "500");
        // The first counted failure sets RetryCount to 1 and puts the entry in backoff: it is not
        // pending now, but it is again 5 seconds later.
        Assert.Empty(await outbox.GetPendingAsync(10, false, 1, CancellationToken.None));
        _clock.UtcNow = _clock.UtcNow.AddSeconds(5);
        Assert.Single(await outbox.GetPendingAsync(10, false, 1, CancellationToken.None));
        await outbox.RecordFailureAsync(mine.Id, OutboxFailureKind.Transient, "timeout");
        // The transient failure left RetryCount at 1.
        Assert.Equal(1, (await outbox.GetLatestEntryAsync("match", match))!.RetryCount);
        _clock.UtcNow = _clock.UtcNow.AddMinutes(31);
        Assert.Single(await outbox.GetPendingAsync(10, false, 1, CancellationToken.None));
        // The second counted failure uses up the budget of 2, so the entry becomes Failed and is
        // no longer active.
        await outbox.RecordFailureAsync(mine.Id, OutboxFailureKind.Retryable, "500");
        Assert.Equal(OutboxStatus.Failed, (await outbox.GetLatestEntryAsync("match", match))!.Status);
        Assert.False(await outbox.HasActiveEntryAsync("match", match));

        // The re-plan sweep gives a long-failed entry a fresh budget, for its owner only.
        Assert.Equal(0, await outbox.ReplanFailedAsync(TimeSpan.FromHours(1), 10, 1));
        _clock.UtcNow = _clock.UtcNow.AddHours(2);
        Assert.Equal(0, await outbox.ReplanFailedAsync(TimeSpan.FromHours(1), 10, 2));
        // Two hours later owner 2 has nothing to re-plan, while owner 1's entry is re-planned and
        // comes back with RetryCount 0.
        Assert.Equal(1, await outbox.ReplanFailedAsync(TimeSpan.FromHours(1), 10, 1));
        var again = Assert.Single(await outbox.GetPendingAsync(10, false, 1, CancellationToken.None));
        Assert.Equal(0, again.RetryCount);

        await outbox.UpdateStatusAsync(mine.Id, OutboxStatus.Succeeded);
        _clock.UtcNow = _clock.UtcNow.AddDays(31);
        // 31 days after success is past the 30-day limit, so the entry is pruned and can no longer
        // be found.
        Assert.Equal(1, await outbox.PruneSucceededAsync(TimeSpan.FromDays(30)));
        Assert.Null(await outbox.GetLatestEntryAsync("match", match));
    }
}
