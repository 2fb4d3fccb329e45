using System.IO;
using System.Security.Cryptography;

namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// One page of a share-media object listing, with the token to continue the listing from.
/// </summary>
public sealed record MediaObjectPage(
    IReadOnlyList<MediaObjectListing> Objects,
    string? NextContinuationToken);

/// <summary>
/// Continuation point for listing multipart uploads; both markers are passed back together to
/// resume after the last upload seen.
/// </summary>
public sealed record MediaMultipartUploadCursor(
    string KeyMarker,
    string UploadIdMarker);

/// <summary>
/// A null Next means the listing is complete; otherwise pass Next back to fetch the following page.
/// </summary>
public sealed record MediaMultipartUploadPage(
    IReadOnlyList<MediaMultipartUpload> Uploads,
    MediaMultipartUploadCursor? Next);

/// <summary>Object body stream with the metadata the serve handler needs for headers and validators.</summary>
public sealed class MediaObjectStream : IDisposable
{
    public MediaObjectStream(
        Stream content,
        long contentLength,
        string contentType,
        string? eTag,
        DateTimeOffset? lastModified)
    {
        Content = content;
        ContentLength = contentLength;
        ContentType = contentType;
        ETag = eTag;
        LastModified = lastModified;
    }
    public Stream Content { get; }
    public long ContentLength { get; }
    public string ContentType { get; }
    public string? ETag { get; }
    public DateTimeOffset? LastModified { get; }
    /// <summary>
    /// Disposing this wrapper disposes the body stream, so the caller owns the stream and must not
    /// dispose it separately.
    /// </summary>
    public void Dispose() => Content.Dispose();
}

/// <summary>
/// ExpiresAt tells callers when the URL stops working, so they can re-sign before handing out a
/// stale link.
/// </summary>
public sealed record SignedMediaUrl(string Url, DateTimeOffset ExpiresAt);
