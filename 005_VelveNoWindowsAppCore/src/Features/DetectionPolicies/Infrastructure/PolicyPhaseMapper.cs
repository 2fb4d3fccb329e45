/*
 * Translates between free-form policy phase text and the GamePhase enum. TryParse normalizes the
 * input and looks it up in one case-insensitive table, and Parse wraps it with an exception.
 * ToCanonicalString writes snake_case names that TryParse maps back to the same value.
 */
using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Shared mapper between policy DSL phase strings and gRPC GamePhase enum.
/// </summary>
internal static class PolicyPhaseMapper
{
    /// <summary>
    /// Keys ignore case, and both snake_case and joined forms are listed, so "InMatch" (lowered to
    /// "inmatch") and "in match" (turned into "in_match") both resolve.
    /// </summary>
    private static readonly Dictionary<string, GamePhase> PhaseMap = new(StringComparer.OrdinalIgnoreCase)
    {
        // Canonical contract values
        ["match_starting"] = GamePhase.MatchStarting,
        ["in_match"] = GamePhase.InMatch,
        ["match_ending"] = GamePhase.MatchEnding,
        ["in_lobby"] = GamePhase.InLobby,
        ["in_menus"] = GamePhase.InMenus,
        ["not_in_game"] = GamePhase.NotInGame,
        ["matchstarting"] = GamePhase.MatchStarting,
        ["inmatch"] = GamePhase.InMatch,
        ["matchending"] = GamePhase.MatchEnding,
        ["inlobby"] = GamePhase.InLobby,
        ["inmenus"] = GamePhase.InMenus,
        ["notingame"] = GamePhase.NotInGame,
        ["unspecified"] = GamePhase.Unspecified,

        // Base policy aliases
        ["pre_match"] = GamePhase.MatchStarting,
        ["post_match"] = GamePhase.MatchEnding,
        ["pre-match"] = GamePhase.MatchStarting,
        ["post-match"] = GamePhase.MatchEnding,
        ["lobby"] = GamePhase.InLobby,
        ["menus"] = GamePhase.InMenus,
        ["menu"] = GamePhase.InMenus,
        ["starting"] = GamePhase.MatchStarting,
        ["ending"] = GamePhase.MatchEnding,
        ["active"] = GamePhase.InMatch,
        ["gameplay"] = GamePhase.InMatch
    };

    public static bool TryParse(string phase, out GamePhase result)
    {
        // Preset so that blank input reports Unspecified; a failed lookup instead leaves the
        // enum's default value.
        result = GamePhase.Unspecified;
        if (string.IsNullOrWhiteSpace(phase))
        {
            return false;
        }

        // For example, " Pre-Match " becomes "pre_match", which maps to MatchStarting.
        var normalized = phase.Trim()
            .Replace('-', '_')
            .Replace(' ', '_')
            .ToLowerInvariant();

        return PhaseMap.TryGetValue(normalized, out result);
    }

    public static GamePhase Parse(string phase, string context = "phase")
    {
        if (TryParse(phase, out var result))
        {
            return result;
        }

        // context only labels the message, so callers can name the field that held the bad text.
        throw new ArgumentException($"Unknown {context} value: '{phase}'");
    }

    public static string ToCanonicalString(GamePhase phase)
    {
        // Values without their own arm fall back to the lowercased enum name, so Unspecified
        // yields "unspecified", which the table maps back.
        return phase switch
        {
            GamePhase.MatchStarting => "match_starting",
            GamePhase.InMatch => "in_match",
            GamePhase.MatchEnding => "match_ending",
            GamePhase.InLobby => "in_lobby",
            GamePhase.InMenus => "in_menus",
            GamePhase.NotInGame => "not_in_game",
            _ => phase.ToString().ToLowerInvariant()
        };
    }
}
