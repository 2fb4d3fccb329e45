/*
 * Defines the payload sent to the analysis queue, with helpers that normalize map names and match
 * results. Optional members marked with JsonIgnore are left out of the serialized JSON when they
 * are null. LobbyType has no such attribute, so it is still written when null.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace VelveNo.Core.Features.Analysis.Services;

public sealed class AnalysisQueueMessage
{
    public const string TriggerManual = "manual";
    public const string TriggerAuto = "auto";
    public const string TriggerFreeShare = "freeShare";
    public const string PlayerProfileBlobRole = "player_profile";
    public const int MaxMapIdLength = 64;
    public const string MatchResultVictory = "victory";
    public const string MatchResultDefeat = "defeat";

    public static readonly TimeSpan TimeToLive = TimeSpan.FromHours(24);

    /// <summary>
    /// Role names are matched here with the default case-sensitive comparer, while
    /// RequiredBlobRoles ignores case.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedBlobRoles = new HashSet<string> { "raw", "manifest", "input" };

    public static readonly IReadOnlySet<string> RequiredBlobRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "raw", "manifest" };

    public static readonly IReadOnlyList<string> AnalysisUploadRoles = ["raw", "manifest", "input"];

    /// <summary>
    /// Placeholders are checked against the normalized id, so "Unknown Map" becomes "unknown_map"
    /// and is rejected.
    /// </summary>
    private static readonly IReadOnlySet<string> MapIdPlaceholders = new HashSet<string>(StringComparer.Ordinal)
    {
        "unknown", "unknown_map", "none", "null", "n_a",
    };

    /// <summary>
    /// Defaults to 1 whenever a message is built without setting it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public Guid MatchGuid { get; init; }

    public Guid AttemptId { get; init; }

    public string Game { get; init; } = string.Empty;

    public string GameMode { get; init; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModeId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MapId { get; init; }

    public string? LobbyType { get; init; }

    public IReadOnlyDictionary<string, string> Blobs { get; init; } = new Dictionary<string, string>();

    public string Trigger { get; init; } = string.Empty;

    public DateTime RequestedAtUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CoachingBaseline? CoachingBaseline { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CoachingBaseline>? WagerBaselines { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MatchResult { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsHardcore { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModeVariant { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LobbyBots { get; init; }

    /// <summary>
    /// Lowercases the name and keeps only ASCII letters and digits, turning each run of other
    /// characters into one underscore. An underscore is added only between kept characters, so
    /// leading and trailing separators disappear. For example, "  Dust II! " becomes "dust_ii".
    /// Non-ASCII letters count as separators. An empty result, one longer than 64 characters, or a
    /// placeholder returns null.
    /// </summary>
    public static string? NormalizeMapId(string? mapName)
    {
        if (string.IsNullOrWhiteSpace(mapName))
        {
            return null;
        }

        var builder = new StringBuilder(mapName.Length);
        var pendingSeparator = false;
        foreach (var character in mapName.Trim().ToLowerInvariant())
        {
            var isAlphanumeric = character is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (isAlphanumeric)
            {
                if (pendingSeparator && builder.Length > 0)
                {
                    builder.Append('_');
                }

                pendingSeparator = false;
                builder.Append(character);
            }
            else
            {
                pendingSeparator = true;
            }
        }

        var mapId = builder.ToString();
        if (mapId.Length == 0 || mapId.Length > MaxMapIdLength || MapIdPlaceholders.Contains(mapId))
        {
            return null;
        }

        return mapId;
    }

    /// <summary>
    /// Accepts the canonical words and their synonyms in any case with surrounding spaces, so " Won
    /// " gives "victory". Anything else, including a draw, gives null.
    /// </summary>
    public static string? NormalizeMatchResult(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        return stored.Trim().ToLowerInvariant() switch
        {
            MatchResultVictory or "win" or "won" => MatchResultVictory,
            MatchResultDefeat or "loss" or "lost" => MatchResultDefeat,
            _ => null,
        };
    }
}
