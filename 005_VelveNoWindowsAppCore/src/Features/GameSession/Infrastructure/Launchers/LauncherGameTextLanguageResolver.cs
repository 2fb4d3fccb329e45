/*
 * Resolves a running process to its executable path, then tries the Steam layout and after it the
 * Battle.net layout, each by walking up from the executable's folder. Steam language names go
 * through a fixed table, while Battle.net locale tags are cut to their first two letters. A
 * non-null result from the Steam check ends the search even when it is Unknown. Any exception is
 * logged at debug level and turned into Unknown carrying the exception's type name.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Infrastructure.Launchers;

/// <summary>
/// Reads the game's text language from the files its launcher keeps next to the install: Steam's
/// <c>appmanifest_*.acf</c> (UserConfig "language") for a game under <c>steamapps/common</c>, or
/// Battle.net's <c>.build.info</c> (the "xxXX text?" tag) in the game folder. Local reads only;
/// anything missing or unreadable gives Unknown.
/// </summary>
public sealed class LauncherGameTextLanguageResolver(ILogger<LauncherGameTextLanguageResolver> logger) : IGameTextLanguageResolver
{
    /// <summary>
    /// Matched without case. Several Steam names share a code; for example latam maps to es and
    /// both Chinese names map to zh. A name missing from the table gives a null code, but the raw
    /// name is kept.
    /// </summary>
    private static readonly Dictionary<string, string> SteamLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["english"] = "en", ["french"] = "fr", ["german"] = "de", ["spanish"] = "es", ["latam"] = "es",
        ["italian"] = "it", ["portuguese"] = "pt", ["brazilian"] = "pt", ["russian"] = "ru", ["polish"] = "pl",
        ["japanese"] = "ja", ["koreana"] = "ko", ["schinese"] = "zh", ["tchinese"] = "zh", ["arabic"] = "ar",
        ["turkish"] = "tr", ["dutch"] = "nl",
    };

    public GameTextLanguage ResolveForProcess(int processId)
    {
        try
        {
            string? exe;
            // GetProcessById throws for a process that has exited, and reading MainModule can
            // throw when access is denied. Both end in the catch below. The Process is disposed
            // once its path has been read.
            using (var process = Process.GetProcessById(processId))
            {
                exe = process.MainModule?.FileName;
            }
            if (string.IsNullOrEmpty(exe)) return GameTextLanguage.Unknown("no executable path");
            // The Unknown values that FromSteam and FromBattleNet return are not null. So a
            // matched Steam manifest without a language stops the chain here, and Battle.net is
            // never tried.
            return FromSteam(exe) ?? FromBattleNet(exe) ?? GameTextLanguage.Unknown("no launcher manifest found");
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not resolve the game text language of PID {Pid}", processId);
            return GameTextLanguage.Unknown(ex.GetType().Name);
        }
    }

    internal static GameTextLanguage? FromSteam(string exePath)
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(exePath)!);
        // ...\steamapps\common\<installdir>\...\game.exe
        for (var d = dir; d?.Parent?.Parent is not null; d = d.Parent)
        {
            if (!d.Parent.Name.Equals("common", StringComparison.OrdinalIgnoreCase)
                || !d.Parent.Parent.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) continue;
            // Every manifest in steamapps is read in full. The first whose installdir equals the
            // folder name decides the result; when none matches, the climb goes on and finally
            // returns null.
            foreach (var manifest in d.Parent.Parent.EnumerateFiles("appmanifest_*.acf"))
            {
                var text = File.ReadAllText(manifest.FullName);
                if (!string.Equals(AcfValue(text, "installdir"), d.Name, StringComparison.OrdinalIgnoreCase)) continue;
                var raw = AcfValue(text, "language");
                if (string.IsNullOrEmpty(raw)) return GameTextLanguage.Unknown("steam manifest has no language");
                return new GameTextLanguage(SteamLanguages.GetValueOrDefault(raw), raw, GameLanguageSource.Steam);
            }
        }
        return null;
    }

    internal static GameTextLanguage? FromBattleNet(string exePath)
    {
        // Climbs from the executable's folder up to the drive root, and the first .build.info
        // found decides the result.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(exePath)!); d is not null; d = d.Parent)
        {
            var buildInfo = Path.Combine(d.FullName, ".build.info");
            if (!File.Exists(buildInfo)) continue;
            var match = TextTag.Match(File.ReadAllText(buildInfo));
            if (!match.Success) return GameTextLanguage.Unknown("battle.net build info has no text language");
            var raw = match.Groups[1].Value;
            // The tag regex guarantees four letters, so the slice cannot fail. For "frFR text?"
            // the raw value is frFR and the code is fr.
            return new GameTextLanguage(raw[..2].ToLowerInvariant(), raw, GameLanguageSource.BattleNet);
        }
        return null;
    }

    private static string? AcfValue(string acf, string key)
    {
        // Takes the first "key" followed by whitespace and a quoted value anywhere in the text,
        // whatever section it sits in. The key is matched without case.
        var match = Regex.Match(acf, "\"" + Regex.Escape(key) + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Two lower-case and two upper-case letters, then the literal text " text?"; the question mark
    /// is escaped.
    /// </summary>
    private static readonly Regex TextTag = new(@"\b([a-z]{2}[A-Z]{2}) text\?", RegexOptions.CultureInvariant);
}
