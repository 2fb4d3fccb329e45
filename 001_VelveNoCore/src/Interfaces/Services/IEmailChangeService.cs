/*
 * Declares the email-change flow as two outcome enums and a service contract. A user fetches,
 * requests, resends or cancels a pending change by user id, and the request and resend calls
 * report a request outcome.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Services
{
    public enum EmailChangeRequestOutcome
    {
        Sent,
        Unchanged,
        AddressTaken,
        Throttled,
        NothingPending,
        Failed,
    }

    public enum EmailChangeConfirmOutcome
    {
        Changed,
        Invalid,
        Expired,
        Used,
        AddressTaken,
        Failed,
    }

    public interface IEmailChangeService
    {
        Task<PendingEmailChangeInfo> GetPendingAsync(int userId, CancellationToken cancellationToken = default);
        Task<EmailChangeRequestResult> RequestAsync(int userId, string newEmail, CancellationToken cancellationToken = default);
        Task<EmailChangeRequestResult> ResendAsync(int userId, CancellationToken cancellationToken = default);
        Task CancelAsync(int userId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes only the token and no user id, so the token must identify the pending change; the
        /// result may carry the email.
        /// </summary>
        Task<EmailChangeConfirmResult> ConfirmAsync(string token, CancellationToken cancellationToken = default);
    }
}
