/*
 * Replaces a match's weapon stat rows as one whole set.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IMatchWeaponStatRepository
{
    Task ReplaceForMatchAsync(int matchId, IReadOnlyCollection<MatchWeaponStat> rows);
}
