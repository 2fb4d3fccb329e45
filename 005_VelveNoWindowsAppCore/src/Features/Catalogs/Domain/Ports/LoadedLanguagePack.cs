using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

/// <summary>
/// A parsed language pack with where it came from: its source, origin (resource name or file
/// path) and the SHA-256 hex of its raw bytes.
/// </summary>
public sealed record LoadedLanguagePack(LanguagePack Pack, ContentSource Source, string Origin, string ContentHash);

/// <summary>
/// Raised when language packs change; a null game id means every game's packs may have changed.
/// </summary>
public sealed class LanguagePacksChangedEventArgs(string? gameId) : EventArgs
{
    public string? GameId { get; } = gameId;

    public bool Concerns(string gameId) =>
        GameId is null || string.Equals(GameId, gameId, StringComparison.OrdinalIgnoreCase);
}
