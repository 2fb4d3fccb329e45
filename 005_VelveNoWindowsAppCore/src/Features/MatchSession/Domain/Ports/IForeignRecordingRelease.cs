namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

/// <summary>
/// Releases recordings that do not belong to the given local user.
/// </summary>
public interface IForeignRecordingRelease
{
    /// <summary>
    /// Releases the foreign recordings for <paramref name="localUserId"/> and returns how many were released.
    /// </summary>
    Task<int> ReleaseAsync(int localUserId, CancellationToken ct);
}
