/*
 * Reads analysis lobby catalog entries for a game, or one entry by game and lobby type id.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IAnalysisLobbyCatalogRepository
{
    Task<IReadOnlyList<AnalysisLobbyCatalog>> GetByGameAsync(string game);
    Task<AnalysisLobbyCatalog?> GetAsync(string game, string lobbyTypeId);
}
