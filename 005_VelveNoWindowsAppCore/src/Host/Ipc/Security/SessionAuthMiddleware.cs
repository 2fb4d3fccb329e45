using Microsoft.AspNetCore.Http;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Security;

/// <summary>
/// Refuses every IPC request, /health included, that does not carry the session token with
/// 401 Unauthorized (a gRPC client reads it as Unauthenticated).
/// </summary>
public sealed class SessionAuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly SessionTokenProvider _tokens;
    private readonly ILogger<SessionAuthMiddleware> _logger;

    public SessionAuthMiddleware(RequestDelegate next, SessionTokenProvider tokens, ILogger<SessionAuthMiddleware> logger)
    {
        _next = next;
        _tokens = tokens;
        _logger = logger;
    }

    public Task Invoke(HttpContext context)
    {
        if (_tokens.IsValid(context.Request.Headers[SessionTokenProvider.HeaderName]))
            return _next(context);

        _logger.LogWarning("IPC request to {Path} refused: missing or wrong session token", context.Request.Path);
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return Task.CompletedTask;
    }
}
