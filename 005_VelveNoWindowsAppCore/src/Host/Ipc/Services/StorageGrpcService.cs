/*
 * Serves the storage-cleanup dry-run state over gRPC, backed by IStorageCleanupDryRun. One call
 * reads whether the dry run is done. The other records a client's report of what cleanup would
 * delete, logs its counts and answers with the state read back after marking.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// Serves the one-per-session storage-cleanup dry run: whether it has run, and the report that
/// marks it done.
/// </summary>
public sealed class StorageGrpcService : StorageService.StorageServiceBase
{
    private readonly IStorageCleanupDryRun _dryRun;
    private readonly ILogger<StorageGrpcService> _logger;

    public StorageGrpcService(IStorageCleanupDryRun dryRun, ILogger<StorageGrpcService> logger)
    {
        _dryRun = dryRun;
        _logger = logger;
    }

    public override Task<StorageCleanupDryRunState> GetCleanupDryRunState(Empty request, ServerCallContext context) =>
        Task.FromResult(new StorageCleanupDryRunState { Done = _dryRun.IsDone });

    public override Task<StorageCleanupDryRunState> ReportCleanupDryRun(StorageCleanupDryRunReport request, ServerCallContext context)
    {
        // The summary is stamped with DateTime.UtcNow when the report arrives, not with any time
        // taken from the request.
        _dryRun.MarkDone(new StorageCleanupDryRunSummary(
            request.Trigger, request.Recordings, request.Files, request.Bytes, DateTime.UtcNow));
        _logger.LogInformation(
            "Storage cleanup dry run ({Trigger}): {Recordings} recordings, {Files} files, {Bytes} bytes would be deleted",
            request.Trigger, request.Recordings, request.Files, request.Bytes);
        // IsDone is read again after MarkDone rather than assumed true, so the reply reports the
        // stored state.
        return Task.FromResult(new StorageCleanupDryRunState { Done = _dryRun.IsDone });
    }
}
