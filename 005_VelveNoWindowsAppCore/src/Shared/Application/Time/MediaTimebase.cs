namespace VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// The media pipeline's PTS time base: milliseconds.
///
/// Passing 30000/1001 directly into MF_SAMPLE_TIME produced decoder
/// DTS-above-scale warnings in the no-disk MP4 validation run.
/// </summary>
public static class MediaTimebase
{
    /// <summary>
    /// A millisecond base keeps PTS integral; for example, 30000/1001 fps still yields integer
    /// milliseconds per frame.
    /// </summary>
    public const Int32 Num = 1;
    public const Int32 Den = 1000;
    public const String Description = "1/1000 (milliseconds)";
}
