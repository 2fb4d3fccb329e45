/*
 * Serves the desktop's shutdown RPC by validating and trimming the reason, counting active
 * recordings on a best-effort basis, logging both, then asking the host to stop and returning the
 * count.
 */
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>The desktop's handle on the agent's lifetime.
///
/// The desktop asks the agent to stop, with a reason. The agent logs the request together with the number of
/// active recordings, then stops the host application.</summary>
public sealed class LifecycleGrpcService : LifecycleService.LifecycleServiceBase
{
    /// <summary>
    /// Longer reasons keep only their first 64 characters after trimming, so a 100-character reason
    /// is logged as 64.
    /// </summary>
    private const int MaxReasonLength = 64;

    private readonly IHostApplicationLifetime _lifetime;
    private readonly IRecordingOrchestrator _recordings;
    private readonly ILogger<LifecycleGrpcService> _logger;

    public LifecycleGrpcService(IHostApplicationLifetime lifetime, IRecordingOrchestrator recordings, ILogger<LifecycleGrpcService> logger)
    {
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _recordings = recordings ?? throw new ArgumentNullException(nameof(recordings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public override async Task<ShutdownResponse> Shutdown(ShutdownRequest request,
        ServerCallContext context)
    {
        // Trimming before the check means a whitespace-only reason counts as empty and is rejected
        // with InvalidArgument.
        var reason = request.Reason?.Trim();
        if (string.IsNullOrEmpty(reason))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "reason is required"));
        }

        if (reason.Length > MaxReasonLength)
        {
            reason = reason[..MaxReasonLength];
        }

        // Stays 0 when the recording query throws, so a failed count does not block shutdown, and
        // the response then reports zero.
        var active = 0;
        try
        {
            var recordings = await _recordings.ListActiveAsync(CancellationToken.None).ConfigureAwait(false);
            active = recordings.Count;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Shutdown: could not count the active recordings");
        }

        _logger.LogInformation(
            "Shutdown requested by the desktop app ({Reason}); finalizing {Active} active recording(s), then stopping",
            reason, active);

        // This only requests the host to stop and returns at once, so the response still reaches
        // the caller.
        _lifetime.StopApplication();

        return new ShutdownResponse { ActiveRecordings = active };
    }
}
