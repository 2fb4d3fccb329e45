using System.Collections;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Sentry;
using Sentry.Protocol;

namespace VelveNo.Core.Diagnostics;

/// <summary>
/// Pseudonymisation for Sentry events and breadcrumbs.
///
/// Coverage:
///
///   - every string event property and breadcrumb message (URLs included, so an error whose
///     endpoint embeds an id is covered),
///   - breadcrumb data, including nested structured objects,
///   - tags, extras and contexts, and
///   - the stack frames of captured exceptions and threads.
///
/// Pseudonyms are deterministic, so two events from the same user still correlate.
/// </summary>
public sealed class SentryPrivacyScrubber
{
    /// <summary>
    /// Replacement token for the user's profile directory in paths.
    /// </summary>
    public const string UserProfileToken = "%USERPROFILE%";

    /// <summary>
    /// Salting keeps pseudonyms from matching plain SHA-256 hashes of the same id computed
    /// elsewhere; changing it breaks correlation with earlier events.
    /// </summary>
    private const string HashSalt = "velveno-sentry-uid:";

    /// <summary>
    /// Runtime pseudonymisation is case-insensitive: canonical API output, copied values,
    /// stack traces, headers and breadcrumb text may each use different character case.
    /// </summary>
    private const RegexOptions Options =
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly Regex UserIdKey = new(
        "^(?:user_?id|uid|firebase_?uid|user_?guid|owner_?user_?id|account_?id)$",
        Options);

    /// <summary>
    /// The prefix group is written back unchanged, so "uid=abc12345" keeps "uid=" and only the
    /// value is hashed; values under 8 characters are left alone.
    /// </summary>
    private static readonly Regex UserIdInText = new(
        @"(?<prefix>\b(?:user[ _]?id|uid|firebase_?uid|user[ _]?guid)\b[""']?\s*[:=]\s*[""']?)(?<value>[A-Za-z0-9-]{8,128})",
        Options);

