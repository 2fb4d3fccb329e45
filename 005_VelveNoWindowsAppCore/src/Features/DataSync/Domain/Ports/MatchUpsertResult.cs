namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Result of a match upsert: the match Id plus which roles still need upload.
/// </summary>
/// <param name="Id">Server-side match Id.</param>
/// <param name="PendingUploadRoles">Roles the client should enqueue (empty = nothing pending).</param>
public sealed record MatchUpsertResult(int Id, IReadOnlyList<string> PendingUploadRoles);
