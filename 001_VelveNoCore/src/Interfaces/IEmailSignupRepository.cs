using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces
{
    /// <summary>
    /// Email signups keyed by email address and by token.
    /// </summary>
    public interface IEmailSignupRepository : IRepository<EmailSignup>
    {
        Task<EmailSignup?> GetByEmailAsync(string email);
        /// <summary>
        /// The token identifies a signup without exposing the email address.
        /// </summary>
        Task<EmailSignup?> GetByTokenAsync(Guid token);
        Task<IEnumerable<EmailSignup>> GetActiveSubscriptionsAsync();

        /// <summary>
        /// Records that a person asked to be notified when a product ships: flips
        /// <c>wants_waitlist</c> on, fills in a missing <c>title_key</c>, and stamps
        /// <c>waitlist_requested_at_utc</c>.
        ///
        /// <para>Returns whether that last stamp was <i>written</i>. The first join per email is the
        /// correct "a visitor has been offered the download" bound, and the repeat joins a
        /// curious visitor makes must not move it. Returning the row changed distinguishes
        /// "the first join" from "a join", which is all the caller needs to know.</para>
        /// </summary>
        Task<bool> RecordWaitlistJoinAsync(int emailSignupId, string titleKey);
    }
}
