namespace VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// Converts ticks (100ns, session-relative monotonic) into a media pipeline's
/// integer time base.
///
/// This is the ONLY thing allowed to produce MF_SAMPLE_TIME. Using a float PTS
/// (seconds) makes frames land inside an unstable epsilon band around slot
/// boundaries — frame-time jitter becomes "pull-down at every 12th frame".
/// An integer rounds to a definite slot.
/// </summary>
public interface ITimestampMapper
{
    /// <summary>
    /// Returns an integer PTS in num/den seconds; with MediaTimebase 1/1000, 1,000,000 ticks of
    /// 100ns give 100.
    /// </summary>
    Int64 ToPts(Int64 ticks, Int32 num, Int32 den);
}
