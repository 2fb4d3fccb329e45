using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// One recording's running pipeline: frames from the session's bus into the encoder, the audio
/// tracks and the input capture, from start to the stop result.
/// </summary>
public interface IRecordingRuntime : IAsyncDisposable
{
    Task<RecordingPaths> StartAsync(
        EffectiveRecordingOptions options,
        IFrameBus frameBus,
        ISessionClock sessionClock,
        string gameName,
        MatchId matchId,
        string? gameModeId,
        CancellationToken ct,
        DateTimeOffset? referenceUtcOverride = null,
        long? referenceQpcOverride = null,
        nint captureTargetHwnd = 0,
        InputCaptureMode selectedInputMode = InputCaptureMode.Auto,
        ICaptureCountersSource? captureCounters = null);

    Task<RecordingStopResult> StopAsync(CancellationToken ct);

    /// <summary>The encoder backend in use, or null before the start chose one.</summary>
    string? EncoderKind { get; }

    /// <summary>A hard encoder failure already seen, or null.</summary>
    string? EncoderFailure { get; }

    event Action<string>? EncoderFailed;

    /// <summary>The input capture this recording runs, or null when input is not recorded.</summary>
    IInputCapture? InputCapture { get; }

    RecordingLiveStats GetLiveStats();
}

/// <summary>Creates one <see cref="IRecordingRuntime"/> per recording.</summary>
public interface IRecordingRuntimeFactory
{
    IRecordingRuntime Create();
}
