using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Diagnostics;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Gate that makes recording a positive requirement. At startup it probes the machine for a
/// capable hardware encoder and caches the verdict; <see cref="CanStartNewSession"/> then
/// returns whether recording can be allowed to start (a sync hot-path read). No software
/// encoder exists, so a machine with no hardware encoder has recording disabled with a reason.
/// </summary>
public sealed class HardwareEncoderGate : IHardwareEncoderGate, IStartGate, IStartupParticipant
{
    private readonly EncoderProbe _encoderProbe;
    private readonly IClock _clock;
    private readonly ILogger<HardwareEncoderGate> _logger;
    private readonly INativeEncoderProbe? _nativeEncoderProbe;
    private readonly IFieldReport? _fieldReport;
    /// <summary>
    /// Written by the probe task and read on the session hot path without a lock; volatile keeps
    /// those reads current across threads.
    /// </summary>
    private volatile bool _hardwareEncoderAvailable;
    private volatile string? _bestEncoderName;
    // Re-probe control: a machine that probed negative (for example because its GPU drivers
    // initialise later than the warmup) is re-probed on demand, at most once per
    // ReprobeFloor100ns, measured from the last ATTEMPT (clock-injected for tests).
    private int _probeInFlight;
    /// <summary>
    /// Set only once an attempt has been stamped; until then RequestRefreshIfDue skips the floor
    /// check and WaitForProbesAsync falls back to the initial-probe task.
    /// </summary>
    private volatile bool _hasProbedOnce;
    private long _lastProbeAttemptMonotonic100ns;
    private int _probeAttemptCount;
    // The newest probe run's completion source - replaced by BeginProbeRun so a caller that
    // invalidated detection can wait for exactly its own re-probe (WaitForProbesAsync).
    // Accessed through Volatile.Read / Volatile.Write.
    private TaskCompletionSource? _probeRun;

    // One advanced-args probe per codec family at the initial-probe
    // warmup (NOT per session), result consumed by
    // video_encoder_choice.decide_args as a CLI arg. Capability is
    // bucketed into tiers by the feature set the probe verified
    // together, and decide_args maps each family to the highest tier
    // it verified, falling back to base args. AV1 uses real encodes
    // because some NVENC generations omit AV1 from -encoders entirely.
    private volatile EncoderFeatureTier _featureTier;
    private volatile Av1EncoderSupport? _av1Support;

    // Native NVENC: the in-process encoder's smoke-probe verdict, run on this
    // same startup probe by ProbeNativeAsync. Null until probed; an unverified native
    // stage never records - the ffmpeg probe verdict is unaffected.
    private volatile NativeEncoderStatus? _nativeNvenc;

    // Two questions, deliberately split ("encoder missing" is not the same fact as
    // "ffmpeg will not run"):
    //   - _hardwareEncoderAvailable / _bestEncoderName: the tool RAN and no working GPU encoder
    //     was found. Only this may be framed as genuine hardware incapability.
    //   - _toolStartFailure: the tool could not be STARTED (blocked launch). Recorded
    //     honestly, retried like any transient negative, and never phrased as "your PC lacks
    //     an encoder". Cleared on the next clean run.
    private volatile EncoderToolStartFailure? _toolStartFailure;
    // Deduplicates the operator-facing ERROR while the SAME code persists (it would fire on
    // every probe otherwise, and the re-probe floor would keep the spam coming). A DIFFERENT
    // code is a real state change and re-logs as an ERROR.
    private int _reportedToolStartError;

    /// <summary>
    /// Number of probe attempts started so far.
    /// </summary>
    internal int ProbeAttemptCount => _probeAttemptCount;

    /// <inheritdoc />
    public string Name => "Hardware Encoder Gate";

    /// <inheritdoc />
    public StartupStages Stage => StartupStages.Producers;

    /// <inheritdoc />
    public int Priority => 15;

