using VelveNo.Models.DTO.GameStats;
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Match shares take string ids while clip and visibility methods take int and Guid ids.
    /// </summary>
    public interface IMatchShareService
    {
        /// <summary>
        /// Create a share link for a match
        /// </summary>
        Task<ShareMatchResponse> CreateShareAsync(string userId, string matchGuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get share info for a match
        /// </summary>
        Task<ShareMatchResponse?> GetShareInfoAsync(string userId, string matchGuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Update a share link's input-reveal setting (owner-only).
        /// </summary>
        Task<ShareMatchResponse?> SetShowInputsAsync(int userId, Guid matchGuid, bool showInputs, CancellationToken cancellationToken = default);

        /// <summary>
        /// Revoke a share link
        /// </summary>
        Task<ShareRevokeResult> RevokeShareAsync(string userId, string matchGuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get shared match data (public access)
        /// </summary>
        Task<MatchSummaryDto?> GetSharedMatchAsync(string shareToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// Track a view on a share
        /// </summary>
        Task RecordViewAsync(MatchShare share, CancellationToken cancellationToken = default);

        /// <summary>Clip-target twin of <see cref="CreateShareAsync"/>.</summary>
        Task<ClipShareOutcome> CreateClipShareAsync(int userId, int clipId, Guid? uploadSessionId = null, CancellationToken cancellationToken = default);

        /// <summary>Share a clip before its bytes are uploaded: returns the upload target for the clip.</summary>
        Task<ClipShareUploadOutcome> CreateClipShareUploadAsync(int userId, int clipId, long fileSizeBytes, CancellationToken cancellationToken = default);

        /// <summary>Owner info for a clip share.</summary>
        Task<ShareMatchResponse?> GetClipShareInfoAsync(int userId, int clipId, CancellationToken cancellationToken = default);

        /// <summary>Revoke a clip's share.</summary>
        Task<ShareRevokeResult> RevokeClipShareAsync(int userId, int clipId, CancellationToken cancellationToken = default);

        /// <summary>Revoke a share by its token.</summary>
        Task<ShareRevokeResult> RevokeByTokenAsync(string shareToken, CancellationToken cancellationToken = default);

        /// <summary>Revoke every live share attached to a match.</summary>
        Task<bool> RevokeAllForMatchAsync(int matchId, CancellationToken cancellationToken = default);
    }
}
