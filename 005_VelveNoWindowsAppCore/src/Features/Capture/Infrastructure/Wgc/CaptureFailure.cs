namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// A permanent capture failure: what happened, its typed cause, and the capture it hit.
/// </summary>
/// <param name="HResult">The native error code, when the failure came from one.</param>
/// <param name="Detail">Extra text for the log, when there is any.</param>
/// <param name="Resolution">Frame size at the failure, when known.</param>
public sealed record CaptureFailure(
    string Message,
    CaptureFailureCause Cause,
    int? HResult,
    Exception? Exception,
    string? Detail,
    int ProcessId,
    (int Width, int Height)? Resolution,
    DateTimeOffset At)
{
    private const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    private const int DxgiErrorDeviceHung = unchecked((int)0x887A0006);
    private const int DxgiErrorDeviceReset = unchecked((int)0x887A0007);
    private const int DxgiErrorDriverInternalError = unchecked((int)0x887A0020);
    private const int DxgiErrorAccessLost = unchecked((int)0x887A0026);
    private const int ErrorInvalidWindowHandle = unchecked((int)0x80070578);

    /// <summary>True when the graphics device itself is gone; the capture cannot go on with it.</summary>
    public bool IsDeviceLost => Cause is CaptureFailureCause.DeviceRemoved
        or CaptureFailureCause.DeviceReset
        or CaptureFailureCause.DeviceHung;

    public static CaptureFailure StartupTimeout(string message, int processId)
        => new(message, CaptureFailureCause.StartupTimeout, null, null, null, processId, null, DateTimeOffset.UtcNow);

    /// <summary>Classifies an exception by its HRESULT.</summary>
    public static CaptureFailure FromException(Exception exception, int processId, (int Width, int Height)? resolution = null)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var cause = exception switch
        {
            OperationCanceledException => CaptureFailureCause.OperationCanceled,
            _ => exception.HResult switch
            {
                DxgiErrorDeviceRemoved or DxgiErrorDriverInternalError => CaptureFailureCause.DeviceRemoved,
                DxgiErrorDeviceHung => CaptureFailureCause.DeviceHung,
                DxgiErrorDeviceReset => CaptureFailureCause.DeviceReset,
                DxgiErrorAccessLost => CaptureFailureCause.AccessLost,
                ErrorInvalidWindowHandle => CaptureFailureCause.InvalidWindowHandle,
                _ => CaptureFailureCause.Unknown,
            },
        };
        return new CaptureFailure(exception.Message, cause, exception.HResult, exception, exception.GetType().Name,
            processId, resolution, DateTimeOffset.UtcNow);
    }
}

/// <summary>
/// Health snapshot of a capture manager, read once so the figures agree with each other.
/// </summary>
public sealed record CaptureHealthMetrics(
    long TotalFramesCaptured,
    long FramesDropped,
    double CurrentFps,
    DateTimeOffset LastFrameTime,
    TimeSpan TimeSinceStart,
    bool IsHealthy,
    CaptureHealthStatus Status,
    double AverageFps,
    long ProcessingErrors,
    long SizeChanges,
    double ErrorRate,
    double DropRate);