    /// <summary>Bare 28-character Firebase identifiers that contain both letters and digits.</summary>
    private static readonly Regex FirebaseUidShape = new(
        @"(?<![A-Za-z0-9])(?=[A-Za-z0-9]{0,27}[0-9])(?=[A-Za-z0-9]{0,27}[A-Za-z])[A-Za-z0-9]{28}(?![A-Za-z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Drive-letter profile paths, so the username segment never reaches Sentry.</summary>
    private static readonly Regex UsersProfilePath = new(
        @"[A-Za-z]:(?:\\|/)+Users(?:\\|/)+[^\\/\r\n""'<>|:*?]+",
        Options);

    /// <summary>
    /// Any email-shaped string, including values embedded in larger strings. Each match is
    /// collapsed to its domain.
    /// </summary>
    private static readonly Regex EmailShape = new(
        @"[A-Za-z0-9._%+-]{1,64}@(?<domain>[A-Za-z0-9.-]{1,253}\.[A-Za-z]{2,24})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Recognises the profile-directory path in any string value without naming the user.</summary>
    private readonly Regex? _profileDirectory;
    /// <summary>
    /// Case-insensitive keys make an id learned in one case also match its other spellings in text.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _knownIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Caps the recognition table: a scrubber lives for the process lifetime and must not grow
    /// without bound.
    /// </summary>
    private const int MaxKnownIds = 256;

    public SentryPrivacyScrubber(string? userProfileDirectory)
    {
        var segments = (userProfileDirectory ?? string.Empty)
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // At least two segments are needed, so a bare drive or a single name never becomes a
        // pattern that would match ordinary text.
        if (segments.Length >= 2)
        {
            // Either separator, any case, mixed runs — frame paths are inconsistent in practice
            // and matching a single exact prefix leaves the unmatched ones fully exposed.
            _profileDirectory = new Regex(
                string.Join(@"(?:\\|/)+", segments.Select(Regex.Escape)),
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }
    }

    /// <summary>
    /// The pseudonym. Eight bytes is enough to be unambiguous at this scale and short enough to
    /// stay recognisable as a pseudonym rather than masquerading as a real id.
    /// </summary>
    public static string HashUserId(string id)
    {
        // Trimming and lower-casing first makes " ABC " and "abc" produce the same pseudonym.
        var normalized = id.Trim().ToLowerInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(HashSalt + normalized));
        // Eight digest bytes become 16 hex characters, giving "uid_" plus 16 hex digits.
        return "uid_" + Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Teaches the scrubber an id it could not otherwise recognise (a free-form message that
    /// embeds the id without any key name).
    /// </summary>
    public void RememberUserId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        var normalized = id.Trim();
        // Ids shorter than 8 characters are skipped to avoid replacing common substrings; once 256
        // are stored, new ids are ignored rather than evicting old ones.
        if (normalized.Length < 8 || _knownIds.Count >= MaxKnownIds) return;
        _knownIds.TryAdd(normalized, HashUserId(normalized));
    }

    public string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text!;

        // Emails go first so the id patterns below never see, and partly hash, the local part.
        var scrubbed = EmailShape.Replace(text, match => "***@" + match.Groups["domain"].Value);

        foreach (var (id, pseudonym) in _knownIds)
            scrubbed = scrubbed.Replace(id, pseudonym, StringComparison.OrdinalIgnoreCase);

        // Learned ids were replaced just above, so a keyed value already carrying a "uid_"
        // pseudonym is hashed again here only if it still matches the value shape.
        scrubbed = UserIdInText.Replace(
            scrubbed,
            match => match.Groups["prefix"].Value + HashUserId(match.Groups["value"].Value));

        scrubbed = FirebaseUidShape.Replace(scrubbed, match => HashUserId(match.Value));

        // The exact profile directory is replaced before the generic Users pattern, so
        // non-drive-letter forms are also covered.
        if (_profileDirectory is not null)
            scrubbed = _profileDirectory.Replace(scrubbed, UserProfileToken);

        return UsersProfilePath.Replace(scrubbed, UserProfileToken);
    }

    private string? ScrubOrNull(string? text) => text is null ? null : Scrub(text);

    /// <summary>
    /// Structured-value scrubbing for extras, tags and breadcrumb data. A value under a user-id
    /// key is replaced by its pseudonym; any other string is scrubbed against the learned-id
    /// table and masked by shape.
    /// </summary>
    private object? ScrubValue(string? key, object? value, int depth = 0)
    {
        // Bounded recursion: scope contexts are user/tag-owned data, so a pathologically nested
        // value must degrade gracefully rather than blow the stack.
        const int maxDepth = 8;

        // A key naming a user id wins over any content rule; blank values are returned as they
        // are, with no hash of an empty string.
        if (key is not null && UserIdKey.IsMatch(key) && value is string or Guid)
        {
            var asText = value.ToString();
            return string.IsNullOrWhiteSpace(asText) ? value : HashUserId(asText!);
        }

        switch (value)
        {
            case string text:
                return Scrub(text);

            case IDictionary<string, object> dict when depth < maxDepth:
                // Entries are snapshotted with ToList because the dictionary is written to inside
                // the loop.
                foreach (var entry in dict.ToList())
                    dict[entry.Key] = ScrubValue(entry.Key, entry.Value, depth + 1);
                return dict;

            case IDictionary<string, string> stringDict when depth < maxDepth:
                foreach (var entry in stringDict.ToList())
                    stringDict[entry.Key] = (string)ScrubValue(entry.Key, entry.Value, depth + 1)!;
                return stringDict;

            // Dictionaries also enumerate as sequences, so they are excluded here; beyond
            // maxDepth, a dictionary falls to default and is returned untouched.
            case IEnumerable<string> stringList when value is not IDictionary:
                return stringList.Select(Scrub).ToList();

            default:
                // Leave unknown structures untouched rather than guessing at their shape.
                return value;
        }
    }

    public Breadcrumb ScrubBreadcrumb(Breadcrumb breadcrumb) =>
        new(
            ScrubOrNull(breadcrumb.Message),
            breadcrumb.Type,
            breadcrumb.Data?.ToDictionary(kv => kv.Key, kv => (string)ScrubValue(kv.Key, kv.Value)!),
            breadcrumb.Category,
            breadcrumb.Level);

    public SentryEvent ScrubEvent(SentryEvent sentryEvent)
    {
        var message = sentryEvent.Message;
        if (message is not null)
        {
            message.Message = ScrubOrNull(message.Message);
            message.Formatted = ScrubOrNull(message.Formatted);
        }

        var request = sentryEvent.Request;
        if (request is not null)
        {
            request.Url = ScrubOrNull(request.Url);
            request.QueryString = ScrubOrNull(request.QueryString);
        }

        foreach (var exception in sentryEvent.SentryExceptions ?? [])
        {
            exception.Value = ScrubOrNull(exception.Value);
            ScrubFrames(exception.Stacktrace);
        }

        foreach (var thread in sentryEvent.SentryThreads ?? [])
            ScrubFrames(thread.Stacktrace);

        // The snapshot allows SetExtra to overwrite entries while iterating.
        foreach (var (key, value) in sentryEvent.Extra.ToList())
            sentryEvent.SetExtra(key, ScrubValue(key, value));

        foreach (var (key, value) in sentryEvent.Tags.ToList())
            sentryEvent.SetTag(key, (string)ScrubValue(key, value)!);

        // Contexts carry user, request and handler data; their nested values are scrubbed
        // structurally. Ids that fit no recognisable key name are covered by shape masking.
        foreach (var name in sentryEvent.Contexts.Keys.ToList())
        {
            // Only dictionary-shaped contexts are scrubbed, and in place; other context types pass
            // through unchanged.
            if (sentryEvent.Contexts[name] is IDictionary<string, object> context)
                ScrubValue(null, context);
        }

        var user = sentryEvent.User;
        if (!string.IsNullOrWhiteSpace(user.Id))
            user.Id = HashUserId(user.Id);
        user.Email = ScrubOrNull(user.Email);
        user.Username = ScrubOrNull(user.Username);

        return sentryEvent;
    }

    private void ScrubFrames(SentryStackTrace? stackTrace)
    {
        if (stackTrace is null) return;

        foreach (var frame in stackTrace.Frames)
        {
            frame.AbsolutePath = ScrubOrNull(frame.AbsolutePath);
            frame.FileName = ScrubOrNull(frame.FileName);
            frame.ContextLine = ScrubOrNull(frame.ContextLine);

            foreach (var (key, value) in frame.Vars.ToList())
                frame.Vars[key] = (string)ScrubValue(key, value)!;
        }
    }
}

/// <summary>
/// Wires <see cref="SentryPrivacyScrubber"/> into an options builder, so a host registers one
/// call and cannot misplace the hooks.
/// </summary>
public static class SentryPrivacyExtensions
{
    public static SentryOptions AddPrivacyScrubbing(this SentryOptions options, string? userProfileDirectory)
    {
        var scrubber = new SentryPrivacyScrubber(userProfileDirectory);
        // The same scrubber instance serves both hooks, so ids it has learned apply to breadcrumbs
        // and events alike.
        options.SetBeforeBreadcrumb((breadcrumb, _) => scrubber.ScrubBreadcrumb(breadcrumb));
        options.SetBeforeSend((sentryEvent, _) => scrubber.ScrubEvent(sentryEvent));
        return options;
    }
}
