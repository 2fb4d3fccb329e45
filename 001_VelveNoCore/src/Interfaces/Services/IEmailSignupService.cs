/*
 * Email-list contract: subscribing reports one of the signup outcomes, unsubscribing goes by a
 * guid token and returns a bool and string pair, and signups can be read back by email or as the
 * active set.
 */
using VelveNo.Core.Marketing;
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Services
{
    public enum EmailSignupOutcome
    {
        Subscribed,
        Reactivated,
        AlreadySubscribed,
        InvalidEmail,
        Failed,
        Recorded,
    }

    public enum EmailSubmissionState
    {
        Pending,
        Accepted,
        Failed,
        Unknown,
        Suppressed,
    }

    public interface IEmailSignupService
    {
        /// <summary>
        /// Newsletter opt-in defaults to true and user id and attribution default to null, so a
        /// caller may pass only email, source and IP.
        /// </summary>
        Task<EmailSignupResult> SubscribeAsync(string email, string source, string ipAddress, int? userId = null,
            bool subscribeToNewsletter = true, SignupAttribution? attribution = null);
        Task<(bool, string)> UnsubscribeAsync(Guid token);
        Task<IEnumerable<EmailSignup>> GetActiveSubscriptionsAsync();
        Task<EmailSignup> GetByEmailAsync(string email);
    }
}
