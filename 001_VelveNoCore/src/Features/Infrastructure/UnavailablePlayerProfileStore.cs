using System.Text.Json;
using VelveNo.Core.Features.Analysis.Services;

namespace VelveNo.Core.Features.Infrastructure;

/// <summary>
/// The resolver fallback when no player-profile store is configured for this host.
/// The store's only production consumer is the account-delete attestation,
/// which runs in the VelveNo.Api host - the one host wired to the configured media
/// bucket and the server-held benchmark salt. Any other in-process account-delete driver
/// (desktop Tools subcommand, test) resolves this no-op instead, so a blob that would be
/// missed by the hosted attestation fails LOUDLY rather than deleting silently: the
/// attestation stays the health signal.
/// </summary>
public sealed class UnavailablePlayerProfileStore : IPlayerProfileStore
{
    /// <summary>
    /// Every member throws this same message instead of returning an empty result, so a caller
    /// outside the API host cannot take a zero count or a null blob name as success.
    /// </summary>
    private const string Message =
        "Player profile storage is not configured in this host; run account deletion " +
        "through the API, where the media bucket is configured.";

    /// <summary>
    /// Expression-bodied throw: the exception escapes synchronously at the call, before any Task
    /// exists, rather than as a faulted task.
    /// </summary>
    public Task<PlayerProfileStoreOutcome> StoreFromResultsAsync(
        int userId,
        string game,
        JsonElement profile,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException(Message);

    public Task<string?> GetBlobNameForJobAsync(int userId, string game, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(Message);

    /// <summary>
    /// Any value returned here would read as a completed deletion, so it throws instead.
    /// </summary>
    public Task<int> DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(Message);
}
