namespace VelveNo.Core.Domain.Media;

/// <summary>
/// Canonical object-key builder for every media artifact we persist to object storage.
///
/// Layout:
///   matches/{userId}/{matchGuid:N}/raw.mp4
///   matches/{userId}/{matchGuid:N}/input.json
///   matches/{userId}/{matchGuid:N}/thumb.jpg
///   matches/{userId}/{matchGuid:N}/audio_mic.m4a      (optional)
///   matches/{userId}/{matchGuid:N}/audio_voice.m4a    (optional)
///   matches/{userId}/{matchGuid:N}/manifest.json      (optional)
///
/// Keys are lowercase, forward-slash-delimited, and never contain user-supplied
/// path segments directly. Callers always pass validated ints and a Guid.
/// </summary>
public static class MediaObjectKeys
{
    /// <summary>
    /// Every prefix ends in '/', so the ordinal StartsWith checks below cannot match a sibling
    /// folder such as "matchesX/".
    /// </summary>
    public const string MatchesPrefix = "matches/";
    public const string SharesPrefix           = "shares/";
    public const string AnalysisResultsPrefix  = "analysis-results/";
    public const string ProfilesPrefix         = "profiles/";

    /// <summary>
    /// Suffix appended to a live key to form its staging sibling
    /// (<c>{key}.{uploadSessionId:N}.part</c>).
    /// </summary>
    public const string StagingSuffix = ".part";

    /// <summary>
    /// Builds the live (canonical, non-staging) object key for a match role —
    /// <c>matches/{userId}/{matchGuid:N}/{role}.{ext}</c>, with the extension taken
    /// from <see cref="ExtensionForRole"/>.
    /// </summary>
    public static string ForMatchFile(int userId, Guid matchGuid, string role, bool gzip = false)
    {
        var extension = ExtensionForRole(role, gzip);
        // ExtensionForRole lowercases the role as well, so mixed-case roles give an all-lowercase
        // key. Unknown roles fall back to the "bin" extension instead of throwing.
        return $"{MatchesPrefix}{userId}/{matchGuid:N}/{role.ToLowerInvariant()}.{extension}";
    }

    /// <summary>
    /// Builds a versioned object key for a match role that incorporates the upload
    /// session ID:
    ///   matches/{userId}/{matchGuid:N}/{role}.{sessionId:N}.{ext}
    ///
    /// Each upload session writes to a distinct key, which
    /// <see cref="IsKeyOfMatchRole"/> recognises as belonging to the role.
    /// </summary>
    public static string ForMatchFileVersion(
        int userId, Guid matchGuid, string role, Guid uploadSessionId, bool gzip = false)
    {
        var extension = ExtensionForRole(role, gzip);
        // The session id sits between role and extension, so a role containing '.' would break the
        // segment parsing in IsKeyOfMatchRole. Example: input.{sessionId:N}.json.gz.
        return $"{MatchesPrefix}{userId}/{matchGuid:N}/{role.ToLowerInvariant()}.{uploadSessionId:N}.{extension}";
    }

