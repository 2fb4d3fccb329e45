using System;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Kernel;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

/// <summary>
/// Game session entity representing an active gaming session.
/// </summary>
public sealed class GameSession : Entity, IAggregateRoot, IAsyncDisposable
{
    private readonly CancellationTokenSource _sessionCts;
    private bool _disposed;

    /// <summary>
    /// Name of the detected game.
    /// </summary>
    public string GameName { get; private set; }
    
    /// <summary>
    /// Session start time (UTC).
    /// </summary>
    public DateTimeOffset StartedUtc { get; private set; }
    
    /// <summary>
    /// Session end time (UTC), null if still active.
    /// </summary>
    public DateTimeOffset? EndedUtc { get; private set; }
    
    /// <summary>
    /// Current session status.
    /// </summary>
    public GameSessionStatus Status { get; private set; }
    
    /// <summary>
    /// Cancellation token that is canceled when the session ends.
    /// </summary>
    public CancellationToken SessionToken => _sessionCts.Token;

    private GameSession(string gameName, DateTimeOffset startedUtc)
        : base(startedUtc)
    {
        GameName = gameName ?? throw new ArgumentNullException(nameof(gameName));
        StartedUtc = startedUtc;
        Status = GameSessionStatus.Active;
        _sessionCts = new CancellationTokenSource();
    }

    /// <summary>
    /// Creates a new game session using the provided clock.
    /// </summary>
    /// <param name="gameName">Name of the detected game.</param>
    /// <param name="clock">Clock for timestamp generation.</param>
    /// <returns>A new game session instance.</returns>
    public static GameSession Create(string gameName, IClock clock)
    {
        return new GameSession(gameName, clock.UtcNow);
    }

    /// <summary>
    /// Ends this session and cancels the session token.
    /// </summary>
    /// <param name="clock">Clock for timestamp generation.</param>
    public void End(IClock clock)
    {
        // Ending is one-way: a second call, or a call after disposal ended the session, throws
        // rather than overwriting EndedUtc.
        if (Status != GameSessionStatus.Active)
            throw new InvalidOperationException($"Cannot end session in {Status} status");

        var now = clock.UtcNow;
        EndedUtc = now;
        Status = GameSessionStatus.Ended;
        // Stamps the modification with the same instant as EndedUtc so both timestamps agree.
        MarkAsModified(now);
        // Cancel comes last so anything reacting to the token already sees the Ended status and
        // end time.
        _sessionCts.Cancel();
    }
    
    public async ValueTask DisposeAsync()
    {
        // Makes disposal idempotent; repeated calls do nothing after the first.
        if (_disposed) return;
        
        // An active session disposed without End is closed here using the system clock instead of
        // an injected one, and without MarkAsModified; the token is still cancelled.
        if (Status == GameSessionStatus.Active)
        {
            EndedUtc = DateTimeOffset.UtcNow;
            Status = GameSessionStatus.Ended;
            _sessionCts.Cancel();
        }
        
        // After this, reading SessionToken is no longer valid.
        _sessionCts?.Dispose();
        _disposed = true;
        await Task.CompletedTask;
    }
}
