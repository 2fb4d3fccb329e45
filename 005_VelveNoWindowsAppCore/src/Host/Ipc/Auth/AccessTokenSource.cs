using System.IdentityModel.Tokens.Jwt;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Auth;

/// <summary>
/// Holds the access token the desktop app pushes (AuthService.UpdateAuthStatus). The agent has no
/// refresh endpoint of its own: the desktop app signs in and pushes a fresh token before the old
/// one expires. So a refresh, proactive or after a 401, waits a short while for the next push and
/// fails when none comes. The token is never logged.
/// </summary>
public sealed class AccessTokenSource : IAccessTokenSource
{
    /// <summary>A token this close to its expiry counts as expired.</summary>
    public static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan DefaultPushWait = TimeSpan.FromSeconds(15);

    private readonly IClock _clock;
    private readonly ILogger<AccessTokenSource> _logger;
    private readonly TimeSpan _pushWait;
    private readonly object _gate = new();
    private string? _token;
    private DateTime _expiresAtUtc;
    private string? _userId;
    private TaskCompletionSource _nextPush = NewPush();

    public AccessTokenSource(IClock clock, ILogger<AccessTokenSource> logger, TimeSpan? pushWait = null)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pushWait = pushWait ?? DefaultPushWait;
    }

    public void UpdatePushed(string token, DateTime expiresAtUtc, string userId = null!)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        TaskCompletionSource pushed;
        lock (_gate)
        {
            _token = token;
            _expiresAtUtc = DateTime.SpecifyKind(expiresAtUtc, DateTimeKind.Utc);
            _userId = string.IsNullOrEmpty(userId) ? null : userId;
            pushed = _nextPush;
            _nextPush = NewPush();
        }
        pushed.TrySetResult();
        _logger.LogDebug("Access token updated; expires at {ExpiresAtUtc:O}", expiresAtUtc);
    }

    public string IdentityOf(string token)
    {
        if (string.IsNullOrEmpty(token)) return string.Empty;
        var fromClaims = SubjectOf(token);
        if (fromClaims is not null) return fromClaims;
        lock (_gate)
        {
            return string.Equals(token, _token, StringComparison.Ordinal) ? _userId ?? string.Empty : string.Empty;
        }
    }

    public async Task<(string token, DateTime expiresAtUtc)> GetAsync(CancellationToken ct = default)
    {
        var current = Peek() ?? throw new InvalidOperationException("No access token: the user is not signed in.");
        if (IsUsable(current.expiresAtUtc))
        {
            return current;
        }

        _logger.LogInformation("Access token expired at {ExpiresAtUtc:O}; waiting for a fresh one", current.expiresAtUtc);
        return await RefreshAsync(current.token, ct).ConfigureAwait(false);
    }

    public (string token, DateTime expiresAtUtc)? Peek()
    {
        lock (_gate)
        {
            return _token is null ? null : (_token, _expiresAtUtc);
        }
    }

    public async Task<(string token, DateTime expiresAtUtc)> RefreshAsync(string rejectedToken = null!, CancellationToken ct = default)
    {
        Task nextPush;
        lock (_gate)
        {
            // Another caller's refresh (or a push) already replaced the rejected token.
            if (rejectedToken is not null && _token is not null &&
                !string.Equals(_token, rejectedToken, StringComparison.Ordinal) && IsUsable(_expiresAtUtc))
            {
                return (_token, _expiresAtUtc);
            }
            nextPush = _nextPush.Task;
        }

        try
        {
            await nextPush.WaitAsync(_pushWait, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("No fresh access token was pushed by the desktop app.");
        }

        var fresh = Peek() ?? throw new InvalidOperationException("The user signed out while a fresh access token was awaited.");
        if (!IsUsable(fresh.expiresAtUtc))
        {
            throw new InvalidOperationException("The pushed access token has already expired.");
        }
        return fresh;
    }

    public void Clear()
    {
        TaskCompletionSource pushed;
        lock (_gate)
        {
            _token = null;
            _userId = null;
            _expiresAtUtc = default;
            pushed = _nextPush;
            _nextPush = NewPush();
        }
        // Wakes any waiter; it finds no token and fails.
        pushed.TrySetResult();
    }

    private bool IsUsable(DateTime expiresAtUtc) => expiresAtUtc > _clock.UtcNow.UtcDateTime + ExpirySkew;

    private static TaskCompletionSource NewPush() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The <c>sub</c> claim of a JWT (the Firebase uid the token decoder reads), else <c>user_id</c>; read without a signature check.</summary>
    private static string? SubjectOf(string token)
    {
        var handler = new JwtSecurityTokenHandler();
        if (!handler.CanReadToken(token)) return null;
        try
        {
            var payload = handler.ReadJwtToken(token).Payload;
            return new[] { "sub", "user_id" }
                .Select(claim => payload.TryGetValue(claim, out var value) ? value as string : null)
                .FirstOrDefault(value => !string.IsNullOrEmpty(value));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
