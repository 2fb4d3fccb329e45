/*
 * String constants for cohort levels: band, tier, game, and all ranks.
 */
namespace VelveNo.Core.Features.Coaching.Compute;

public static class CohortLevels
{
    public const string Band = "band";
    public const string Tier = "tier";
    public const string Game = "game";
    public const string AllRanks = "all";
}
