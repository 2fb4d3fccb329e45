using VelveNo.Models.DTO.GameStats;

namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Outcome of sharing a clip: either the matching clip was not in the caller's catalogue,
    /// or it was found and either shared or refused by a gate the plan lacks, with the
    /// refusal's code and detail.
    /// </summary>
    public sealed record ClipShareOutcome(ShareMatchResponse? Share, string? RefusalCode, string? RefusalDetail, bool ClipFound)
    {
        /// <summary>
        /// ClipFound is true and both refusal fields are null, so a non-null Share alone marks
        /// success.
        /// </summary>
        public static ClipShareOutcome Shared(ShareMatchResponse share) => new(share, null, null, true);
        /// <summary>
        /// All fields are null and ClipFound is false, which is the only state that means the clip
        /// was missing.
        /// </summary>
        public static ClipShareOutcome NotFound() => new(null, null, null, false);
        /// <summary>
        /// Share stays null while ClipFound is true, which separates a refusal from a missing clip.
        /// </summary>
        public static ClipShareOutcome Refused(string code, string detail) => new(null, code, detail, true);
    }
}
