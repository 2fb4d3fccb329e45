/*
 * Uploads one body with a PUT to a presigned URL and turns the response into one of three
 * outcomes. Success returns the ETag, 408, 429 and 5xx throw a retryable HttpRequestException, and
 * any other failure status throws UploadRejectedException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Storage;

/// <summary>
/// Sends presigned PUTs through the dedicated "MediaUpload" HttpClient, separate from the
/// client used for API calls.
/// </summary>
public sealed class HttpUploadGateway : IUploadGateway
{
    private readonly IHttpClientFactory _httpClientFactory;
    public const string HttpClientName = "MediaUpload";

    public HttpUploadGateway(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<string> PutAsync(Uri presignedUrl, string contentType, Stream content, long length, CancellationToken ct)
    {
        var httpClient = _httpClientFactory.CreateClient(HttpClientName);
        // The request is not disposed, since disposing it would also dispose the caller's stream.
        var request = new HttpRequestMessage(HttpMethod.Put, presignedUrl);
        var streamContent = new StreamContent(content);
        // The header comes from the caller's length rather than from the stream, so the two must
        // agree.
        streamContent.Headers.ContentLength = length;
        if (!string.IsNullOrEmpty(contentType))
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        request.Content = streamContent;

        // ResponseHeadersRead returns as soon as the headers arrive, since only the status and the
        // ETag header are used.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode)
            return response.Headers.ETag?.Tag.Trim('"') ?? string.Empty;

        var status = (int)response.StatusCode;
        // For example, 503 lands here as transient, while 403 falls through to a rejection.
        if (response.StatusCode == HttpStatusCode.RequestTimeout || response.StatusCode == HttpStatusCode.TooManyRequests || status >= 500)
            throw new HttpRequestException($"Presigned PUT failed with HTTP {status}", null, response.StatusCode);
        throw new UploadRejectedException(status, $"Presigned PUT rejected with HTTP {status}");
    }
}
