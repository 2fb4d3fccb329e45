/*
 * Holds the outcome of fetching one content item, built through Success or Failed, and lets
 * callers deserialize the stream as JSON and then release it.
 */
using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

public sealed record ContentFetchResult
{
    public Stream? ContentStream { get; init; }

    public ContentFetchStatus Status { get; init; }

    public string? FailureReason { get; init; }

    public string? ContentHash { get; init; }

    public static ContentFetchResult Success(Stream contentStream, string? contentHash = null) =>
        new()
        {
            Status = ContentFetchStatus.Success,
            ContentStream = contentStream,
            ContentHash = contentHash
        };

    public static ContentFetchResult Failed(string reason) =>
        new()
        {
            Status = ContentFetchStatus.Failed,
            FailureReason = reason
        };

    /// <summary>
    /// A null stream or any exception, cancellation included, gives (false, default); reading
    /// starts at the stream's current position and does not rewind it.
    /// </summary>
    public async Task<(bool Success, T? Value)> TryDeserializeAsync<T>(JsonSerializerOptions? options = null, CancellationToken ct = default)
    {
        try
        {
            if (ContentStream is null)
            {
                return (false, default);
            }

            var value = await JsonSerializer.DeserializeAsync<T>(ContentStream, options ?? JsonSerializerOptions.Default, ct);
            return (true, value);
        }
        catch
        {
            return (false, default);
        }
    }

    /// <summary>
    /// Only the stream is released; the record does not implement IDisposable, so callers must call
    /// this themselves.
    /// </summary>
    public void Dispose()
    {
        ContentStream?.Dispose();
    }
}
