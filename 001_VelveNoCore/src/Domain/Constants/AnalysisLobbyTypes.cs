namespace VelveNo.Core.Domain.Constants;

/// <summary>
/// The lobby-type values the analyzer understands.
/// </summary>
public static class AnalysisLobbyTypes
{
    /// <summary>
    /// CdlPrivateMatch is deliberately absent from this list, and Normalize never returns it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Multiplayer,
        RankedPlay,
        PrivateMatch
    ];

    public const string Multiplayer = "multiplayer";
    public const string RankedPlay = "ranked_play";
    public const string PrivateMatch = "private_match";
    /// <summary>
    /// Not produced by Normalize; raw "cdl_private_match" maps to null there.
    /// </summary>
    public const string CdlPrivateMatch = "cdl_private_match";

    /// <summary>
    /// Normalises raw lobby-detection output onto one of the three categories the analyzer understands.
    /// </summary>
    /// <remarks>
    /// Detection code emits raw text such as <c>"Custom Game"</c>, <c>"Ranked Play"</c>, and
    /// <c>"MULTIPLAYER"</c>. When a value does not map onto a category this returns <c>null</c>,
    /// and a null category is an instruction to omit the field — never to guess one. Emitting the
    /// wrong category would assert a false match context, which is exactly the corruption this
    /// normalisation exists to prevent.
    /// </remarks>
    public static string? Normalize(string? rawLobbyType)
    {
        if (string.IsNullOrWhiteSpace(rawLobbyType))
        {
            return null;
        }

        // Two forms are tried: underscored keeps word boundaries ("Ranked Play" becomes
        // "ranked_play"), while compact drops them ("RANKED-PLAY" becomes "rankedplay"), so either
        // spelling matches.
        var raw = rawLobbyType.Trim().ToLowerInvariant();
        var underscored = raw.Replace('-', '_').Replace(' ', '_');
        var compact = Compact(rawLobbyType);

        // Arms are tested top to bottom; anything unmatched, including "cdl_private_match", falls
        // through to null.
        return (underscored, compact) switch
        {
            (Multiplayer or "mp", _) or (_, Multiplayer or "mp") => Multiplayer,
            (RankedPlay or "ranked", _) or (_, "rankedplay" or "ranked") => RankedPlay,
            ("custom_game" or "custom" or PrivateMatch or "private", _)
                or (_, "customgame" or "custom" or "privatematch" or "private") => PrivateMatch,
            _ => null,
        };
    }

    /// <summary>Strips separators so <c>"CUSTOM-GAME"</c> and <c>"Custom Game"</c> compare equal.</summary>
    public static string Compact(string value) =>
        new(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
