using VelveNo.Models.DTO.GameStats;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Owner preview of the public profile.
/// </summary>
public interface IPublicProfileReader
{
    /// <summary>
    /// Assembles the public-profile payload for the owner.
    /// </summary>
    Task<PublicProfileDto> GetForOwnerAsync(int userId, string? game = null, CancellationToken ct = default);
}
