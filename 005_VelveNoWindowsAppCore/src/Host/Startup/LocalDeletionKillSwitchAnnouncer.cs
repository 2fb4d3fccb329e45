/*
 * Logs once at startup, in the Infrastructure stage, whether StorageCleanupOptions.DisableDeletion
 * is set. It logs a warning when deletion is disabled and information otherwise. Starting and
 * stopping do no other work.
 */
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Says at startup whether the local-deletion kill switch (Storage:Cleanup:DisableDeletion) is on,
/// so a log shows why synced recordings stay on disk.
/// </summary>
public sealed class LocalDeletionKillSwitchAnnouncer : IStartupParticipant
{
    private readonly IOptions<StorageCleanupOptions> _options;
    private readonly ILogger<LocalDeletionKillSwitchAnnouncer> _logger;

    public LocalDeletionKillSwitchAnnouncer(IOptions<StorageCleanupOptions> options, ILogger<LocalDeletionKillSwitchAnnouncer> logger)
    {
        _options = options;
        _logger = logger;
    }

    public string Name => "Local Deletion Kill Switch";
    public StartupStages Stage => StartupStages.Infrastructure;
    public int Priority => 0;

    public Task StartAsync(CancellationToken ct)
    {
        // The setting is read when StartAsync runs, and nothing here logs a later change to it.
        if (_options.Value.DisableDeletion)
            _logger.LogWarning("Storage:Cleanup:DisableDeletion is on: no local recording file will be deleted");
        else
            _logger.LogInformation("Storage:Cleanup:DisableDeletion is off: synced recordings may be deleted locally");
        // It completes synchronously because there is no background work to await.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
