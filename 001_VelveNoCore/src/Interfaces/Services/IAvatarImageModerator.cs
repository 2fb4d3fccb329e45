namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>How an avatar upload fared: accepted, rejected with a specific reason, or no verdict obtained.</summary>
    public enum AvatarImageRejectionReason
    {
        /// <summary>Not a rejection - the image is fine.</summary>
        None,

        /// <summary>Over the configured byte ceiling.</summary>
        TooLarge,

        /// <summary>Bytes that can't be decoded as an image at all.</summary>
        UnrecognizedFormat,

        /// <summary>Readable image, but blocked on what it depicts.</summary>
        ContentSafety,

        /// <summary>The moderator couldn't reach a verdict. Distinct from <see cref="ContentSafety"/>.</summary>
        ModerationUnavailable,
    }

    /// <summary>
    /// Rejection detail travels in the result; ModerationUnavailable must not be treated as a
    /// content verdict.
    /// </summary>
    public interface IAvatarImageModerator
    {
        /// <summary>
        /// Takes raw uploaded bytes, so size and format checks precede any content check.
        /// </summary>
        Task<AvatarImageModerationResult> EvaluateAsync(byte[] imageBytes, CancellationToken ct = default);
    }
}
