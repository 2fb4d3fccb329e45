/*
 * Pairs an optional normalized language code and raw value with their source, and maps both to
 * lowercase strings that fall back to "unknown".
 */
namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

/// <summary>
/// Normalized/raw game text language pair.
/// </summary>
public sealed record GameTextLanguage(
    string? Code,
    string? Raw,
    GameLanguageSource Source,
    string? Note = null)
{
    public const string UnknownValue = "unknown";

    public static GameTextLanguage Unknown(string note) => new(null, null, GameLanguageSource.Unknown, note);

    /// <summary>
    /// Any source other than Steam and BattleNet, including Unknown, maps to "unknown".
    /// </summary>
    public string SourceName => Source switch
    {
        GameLanguageSource.Steam => "steam",
        GameLanguageSource.BattleNet => "battlenet",
        _ => UnknownValue
    };

    public string TagValue => Code ?? UnknownValue;
}
