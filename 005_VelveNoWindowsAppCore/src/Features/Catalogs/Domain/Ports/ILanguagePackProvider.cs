namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

/// <summary>
/// Port describing a language pack available to the app, game-neutral.
/// </summary>
/// <remarks>
/// Lifetime: singleton-ish (held by the localization subsystem for the lifetime of the app).
/// Subscribers register for <see cref="PacksChanged"/> to react to bundle additions when a new
/// pack lands on the CDN. The pack list is held in memory; per-game download URLs are minted at
/// the resolver and not on this interface.
/// </remarks>
public interface ILanguagePackProvider
{
    /// <summary>
    /// Gets the locale IDs that have been successfully loaded into the provider for the specified game.
    /// </summary>
    IReadOnlyList<LoadedLanguagePack> GetPacks(string gameId);

    /// <summary>
    /// Event raised when the underlying bundle changes (e.g., after background updates).
    /// </summary>
    event EventHandler<LanguagePacksChangedEventArgs>? PacksChanged;
}
