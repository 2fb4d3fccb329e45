namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

public static partial class ReelCommands
{
    /// <summary>
    /// DurationMs is output length; StartMs is only used when there are no shots, since shots carry
    /// their own source times.
    /// </summary>
    public sealed record Source(
        string Path, int DurationMs, bool IncludeAudio,
        string? CaptionImage, InputOverlay? Inputs = null, int StartMs = 0,
        IReadOnlyList<Shot>? Shots = null,
        IReadOnlyList<CounterMark>? Counter = null);

    /// <summary>
    /// One action sequence inside a source, as given by the moments' own
    /// times: <paramref name="Rate"/> is seconds of footage per second of
    /// output, 1.0 playing it as recorded (so 2.0 plays the action in half its time).
    /// <c>CutBefore</c> forces a cut here rather than a continued run,
    /// for this shot to not look continuous with the previous one.
    /// </summary>
    public sealed record Shot(int StartMs, int EndMs, double Rate, bool CutBefore);

    /// <summary>One counter still, held at its own size over a span of the
    /// output, in output time.</summary>
    public sealed record CounterMark(int AtMs, int UntilMs, string Image);
}
