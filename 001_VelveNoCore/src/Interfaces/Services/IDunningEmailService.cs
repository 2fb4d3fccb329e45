namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Kinds follow the dunning sequence, ending with Recovered once payment succeeds.
/// </summary>
public enum DunningEmailKind
{
    PaymentFailed,
    RetryReminder,
    FinalNotice,
    Recovered
}

/// <summary>
/// Transactional emails between a failed payment and the grace downgrade.
/// </summary>
public interface IDunningEmailService
{
    /// <summary>
    /// Nullable plan name, grace end, episode and user id let a send go out when those are unknown.
    /// </summary>
    Task SendAsync(
        DunningEmailKind kind,
        string toEmail,
        string displayName,
        string? planDisplayName,
        DateTime? graceEndsAtUtc,
        Guid? dunningEpisodeId,
        int? userId,
        CancellationToken cancellationToken = default);
}