    /// <summary>True for roles that may have both a plain and a gzip rendition of
    /// the same artifact.</summary>
    public static bool RoleHasGzipForm(string role) =>
        role.Equals("input", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every canonical live object key a completed upload of
    /// <paramref name="role"/> can land on — the plain key plus, for roles with a gzip
    /// form (<see cref="RoleHasGzipForm"/>), its <c>.json.gz</c> sibling.
    /// </summary>
    public static IReadOnlyList<string> CanonicalKeysForRole(int userId, Guid matchGuid, string role)
    {
        // Plain key first, then gzip. Only "input" yields two keys, so callers must check both
        // when looking for a completed upload.
        return RoleHasGzipForm(role)
            ? [ForMatchFile(userId, matchGuid, role, gzip: false), ForMatchFile(userId, matchGuid, role, gzip: true)]
            : [ForMatchFile(userId, matchGuid, role, gzip: false)];
    }

    /// <summary>True for any blob key in the canonical gzip wire form.</summary>
    public static bool IsGzipKey(string key) =>
        key.EndsWith(".gz", StringComparison.Ordinal);

    /// <summary>
    /// The game name is only lowercased, not validated, so whatever the caller passes becomes part
    /// of the key.
    /// </summary>
    public static string ForPlayerProfile(int userId, string game)
        => $"{ProfilesPrefix}{userId}/{game.ToLowerInvariant()}.json";

    public static string PlayerProfilesPrefixFor(int userId)
        => $"{ProfilesPrefix}{userId}/";

    /// <summary>
    /// Staging key for the canonical (plain) live key of a match role:
    /// <c>{liveKey}.{uploadSessionId:N}.part</c>.
    /// </summary>
    public static string ForMatchFileStaging(int userId, Guid matchGuid, string role, Guid uploadSessionId)
        => ForMatchFileStaging(ForMatchFile(userId, matchGuid, role, false), uploadSessionId);

    /// <summary>
    /// Staging sibling of an arbitrary live object key:
    /// <c>{liveKey}.{uploadSessionId:N}.part</c>.
    /// </summary>
    public static string ForMatchFileStaging(string liveKey, Guid uploadSessionId)
        => $"{liveKey}.{uploadSessionId:N}{StagingSuffix}";

    /// <summary>
    /// Prefix shared by all staging siblings of a live key.
    /// Example: <c>matches/42/&lt;guid&gt;/raw.mp4.</c>.
    /// </summary>
    public static string StagingPrefixFor(string liveKey)
        => liveKey + ".";

    /// <summary>True when 'key' is a staging key (i.e. ends with the .part marker).</summary>
    public static bool IsStagingKey(string key) =>
        key.EndsWith(StagingSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Staging key for a clip-share upload inside the match folder:
    /// <c>matches/{userId}/{matchGuid:N}/clipshare-{clipId}.{sessionId:N}.part</c>.
    /// </summary>
    public static string ForClipShareStaging(int userId, Guid matchGuid, int clipId, Guid uploadSessionId)
        => $"{MatchesPrefix}{userId}/{matchGuid:N}/clipshare-{clipId}.{uploadSessionId:N}{StagingSuffix}";

    /// <summary>
    /// Parses the upload-session GUID from a staging key
    /// (<c>{liveKey}.{sessionId:N}.part</c>). Returns false for keys that don't end
    /// with the staging marker, or whose last segment before it isn't a 32-char hex
    /// 'N' format GUID.
    /// </summary>
    public static bool TryParseStagingSessionId(string key, out Guid? uploadSessionId)
    {
        uploadSessionId = null;
        if (!IsStagingKey(key)) return false;
        // Strips ".part", so "raw.mp4.{32 hex}.part" becomes "raw.mp4.{32 hex}" and the session id
        // is the text after the last dot.
        var stem = key.AsSpan(0, key.Length - StagingSuffix.Length);
        var lastDot = stem.LastIndexOf('.');
        // A stem with no dot has no session segment and cannot be a staging key.
        if (lastDot < 0) return false;
        var candidate = stem[(lastDot + 1)..];
        // "N" accepts exactly 32 hex digits without hyphens or braces, so a plain extension such
        // as "mp4" is rejected here.
        if (!Guid.TryParseExact(candidate, "N", out var parsed)) return false;
        uploadSessionId = parsed;
        return true;
    }

    /// <summary>
    /// The trailing '/' keeps one render attempt's prefix from matching another's.
    /// </summary>
    public static string ForShareRenditionPrefix(Guid renderAttemptId)
        => $"{SharesPrefix}{renderAttemptId:N}/";

    /// <summary>
    /// hash16 is appended unchecked, so it must not contain '/' or the key leaves the attempt
    /// folder.
    /// </summary>
    public static string ForShareRendition(Guid renderAttemptId, string hash16)
        => ForShareRenditionPrefix(renderAttemptId) + hash16 + ".mp4";

    /// <summary>
    /// File extension for a logical role, with a <c>.gz</c> suffix when
    /// <paramref name="gzip"/> is set and the role has a gzip form. Always lowercase.
    /// </summary>
    public static string ExtensionForRole(string role, bool gzip = false)
    {
        var plain = PlainExtensionForRole(role);
        // gzip is silently ignored for roles without a gzip form, so "raw" stays "mp4" even when
        // gzip is true.
        return gzip && RoleHasGzipForm(role) ? plain + ".gz" : plain;
    }

    /// <summary>Extension for the logical (decompressed) form of a role.</summary>
    private static string PlainExtensionForRole(string role) => role.ToLowerInvariant() switch
    {
        "raw" => "mp4",
        "input" => "json",
        "manifest" => "json",
        "thumb" => "jpg",
        "thumbnail" => "jpg",
        "audio_mic" => "m4a",
        "audio_voice" => "m4a",
        _ => "bin",
    };

    /// <summary>Content-Type for a role, matching <see cref="ExtensionForRole(string,bool)"/>.
    /// A gzip blob is always served as <c>application/gzip</c>.</summary>
    public static string ContentTypeForRole(string role, bool gzip = false)
    {
        // This mirrors ExtensionForRole, so a role that cannot be gzipped never gets the gzip
        // content type.
        if (gzip && RoleHasGzipForm(role))
        {
            return "application/gzip";
        }

        return PlainContentTypeForRole(role);
    }

    /// <summary>Content-Type for the logical (decompressed) form of a role.</summary>
    private static string PlainContentTypeForRole(string role) => role.ToLowerInvariant() switch
    {
        "raw" => "video/mp4",
        "input" => "application/json",
        "manifest" => "application/json",
        "thumb" => "image/jpeg",
        "thumbnail" => "image/jpeg",
        "audio_mic" => "audio/mp4",
        "audio_voice" => "audio/mp4",
        _ => "application/octet-stream",
    };

    /// <summary>True if 'key' is inside the match root folder.</summary>
    public static bool IsMatchKey(string key) =>
        key.StartsWith(MatchesPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The per-match folder prefix — <c>matches/{userId}/{matchGuid:N}/</c>. Always
    /// ends with a separator, so two matches can never share a prefix.
    /// </summary>
    public static string MatchFolderPrefix(int userId, Guid matchGuid)
        => $"{MatchesPrefix}{userId}/{matchGuid:N}/";

    /// <summary>
    /// True iff <paramref name="key"/> is a <b>direct</b> member of the match folder
    /// for <paramref name="matchGuid"/> — i.e. the remainder after the prefix is
    /// a file name, not a nested path.
    /// </summary>
    public static bool IsKeyOfMatch(string? key, int userId, Guid matchGuid)
    {
        // Null or empty input returns false instead of throwing.
        if (string.IsNullOrEmpty(key)) return false;
        var folder = MatchFolderPrefix(userId, matchGuid);
        // A key equal to the folder prefix names the folder itself, not a file.
        if (!key.StartsWith(folder, StringComparison.Ordinal) || key.Length == folder.Length)
            return false;
        // The direct child must be a leaf: a further '/' means a grandchild.
        return key.AsSpan(folder.Length).IndexOfAny(['/', '\\']) < 0;
    }

    /// <summary>
    /// True when <paramref name="key"/> is a direct artifact blob for a specific
    /// match role: one of its canonical keys, or a session-versioned key
    /// <c>{role}.{sessionId:N}.{ext}</c>.
    /// </summary>
    public static bool IsKeyOfMatchRole(string? key, int userId, Guid matchGuid, string role)
    {
        // This also guarantees the key starts with the folder prefix, which the Substring below
        // relies on.
        if (!IsKeyOfMatch(key, userId, matchGuid)) return false;
        var canonicalRoleKeys = CanonicalKeysForRole(userId, matchGuid, role)
            .ToHashSet(StringComparer.Ordinal);
        // Canonical keys are matched exactly and ordinally, so upper-case variants fall through to
        // the versioned parse.
        if (canonicalRoleKeys.Contains(key!)) return true;

        var fileName = key!.Substring(MatchFolderPrefix(userId, matchGuid).Length);
        var segments = fileName.Split('.');
        // A versioned key needs role, session and extension. "input.{id}.json.gz" splits into 4
        // segments, and the tail is rejoined as "json.gz".
        if (segments.Length < 3) return false;

        var parsedRole = segments[0];
        // This is a case-sensitive comparison against the lowercased role, so only keys with a
        // lowercase role name pass.
        if (parsedRole != role.ToLowerInvariant()) return false;
        // Staging keys fail here because their second segment is the extension (e.g. "mp4"), not a
        // GUID.
        if (!Guid.TryParseExact(segments[1], "N", out _)) return false;

        var suffix = string.Join('.', segments.Skip(2));
        return suffix == ExtensionForRole(role) ||
               RoleHasGzipForm(role) && suffix == ExtensionForRole(role, gzip: true);
    }

    /// <summary>True if 'key' is inside the shares folder.</summary>
    public static bool IsShareKey(string key) =>
        key.StartsWith(SharesPrefix, StringComparison.Ordinal);
}
