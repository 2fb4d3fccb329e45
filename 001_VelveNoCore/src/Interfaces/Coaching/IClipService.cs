using VelveNo.Models.DTO.Coaching;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Clip moments: list, create, update and delete a user's clips for a game.
/// </summary>
public interface IClipService
{
    /// <summary>
    /// All clip operations take userId so each call is scoped to the owner's clips.
    /// </summary>
    Task<List<ClipDto>> ListAsync(int userId, string game, CancellationToken ct = default);

    Task<ClipDto> CreateAsync(int userId, CreateClipRequest request, CancellationToken ct = default);

    Task<ClipDto> UpdateAsync(int userId, int clipId, UpdateClipRequest request, CancellationToken ct = default);

    /// <summary>
    /// Deletes a clip and cleans up its published share; a share that couldn't be cleaned up yet
    /// is reported as <see cref="ClipDeleteResult.ShareCleanupPending"/>.
    /// </summary>
    Task<ClipDeleteResult> DeleteAsync(int userId, int clipId, CancellationToken ct = default);
}
