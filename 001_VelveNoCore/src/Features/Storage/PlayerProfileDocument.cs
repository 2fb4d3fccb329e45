using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelveNo.Core.Features.Storage;

/// <summary>
/// Pure rules on the player profile document the desktop caches per game - view and
/// validate it. The
/// desktop stores the profile on every successful analysis (same policies as the
/// match cache: per account per game, bounded) so the local benchmarking engine runs
/// user-context-free; the record content stays the backend's (VelveNo.Logic.Profile.
/// BenchmarkProfile) - this type never assumes a field's contents, it only proves the
/// document's shape and keeps the whole document verbatim.
/// </summary>
public static class PlayerProfileDocument
{
    /// <summary>
    /// The lowest profile document schema this build accepts. Documents below this, or
    /// without an integer schema, are rejected outright.
    /// </summary>
    public const int MinSchema = 1;

    /// <summary>
    /// The record's backend kind marker (VelveNo.Logic.Profile.ProfileRecord.Kind).
    /// </summary>
    public const string Kind = "velveno.playerProfile";

    /// <summary>
    /// Cap on the stored document, per account per game - the same bound as the match
    /// cache, plus headroom for the EWMA block. A profile analysis overflows it (the
    /// stat_stream and h_* series collapse to their prefix and summary): the local
    /// engine cannot prove the cohort gates or cut the motor-noise bands without
    /// stat_stream, and the server-profile comparison already carries the nuance - so
    /// an overflowing profile is rejected and the next analysis stores it again.
    /// </summary>
    public const int MaxBytes = 32768;

    /// <summary>
    /// updated_from_match cap: match GUIDs are 36 characters; the cap leaves room for
    /// schema evolution without accepting an unbounded string.
    /// </summary>
    public const int MaxUpdatedFromMatchLength = 64;

    /// <summary>
    /// A lower-case letter or digit first, then up to 48 letters, digits or hyphens, so 1 to 49
    /// characters. Upper case, underscores and a leading hyphen never match.
    /// </summary>
    private static readonly Regex GameIdPattern = new(@"^[a-z0-9][a-z0-9-]{0,48}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether the game id is storable: a lower-case slug of bounded length. A profile
    /// can only arrive with an analysis, so an unknown game is already unreachable in
    /// practice; the gate is defence in depth.
    /// </summary>
    public static bool IsStorableGameId(string? game) =>
        game is not null && GameIdPattern.IsMatch(game);

    /// <summary>
    /// Parses and validates the profile JSON off the analyze/status wire. Rejects
    /// non-objects, documents over the size cap, documents on an older or missing
    /// schema, a kind that is not the backend's, and a title that does not match the
    /// game the match was analysed under - the caller has already proved the game by
    /// its own rules and the profile must belong to it. Returns null with a reason
    /// code for the structured log; the verbatim document (trimmed) is carried on
    /// success so the stored shape is exactly what the backend sent.
    /// </summary>
    public static Parsed? TryParse(JsonElement profile, string game, out string? rejectReason)
    {
        // Cleared first so every success path leaves the out parameter null; each rejection sets
        // it just before returning null.
        rejectReason = null;
        if (profile.ValueKind != JsonValueKind.Object)
        {
            rejectReason = $"not a JSON object ({profile.ValueKind})";
            return null;
        }

        // GetRawText returns this element's text alone, without the whitespace around it, which is
        // the trimmed document stored verbatim.
        var raw = profile.GetRawText();
        // The cap counts UTF-8 bytes, not characters. Non-ASCII text can pass a character count
        // and still exceed 32768 bytes.
        var sizeBytes = System.Text.Encoding.UTF8.GetByteCount(raw);
        // The size check runs before any field lookup, so an oversized document is rejected on
        // size even when its schema or kind is also wrong.
        if (sizeBytes > MaxBytes)
        {
            rejectReason = $"{sizeBytes} bytes is over the {MaxBytes}-byte cap";
            return null;
        }
        // TryGetInt32 fails on a fractional or out-of-range number, so 1.5 or 2^40 is rejected
        // along with a quoted "2".
        if (!profile.TryGetProperty("schema", out var schemaElement) ||
            schemaElement.ValueKind != JsonValueKind.Number ||
            !schemaElement.TryGetInt32(out var schema) ||
            schema < MinSchema)
        {
            rejectReason = "schema is not an integer >= 1";
            return null;
        }

        if (!profile.TryGetProperty("kind", out var kindElement) ||
            kindElement.ValueKind != JsonValueKind.String ||
            kindElement.GetString() != Kind)
        {
            rejectReason = $"kind is not {Kind}";
            return null;
        }

        // Ordinal and case-sensitive: a title of "Game" never matches a game id of "game".
        if (!profile.TryGetProperty("title", out var titleElement) ||
            titleElement.ValueKind != JsonValueKind.String ||
            !string.Equals(titleElement.GetString(), game, StringComparison.Ordinal))
        {
            rejectReason = "title does not match the match's game";
            return null;
        }

        // A whitespace-only string is treated as missing; the length cap is measured in UTF-16
        // characters, 64 at most.
        if (!profile.TryGetProperty("updatedFromMatch", out var fromMatchElement) ||
            fromMatchElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(fromMatchElement.GetString()) ||
            fromMatchElement.GetString()!.Length > MaxUpdatedFromMatchLength)
        {
            rejectReason = "updatedFromMatch is missing or not a short string";
            return null;
        }

        // matchesSeen and updatedAt are optional. A missing or malformed value becomes null and
        // never rejects the document.
        int? seen = profile.TryGetProperty("matchesSeen", out var seenElement) &&
                    seenElement.ValueKind == JsonValueKind.Number &&
                    seenElement.TryGetInt32(out var seenValue)
            ? seenValue
            : null;
        // An offset-less timestamp is read as UTC, and one that carries an offset is converted to
        // UTC, so the stored value is always UTC.
        DateTime? updatedAt = profile.TryGetProperty("updatedAt", out var updatedAtElement) &&
                              updatedAtElement.ValueKind == JsonValueKind.String &&
                              DateTimeOffset.TryParse(updatedAtElement.GetString(), CultureInfo.InvariantCulture,
                                  DateTimeStyles.AssumeUniversal, out var updatedAtValue)
            ? updatedAtValue.UtcDateTime
            : null;

        // GetString is safe to dereference here because the updatedFromMatch check above already
        // proved a non-blank string.
        return new Parsed(raw, sizeBytes, schema, fromMatchElement.GetString()!, seen, updatedAt);
    }

    /// <summary>
    /// A validated profile ready to store: the trimmed raw document verbatim plus the
    /// handful of fields the cache keeps as columns for the account-deletion summary's
    /// inventory. The engine's schema-2 inputs (suppressed bands, the client
    /// distributions summary) arrive inside Json untouched; k, alpha, cohort_bounds and
    /// version are never stored or re-derived here.
    /// </summary>
    public sealed record Parsed(
        string Json,
        int SizeBytes,
        int Schema,
        string UpdatedFromMatch,
        int? MatchesSeen,
        DateTime? UpdatedAtUtc);
}
