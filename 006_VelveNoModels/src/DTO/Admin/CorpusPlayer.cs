using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace VelveNo.Models.DTO.Admin;

/// <summary>
/// One occurrence of a (player, tier) in the corpus, with optional evidence for that player.
/// </summary>
public sealed record CorpusPlayerRequest(
    [property: Required] string Game,
    [property: Required] string TierId,
    JsonElement? Evidence);

/// <summary>Which account a corpus occurrence resolved to, and whether it was newly created.</summary>
public sealed record CorpusPlayerResponse(
    string PlayerKey,
    Guid UserGuid,
    string Game,
    string TierId,
    bool Created);