    /// <inheritdoc />
    public bool IsHardwareEncoderAvailable => _hardwareEncoderAvailable;

    /// <inheritdoc />
    public string? BestEncoderName => _bestEncoderName;

    /// <summary>
    /// Resolved feature tier for the detected encoder - consumed at build time
    /// when choosing encoder args;
    /// <see cref="EncoderFeatureTier.Unknown"/> until the first probe
    /// resolves, which falls back to base args.
    /// </summary>
    public EncoderFeatureTier FeatureTier => _featureTier;

    /// <summary>
    /// Resolved AV1 info for the detected encoder. Null until the probe
    /// resolves (or when no encoder is available).
    /// </summary>
    public Av1EncoderSupport? Av1Support => _av1Support;

    /// <summary>
    /// Native NVENC smoke-probe verdict. Null until the startup probe has run; stays
    /// <c>Available=false</c> when the driver, factory, or smoke encode fails -
    /// in which case recordings use the ffmpeg encoder unchanged.
    /// </summary>
    public NativeEncoderStatus? NativeNvenc => _nativeNvenc;

    /// <summary>
    /// Why the encoder probe could not START the encoder at all (not "ffmpeg ran and found
    /// nothing"), or <c>null</c> when ffmpeg started and was evaluated. A blocked launch must
    /// never be reported as a missing GPU.
    /// </summary>
    public EncoderToolStartFailure? ToolStartFailure => _toolStartFailure;

    /// <summary>
    /// Convenience overload with no native encoder probe and no field report; the native NVENC
    /// probe never runs through this path.
    /// </summary>
    public HardwareEncoderGate(EncoderProbe encoderProbe,
        IClock clock,
        ILogger<HardwareEncoderGate> logger)
        : this(encoderProbe, clock, logger, null)
    {
    }

    /// <summary>
    /// Overload without a field report; a blocked ffmpeg start is still logged but no report tags
    /// are set.
    /// </summary>
    public HardwareEncoderGate(EncoderProbe encoderProbe,
        IClock clock,
        ILogger<HardwareEncoderGate> logger,
        INativeEncoderProbe? nativeEncoderProbe)
        : this(encoderProbe, clock, logger, nativeEncoderProbe, null)
    {
    }

    /// <summary>
    /// Resolves once the ORIGINAL initial driver-warmup probe has completed, success or
    /// failure.
    /// </summary>
    /// <remarks>
    /// Kept as a one-shot task that re-probes never reset, so a caller waiting on startup
    /// never blocks behind a warmup that already finished. Once the warmup has answered, a
    /// timeout or probe failure means only that recording is disabled until a re-probe succeeds.
    /// </remarks>
    private readonly TaskCompletionSource<bool> _initialProbeCompleted = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Lists any installed security products for the encoder-start-failure report. Can be
    /// replaced via object-init; defaults to <see cref="SecurityProducts.Describe"/>.
    /// </summary>
    internal Func<string> DescribeSecurityProducts { get; init; } = static () => SecurityProducts.Describe();

    public HardwareEncoderGate(EncoderProbe encoderProbe,
        IClock clock,
        ILogger<HardwareEncoderGate> logger,
        INativeEncoderProbe? nativeEncoderProbe,
        IFieldReport? fieldReport)
    {
        // The three core collaborators are required; the native probe and field report may be
        // null, and every use of them is null-guarded.
        _encoderProbe = encoderProbe ?? throw new ArgumentNullException(nameof(encoderProbe));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _nativeEncoderProbe = nativeEncoderProbe;
        _fieldReport = fieldReport;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Non-blocking: return immediately so startup proceeds. CanStartNewSession returns
        // false until the background probe finishes, which is exactly what recording needs anyway.
        TryStartProbe(cancellationToken);
        _logger.LogInformation("HardwareEncoderGate started (probing in background)");
        return Task.CompletedTask;
    }

