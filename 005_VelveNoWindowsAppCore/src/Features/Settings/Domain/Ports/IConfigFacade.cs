/*
 * Read-only port over configuration. One call returns a whole ConfigSnapshot, four return the
 * effective recording, input, audio and storage configs, and WatchAsync streams snapshots as an
 * async sequence. Every call takes an optional cancellation token.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public interface IConfigFacade
{
    Task<ConfigSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
    Task<EffectiveRecordingConfigResult> GetRecordingConfigAsync(CancellationToken cancellationToken = default);
    Task<EffectiveInputConfig> GetInputConfigAsync(CancellationToken cancellationToken = default);
    Task<EffectiveAudioConfig> GetAudioConfigAsync(CancellationToken cancellationToken = default);
    Task<EffectiveStorageConfig> GetStorageConfigAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<ConfigSnapshot> WatchAsync(CancellationToken cancellationToken = default);
}
