#pragma warning disable CS1591
namespace VelveNo.Core.Interfaces.Services;

public sealed record MediaPresignedPart(int PartNumber, string Url);
public sealed record MediaPartToSign(int PartNumber, long ContentLength);
public sealed record MediaUploadedPart(int PartNumber, long SizeBytes, string ETag);
public sealed record MediaPresignedUrl(string Url, DateTimeOffset ExpiresAt);

/// <summary>
/// The content type, ETag and last-modified time may be null, while Metadata is always a read-only
/// string-to-string map.
/// </summary>
public sealed record MediaObjectInfo(
    long ContentLength,
    string? ContentType,
    string? ETag,
    DateTimeOffset? LastModified,
    IReadOnlyDictionary<string, string> Metadata);

public sealed record MediaObjectListing(string Key, long SizeBytes, DateTimeOffset? LastModified);
public sealed record MediaMultipartUpload(string Key, string UploadId, DateTimeOffset? InitiatedAt);
