namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>The single source of truth for the copies a "Recording didn't start" notification can
/// carry: disk full, offline too long, AV1 unsupported, sign-in required and the generic fallback.
/// Tests and help content must assert the same words the person reads, so the words live once.</summary>
public static class RecordingRefusalCopy
{
    /// <summary>Fixed across all copies; it is product language the others would otherwise drift
    /// from.</summary>
    public const string Title = "Recording didn't start";

    /// <summary>Shown when the graphics card cannot record AV1.</summary>
    public const string Av1Unsupported =
        "Your graphics card can't record AV1. Set Video format to Auto or H.264 in Recording settings.";

    /// <summary>Shown when the sign-in token is rejected. The rejection does not say why, so this
    /// is the least wrong wording for the whole family rather than a diagnosis.</summary>
    public const string SignIn = "Sign in to record.";

    /// <summary>The fallback SaveFailed wording.</summary>
    public const string Generic = "Something went wrong starting the recording. Try again, or restart VelveNo if it keeps happening.";

    /// <summary>Recording is refused with under 3 GB left on the recordings volume. The "3 GB" here
    /// must agree with the minimum free-disk threshold of the refusal policy.</summary>
    public static string DiskFull(double freeGb) =>
        $"Only {freeGb:F1} GB free on your recordings drive. VelveNo needs 3 GB to start recording.";

    /// <summary>Reported once the offline limit has passed.</summary>
    public static string OfflineTooLong(double hours) =>
        $"VelveNo has been offline for more than {hours:0.#} {(hours == 1 ? "hour" : "hours")}. Go online to keep recording.";
}
