using VelveNo.Models.Generated;

namespace VelveNo.Core.Features.Coaching.Compute
{
    /// <summary>
    ///   Kills/deaths ingestion from API match analysis responses (or equivalent loaders).
    /// </summary>
    public static class MatchKillsDeaths
    {
        /// <summary>
        ///   Returns <c>(kills, deaths)</c> when both are present and non-negative, otherwise <see langword="null" />.
        /// </summary>
        public static (int Kills, int Deaths)? FromSummary(int? kills, int? deaths)
        {
            // A value is returned only when both are present and zero or more; a negative count on
            // either side drops the pair, so zero deaths still passes through.
            if (kills is < 0 or null || deaths is < 0 or null)
            {
                return null;
            }

            return (kills.Value, deaths.Value);
        }

        /// <summary>Convenience overload mapping a generated analysis summary.</summary>
        public static (int Kills, int Deaths)? FromSummary(MatchAnalysisSummary? summary)
        {
            // A null summary yields null instead of throwing.
            return summary is null ? null : FromSummary(summary.Kills, summary.Deaths);
        }
    }
}
