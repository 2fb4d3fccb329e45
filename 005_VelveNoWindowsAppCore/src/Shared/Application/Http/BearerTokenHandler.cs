using System.Net;
using System.Net.Http.Headers;
using VelveNo.WindowsApp.Core.Host.Ipc.Auth;

namespace VelveNo.WindowsApp.Core.Shared.Application.Http;

/// <summary>
/// Attaches the signed-in session's access token as <c>Authorization: Bearer</c>. When the
/// request is bound to an identity (<see cref="RequestIdentity"/>) and the token belongs to another
/// one, the request is not sent (<see cref="RequestIdentityChangedException"/>). A 401 asks the
/// token source for a fresh token and resends once. The token is never logged.
/// </summary>
public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly IAccessTokenSource _tokens;
    private readonly ILogger<BearerTokenHandler> _logger;

    public BearerTokenHandler(IAccessTokenSource tokens, ILogger<BearerTokenHandler> logger)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var (token, _) = await _tokens.GetAsync(cancellationToken).ConfigureAwait(false);
        EnsureBoundIdentity(token);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || !CanResend(request))
        {
            return response;
        }

        string refreshed;
        try
        {
            (refreshed, _) = await _tokens.RefreshAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation("401 from {Path}: no fresh access token ({Reason})", request.RequestUri?.AbsolutePath, ex.Message);
            return response;
        }

        if (string.Equals(refreshed, token, StringComparison.Ordinal))
        {
            return response;
        }

        EnsureBoundIdentity(refreshed);
        response.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private void EnsureBoundIdentity(string token)
    {
        var bound = RequestIdentity.Current;
        if (bound is null) return;
        var current = _tokens.IdentityOf(token);
        if (!string.Equals(current, bound, StringComparison.Ordinal))
        {
            throw new RequestIdentityChangedException("the access token belongs to another account than the request's owner");
        }
    }

    /// <summary>A body that is a stream can be read only once; such a request is not resent.</summary>
    private static bool CanResend(HttpRequestMessage request) => request.Content is null or ByteArrayContent or System.Net.Http.Json.JsonContent;
}
