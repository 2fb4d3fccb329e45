namespace VelveNo.WindowsApp.Core.Features.DataSync.Application;

/// <summary>
/// Broadcasts per-match upload progress to any subscriber, so
/// a connected client can update upload bars as parts go up. Best-effort and push-only.
/// Not persisted for replay — a
/// late-connecting client simply sees progress from the next report onwards.
/// </summary>
public sealed class UploadProgressTracker
{
    /// <summary>Event arguments: matchId (wire), bytes sent, total bytes (0 = unknown).</summary>
    public event Action<string, long, long>? Progress;

    /// <summary>Reports one part boundary. No-op without subscribers.</summary>
    public void Report(string matchId, long sent, long total) => Progress?.Invoke(matchId, sent, total);
}
