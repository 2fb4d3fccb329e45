/*
 * Turns free-text failure reasons into a small set of class codes, and those codes into text shown
 * to players. Classify trims the raw reason and tests it, ignoring case, against an ordered prefix
 * table. The first match wins, and a blank or unmatched reason becomes "unknown". ForPlayer
 * returns text only for Failed or Abandoned statuses, and looks up the player text for the class.
 */
namespace VelveNo.Core.Features.Analysis.Services;

public static class AnalysisFailureMessages
{
    public static class Classes
    {
        public const string RecordingMissing = "recording_missing";
        public const string RecordingUnreadable = "recording_unreadable";
        public const string RecordingTooLarge = "recording_too_large";
        public const string OurSide = "our_side";
        public const string TimedOut = "timed_out";
        public const string NeverUploaded = "never_uploaded";
        public const string Unknown = "unknown";
    }

    /// <summary>
    /// These strings are also entries in the prefix table, so a reason stored with this exact text
    /// classifies back to timed_out or never_uploaded.
    /// </summary>
    public static class StoredReasons
    {
        public const string TimedOut = "Analysis did not complete in time. You can retry it.";
        public const string NeverUploaded = "This match never finished uploading for analysis. You can retry it.";
    }

    /// <summary>
    /// Every value in Classes has an entry here, so the indexer in ForPlayer cannot miss for any
    /// result Classify returns.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PlayerText = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Classes.RecordingMissing] = "We couldn't find the recording for this match.",
        [Classes.RecordingUnreadable] = "The recording couldn't be read. The file may be damaged.",
        [Classes.RecordingTooLarge] = "This recording is too big to analyze.",
        [Classes.OurSide] = "Something went wrong on our side.",
        [Classes.TimedOut] = "This breakdown took too long and was stopped.",
        [Classes.NeverUploaded] = "The recording never finished uploading.",
        [Classes.Unknown] = "Something went wrong with this breakdown.",
    };

    /// <summary>
    /// Order matters because Classify returns on the first prefix that matches. Prefixes are
    /// matched at the start of the trimmed reason, so "bundle size " needs its trailing space, and
    /// "blobs" catches any reason that begins with that word.
    /// </summary>
    private static readonly (string Prefix, string Class)[] Prefixes =
    [
        ("media object missing", Classes.RecordingMissing),
        ("required bundle content missing", Classes.RecordingMissing),
        ("raw video content is unreadable", Classes.RecordingUnreadable),
        ("manifest content is malformed", Classes.RecordingUnreadable),
        ("bundle size ", Classes.RecordingTooLarge),
        ("exceeded maximum delivery attempts", Classes.OurSide),
        ("unsupported schemaVersion", Classes.OurSide),
        ("message body malformed", Classes.OurSide),
        ("matchGuid is not a valid uuid", Classes.OurSide),
        ("game must be", Classes.OurSide),
        ("blobs", Classes.OurSide),
        (StoredReasons.TimedOut, Classes.TimedOut),
        (StoredReasons.NeverUploaded, Classes.NeverUploaded),
    ];

    public static string Classify(string? rawReason)
    {
        if (string.IsNullOrWhiteSpace(rawReason))
        {
            return Classes.Unknown;
        }

        var trimmed = rawReason.Trim();
        foreach (var (prefix, reasonClass) in Prefixes)
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return reasonClass;
            }
        }

        return Classes.Unknown;
    }

    public static string? ForPlayer(string? status, string? rawReason)
    {
        // The status test is exact and case-sensitive, so "failed" or a null status returns null.
        if (status is not ("Failed" or "Abandoned"))
        {
            return null;
        }

        return PlayerText[Classify(rawReason)];
    }
}
