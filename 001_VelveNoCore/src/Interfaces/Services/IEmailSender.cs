namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Transactional mail over the configured provider.
    /// </summary>
    public interface IEmailSender
    {
        /// <summary>
        /// Failures come back in the result rather than only as exceptions.
        /// </summary>
        Task<EmailSendResult> SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
    }
}