    /// <summary>Forces a probe now (awaitable, for the deterministic tests).</summary>
    internal Task ProbeNowAsync(CancellationToken ct = default)
    {
        // A forced probe is the initial one: stamp the attempt clock so a later
        // RequestRefreshIfDue() doesn't instantly re-probe on top of it.
        _hasProbedOnce = true;
        // Stamped before the run starts, so the floor is measured from the attempt, not from when
        // the probe finishes.
        Interlocked.Exchange(ref _lastProbeAttemptMonotonic100ns, _clock.MonotonicTimestamp100ns);
        Interlocked.Increment(ref _probeAttemptCount);
        return RunProbeAsync(BeginProbeRun(), ct);
    }

    /// <summary>
    /// Arms the probe-run completion source ahead of a run, so waiters can observe that run's
    /// end (WaitForProbesAsync). Every BeginProbeRun is paired with exactly one RunProbeAsync
    /// whose finally resolves it.
    /// </summary>
    private TaskCompletionSource BeginProbeRun()
    {
        // RunContinuationsAsynchronously keeps waiters' continuations off the probe thread that
        // resolves it in RunProbeAsync's finally.
        var run = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _probeRun, run);
        return run;
    }

    /// <summary>
    /// Fires a background probe if no probe is already in flight. The CAS makes the call safe
    /// from any caller: at most one probe runs at a time, so a concurrent trigger is a no-op
    /// rather than a second <c>ffmpeg -encoders</c> spawn. The completion source is armed on
    /// the trigger's own success path; a caller that loses the CAS waits out whichever run is
    /// in flight.
    /// </summary>
    private void TryStartProbe(CancellationToken ct)
    {
        // Single-flight lock: 0 means idle and 1 means in flight. It is released only in
        // RunProbeAndReleaseAsync's finally.
        if (Interlocked.CompareExchange(ref _probeInFlight, 1, 0) != 0)
        {
            return; // a probe is already in flight
        }

        // Count this as an attempt up front so a re-probe can't fire again for one floor.
        _hasProbedOnce = true;
        // Stamp and count happen only after winning the CAS, so a losing caller never pushes the
        // floor forward.
        Interlocked.Exchange(ref _lastProbeAttemptMonotonic100ns, _clock.MonotonicTimestamp100ns);
        Interlocked.Increment(ref _probeAttemptCount);
        // Armed before Task.Run, so a WaitForProbesAsync call made right after this returns sees
        // this run and not the previous one.
        var run = BeginProbeRun();

        // SafeVoid observes and logs a throw escaping the probe; the finally in
        // RunProbeAndReleaseAsync still releases the gate.
        Task.Run(() => SafeVoid.Run(() => RunProbeAndReleaseAsync(run, ct),
                _logger,
                nameof(RunProbeAsync)),
            CancellationToken.None);
    }

    /// <summary>
    /// Runs the probe and then releases the single-flight lock, so a later refresh reservation
    /// can start a fresh probe after this one has fully completed.
    /// </summary>
    private async Task RunProbeAndReleaseAsync(TaskCompletionSource run, CancellationToken ct)
    {
        try
        {
            await RunProbeAsync(run, ct).ConfigureAwait(false);
        }
        finally
        {
            // Safe on every exit, including a throw: the gate must always go back to
            // "probe not in flight" or a later re-probe could never start.
            Interlocked.Exchange(ref _probeInFlight, 0);
        }
    }

    private async Task RunProbeAsync(TaskCompletionSource run, CancellationToken ct)
    {
        try
        {
            // Tool-start failure, encoder name and availability all come from this one result, so
            // the published verdict stays consistent with itself.
            var result = await _encoderProbe.DetectBestEncoderAsync(ct).ConfigureAwait(false);

            // Stage FIRST: the tool-start branch returns below, and readers must see the
            // failure subtype.
            _toolStartFailure = result.ToolStartFailure;
            _bestEncoderName = result.EncoderName;
            // Availability is written last of the three, so a reader that sees true also sees the
            // name set just above.
            _hardwareEncoderAvailable = result.IsAvailable;

            // ffmpeg could not be STARTED - an environment fact (blocked launch), never "no
            // GPU encoder". No advanced-args probe is possible (it shares the same launch
            // path); the retry lives at the re-probe floor.
            if (result.ToolStartFailure is { } toolStartFailure)
            {
                // Availability stays false here and nothing clears _featureTier or _av1Support, so
                // those keep the values of any earlier run.
                ReportToolStartFailure(toolStartFailure);
            }
            else if (result.IsAvailable)
            {
                // Transition back to healthy clears the dedup memory, so a LATER blocked
                // launch has to re-log (otherwise the dedup would swallow it).
                Interlocked.Exchange(ref _reportedToolStartError, 0);
                _logger.LogInformation(
                    "Hardware h264 encoder available: {Encoder}", result.EncoderName);

                // One advanced-args probe at the warmup, tiered by feature
                // set. AV1 is a SECOND probe (its combination must verify
                // separately) - kept independent so the tiers always
                // reflect what THIS verdict carries into decide_args. The
                // detected encoder's own family is probed.
                var av1 = await _encoderProbe.CheckAv1SupportAsync(ct).ConfigureAwait(false);
                _av1Support = av1;
                var kind = result.EncoderName;
                var hdrOk = await _encoderProbe.ProbeEncoderArgsAsync(
                    EncoderArgSets.AdvancedProbeArgs(kind, false), ct).ConfigureAwait(false);
                // The AV1 variant is probed only after the base advanced set passed and only when
                // AV1 exists. A failure of either leaves the tier at Base.
                if (hdrOk && av1.IsSupported)
                {
                    hdrOk = await _encoderProbe.ProbeEncoderArgsAsync(
                        EncoderArgSets.AdvancedProbeArgs(kind, true), ct).ConfigureAwait(false);
                }

                // The tier is binary here: HdrAndAv1 requires every probe that was run to pass.
                // For example, a base pass with no AV1 support still yields HdrAndAv1, because the
                // AV1 variant is skipped.
                _featureTier = hdrOk
                    ? EncoderFeatureTier.HdrAndAv1
                    : EncoderFeatureTier.Base;
                _logger.LogInformation(
                    "Encoder feature tier: {Tier} ({Encoder}); AV1: {Av1}",
                    _featureTier, kind, av1.IsSupported ? av1.EncoderName : "unavailable");

                // Native NVENC, probe-then-use: the ffmpeg probe above found a
                // hardware encoder; now smoke-probe THIS machine's driver
                // in-process before trusting the native encoder. Runs on the same
                // startup thread after the ffmpeg verdict - never on the recording
                // path. A negative native AV1 verdict withdraws AV1 from the
                // ffmpeg probe's verdict too.
                if (_nativeEncoderProbe != null && string.Equals(
                        kind, "nvenc", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs only after _av1Support is set, because ProbeNativeAsync may withdraw
                    // that verdict.
                    await ProbeNativeAsync(av1.IsSupported, ct).ConfigureAwait(false);
                }
            }
            else
            {
                _logger.LogWarning(
                    "No hardware h264 encoder detected on this machine - recording will be " +
                    "declined for matches until a re-probe succeeds (RKD-425 decision 6: warn and allow, recording disabled; " +
                    "a negative result is retried on demand, at most once per 60s). " +
                    "Software encoding was removed (decision 3); there is no fallback.");
            }
        }
        catch (Exception ex)
        {
            // A probe exception is indistinguishable from "no encoder" - keep the gate closed
            // either way.
            _hardwareEncoderAvailable = false;
            // The tool-start failure is cleared as well, so the refusal reason falls back to the
            // "no hardware encoder" wording.
            _bestEncoderName = null;
            _toolStartFailure = null;
            _featureTier = EncoderFeatureTier.Unknown;
            _logger.LogError(ex,
                "Hardware encoder probe failed; recording will be declined for matches until the next re-probe");
        }
        finally
        {
            // TrySetResult is idempotent: only the first run ever resolves the initial task, and
            // later runs are no-ops on it.
            _initialProbeCompleted.TrySetResult(true);

            // Completion gate for the one run this method was handed.
            run.TrySetResult();
        }
    }

    /// <summary>
    /// Operator-facing ERROR for a blocked encoder startup, deduplicated per failure code.
    /// Repeats of the SAME code log at INFORMATION.
    ///
    /// A FIRST occurrence of a blocked launch also carries the machine's security-product
    /// inventory, both in the log and as a field-report tag.
    /// </summary>
    private void ReportToolStartFailure(EncoderToolStartFailure failure)
    {
        // A single Exchange both records the current code and compares it with the previous one.
        // For example, 5 then 5 logs at Information, while 5 then 2 logs the Error again.
        if (Interlocked.Exchange(ref _reportedToolStartError, failure.NativeErrorCode) == failure.NativeErrorCode)
        {
            _logger.LogInformation(
                "ffmpeg still cannot be started (Win32 {Code}: {Message}) - recording stays disabled",
                failure.NativeErrorCode, failure.Message);
            return;
        }

        string defenders;
        try
        {
            // Called only on a new code, so the security-product scan runs once per distinct
            // failure, not once per re-probe.
            defenders = DescribeSecurityProducts();
        }
        catch (Exception ex)
        {
            // A failing scan must not stop the error report, so only the exception's type name is
            // kept.
            defenders = "unknown (" + ex.GetType().Name + ")";
        }

        _fieldReport?.SetTag("encoder_start_error", failure.NativeErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _fieldReport?.SetTag("antivirus", defenders);

        _logger.LogError(
            "ffmpeg could not be started (Win32 {Code}: {Message}) - {Cause}. No encoder was " +
            "probed; recording is disabled until it starts, retried on demand at most once " +
            "per 60s. Antivirus on this PC: {Antivirus}",
            failure.NativeErrorCode,
            failure.Message,
            failure.Blocked ? "something on this PC refused to let it run" : "the install is damaged, or the file was removed",
            defenders);
    }

    /// <summary>
    /// Runs the native smoke probe and records the verdict. Every outcome -
    /// verified, driver-without-encoding, no driver, factory failure - is logged with its
    /// detail; the ffmpeg probe verdict and the h264 gate are untouched either way.
    /// </summary>
    private async Task ProbeNativeAsync(bool probeAv1, CancellationToken ct)
    {
        NativeEncoderStatus status;
        try
        {
            // The null-forgiving operator relies on the caller, which runs this only when a native
            // probe was injected.
            status = await _nativeEncoderProbe!.ProbeAsync(probeAv1, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Defense in depth so a probe-adjacent throw can never take the h264 gate
            // verdict with it.
            status = new NativeEncoderStatus(false, false,
                "native smoke probe threw " + ex.GetType().Name + ": " + ex.Message, false);
            _logger.LogError(ex,
                "Native NVENC smoke probe threw - recordings fall back to the ffmpeg encoder; the h264 gate is unaffected");
        }

        // Published even when the probe threw, so NativeNvenc is never left null after a native
        // probe attempt.
        _nativeNvenc = status;

        // AV1 withdrawal at the gate: when the native encoder works but could not
        // encode AV1 on this GPU, demote the ffmpeg probe's AV1 verdict so codec
        // 'auto' records H.264.
        if (probeAv1 && status.Available && !status.Av1Verified
            && _av1Support is { IsSupported: true })
        {
            _logger.LogWarning(
                "AV1 withdrawn: the ffmpeg probe reported {Encoder} but the native NVENC smoke could not encode AV1 on this GPU - codec 'auto' records H.264",
                _av1Support.EncoderName);
            _av1Support = new Av1EncoderSupport { IsSupported = false };
        }

        if (status.Available)
        {
            _logger.LogInformation(
                "Native NVENC encoder ready - recordings encode in-process: {Detail}", status.Detail);
        }
        else if (status.DriverLoaded)
        {
            // A driver that loads but cannot encode is the notable negative: the
            // capability is real, the machine just could not produce a stream.
            _logger.LogError(
                "Native NVENC encoder FAILED its smoke encode on an NVIDIA driver - recordings fall back to the ffmpeg encoder: {Detail}", status.Detail);
        }
        else
        {
            _logger.LogInformation(
                "Native NVENC encoder unavailable ({Detail}) - recordings use the ffmpeg encoder", status.Detail);
        }
    }

    /// <summary>
    /// Awaits the gate's ORIGINAL initial driver-warmup probe, up to
    /// <paramref name="timeout"/>, returning <c>true</c> once it has completed (success or
    /// failure) and <c>false</c> on timeout.
    ///
    /// It observes a one-shot task that is NEVER reset by re-probes. Recording reads
    /// <see cref="IsHardwareEncoderAvailable"/> live via <see cref="CanStartNewSession"/>, so
    /// an encoder that comes up later is honoured per-session, not via this wait.
    /// </summary>
    public async Task<bool> WaitForInitialProbeAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            // Cancellation through ct is not caught and propagates to the caller; only a timeout
            // maps to false.
            await _initialProbeCompleted.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public async Task<bool> WaitForProbesAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Falls back to a completed task when a probe was stamped but no run is armed, and to the
        // initial task when nothing has run yet.
        var run = Volatile.Read(ref _probeRun)?.Task
            ?? (_hasProbedOnce ? Task.CompletedTask : _initialProbeCompleted.Task);
        // An already finished run returns true without waiting, even when the timeout is zero.
        if (run.IsCompleted)
        {
            return true;
        }

        try
        {
            await run.WaitAsync(timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("HardwareEncoderGate stopped");
        return Task.CompletedTask;
    }

    /// <summary>The floor a negative verdict must expire before a re-probe is due.</summary>
    private static readonly long ReprobeFloor100ns = TimeSpan.FromSeconds(60).Ticks;

    public void RequestRefreshIfDue()
    {
        if (_hardwareEncoderAvailable)
        {
            return; // a positive verdict is never re-decided
        }

        // Ticks are 100ns units, so a 60s floor is 600,000,000. A negative verdict stamped at T
        // can re-probe at T + 600,000,000 or later.
        if (_hasProbedOnce && _clock.MonotonicTimestamp100ns
            - Interlocked.Read(ref _lastProbeAttemptMonotonic100ns) < ReprobeFloor100ns)
        {
            return; // negative, but still inside the floor
        }

        // TryStartProbe arms the completion source synchronously, inside the winning CAS,
        // before any task runs - so a WaitForProbesAsync caller arriving after this call waits
        // for this re-probe. A CAS loser waits out the run already in flight.
        TryStartProbe(CancellationToken.None);
    }

    /// <inheritdoc />
    public bool CanStartNewSession(DateTimeOffset now, out string? reason)
    {
        // A session check doubles as the re-probe trigger, so a machine whose driver comes up late
        // starts recording without an app restart.
        RequestRefreshIfDue();
        reason = null;
        if (!_hardwareEncoderAvailable)
        {
            // A blocked start names the Win32 error; otherwise the reason states that no
            // hardware encoder is available.
            reason = _toolStartFailure is { } failure
                ? $"ffmpeg could not be started (Win32 {failure.NativeErrorCode}: {failure.Message}) - recording disabled until it starts"
                : "No hardware h264 encoder available on this machine - recording disabled (RKD-425 decision 6)";
            // The verdict is read live on each call, so a re-probe that succeeded in the
            // background opens the gate on the next check.
            return false;
        }

        return true;
    }
}
