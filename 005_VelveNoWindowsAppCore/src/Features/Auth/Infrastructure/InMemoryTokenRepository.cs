/*
 * Keeps at most one AuthenticatedUser in memory behind a lock and returns outcomes as
 * already-completed Result tasks. Storing a user replaces any previous one. Reading fails when no
 * user is stored or when the stored token has expired by the injected clock. Clearing drops the
 * stored user.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Auth.Infrastructure;

/// <summary>
/// In-memory implementation of token repository for testing and development.
/// Not suitable for production use as tokens are not persisted.
/// </summary>
public class InMemoryTokenRepository : ITokenRepository
{
    /// <summary>
    /// This is the only shared state, and every read and write of it happens under _lock.
    /// </summary>
    private AuthenticatedUser? _currentUser;
    private readonly IClock _clock;
    private readonly object _lock = new();

    public InMemoryTokenRepository(IClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public Task<Result> StoreUserAsync(AuthenticatedUser user, CancellationToken cancellationToken = default)
    {
        if (user == null)
        {
            return Task.FromResult(Result.Failure("User cannot be null"));
        }

        lock (_lock)
        {
            _currentUser = user;
        }

        return Task.FromResult(Result.Success());
    }

    public Task<Result<AuthenticatedUser>> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // None of the methods observe the cancellation tokens.
            if (_currentUser == null)
            {
                return Task.FromResult(Result.Failure<AuthenticatedUser>("No user stored"));
            }

            // An expired user is not removed here. It stays stored and keeps failing reads until
            // StoreUserAsync replaces it or ClearUserAsync runs.
            if (_currentUser.IsTokenExpired(_clock))
            {
                return Task.FromResult(Result.Failure<AuthenticatedUser>("Token expired"));
            }

            return Task.FromResult(Result.Success(_currentUser));
        }
    }

    public Task<Result> ClearUserAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _currentUser = null;
        }

        return Task.FromResult(Result.Success());
    }
}
