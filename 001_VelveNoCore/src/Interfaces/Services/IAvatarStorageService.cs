namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Avatar images in blob storage.
    /// </summary>
    public interface IAvatarStorageService
    {
        /// <summary>Uploads the image and returns the relative path to persist.</summary>
        Task<string> UploadAvatarAsync(Guid userGuid, byte[] bytes, string contentType, CancellationToken ct = default);

        /// <summary>Deletes an avatar blob by its stored relative path.</summary>
        Task DeleteAvatarBlobAsync(string relativePath, CancellationToken ct = default);

        /// <summary>Deletes every avatar blob of the user.</summary>
        Task DeleteAllAvatarsAsync(Guid userGuid, CancellationToken ct = default);

        /// <summary>Resolves a stored relative path to a full URL.</summary>
        string? ResolveAvatarUrl(string? storedRelativePath);
    }
}
