namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Media blob storage: multipart uploads, presigned URLs and object operations.
    /// </summary>
    public interface IMediaStorage
    {
        /// <summary>
        /// Returns the upload id that every later part, list, complete and abort call needs.
        /// </summary>
        Task<string> CreateMultipartUploadAsync(string key, string contentType,
            IReadOnlyDictionary<string, string> metadata, CancellationToken ct);

        /// <summary>
        /// ttl bounds how long each presigned part URL stays usable.
        /// </summary>
        Task<IReadOnlyList<MediaPresignedPart>> PresignUploadPartsAsync(string key, string uploadId,
            IReadOnlyList<MediaPartToSign> parts, TimeSpan ttl, CancellationToken ct);

        /// <summary>
        /// Lists parts actually stored, so a client can resume or completion can verify parts.
        /// </summary>
        Task<IReadOnlyList<MediaUploadedPart>> ListUploadedPartsAsync(string key, string uploadId,
            CancellationToken ct);

        /// <summary>
        /// The parts list must match what was uploaded, normally taken from ListUploadedPartsAsync.
        /// </summary>
        Task CompleteMultipartUploadAsync(string key, string uploadId,
            IReadOnlyList<MediaUploadedPart> parts, CancellationToken ct);

        /// <summary>
        /// Aborting discards uploaded parts; unaborted uploads keep occupying storage.
        /// </summary>
        Task AbortMultipartUploadAsync(string key, string uploadId, CancellationToken ct);

        /// <summary>
        /// Unpaged listing; prefer the page variant for large prefixes.
        /// </summary>
        Task<IReadOnlyList<MediaMultipartUpload>> ListMultipartUploadsAsync(string prefix, CancellationToken ct);

        /// <summary>Paginated variant: the cursor carries the position in the upload listing.</summary>
        Task<MediaMultipartUploadPage> ListMultipartUploadsPageAsync(string prefix, MediaMultipartUploadCursor cursor,
            int maxUploads, CancellationToken ct);

        /// <summary>
        /// contentLength is fixed into the signature, so the uploaded body must match it.
        /// </summary>
        Task<MediaPresignedUrl> PresignSinglePutAsync(string key, string contentType,
            long contentLength, TimeSpan ttl, CancellationToken ct);

        Task<MediaPresignedUrl> PresignGetAsync(string key, TimeSpan ttl, CancellationToken ct);

        Task<MediaObjectInfo> HeadAsync(string key, CancellationToken ct);

        /// <summary>
        /// Deletes one object key; multipart uploads in progress need AbortMultipartUploadAsync.
        /// </summary>
        Task DeleteAsync(string key, CancellationToken ct);

        /// <summary>Server-side copy of an object to a new key.</summary>
        Task CopyObjectAsync(string sourceKey, string destinationKey, CancellationToken ct);

        /// <summary>One page of object keys under a prefix.</summary>
        Task<MediaObjectPage> ListObjectsPageAsync(string prefix, string? continuationToken,
            int maxKeys, CancellationToken ct);

        /// <summary>Stream the full object.</summary>
        Task<MediaObjectStream> OpenReadAsync(string key, CancellationToken ct);

        /// <summary>Server-side single-part write of a small object.</summary>
        Task PutSmallObjectAsync(string key, ReadOnlyMemory<byte> content, string contentType, CancellationToken ct);
    }
}
