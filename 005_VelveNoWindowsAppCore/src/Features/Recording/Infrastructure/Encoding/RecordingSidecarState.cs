using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

/// <summary>
/// The encoder's WAV/metadata sidecar bookkeeping. It owns the per-stream WAV paths, the gate and
/// QPC time-base stamps, the metadata JSON writes, and the game-WAV first-data gate.
/// </summary>
internal sealed class RecordingSidecarState
{
    /// <summary>Bytes of loopback output that must land in the game WAV before game audio counts
    /// as flowing. Far below a second of PCM: this answers "did the capture client produce real
    /// audio", nothing finer.</summary>
    public const int GameAudioFlowingThreshold = 4096;

    private readonly ILogger _logger;
    private readonly string _logPrefix;

    private string? _outputPath;
    private string? _tempBase;
    private string? _gameWavPath;
    private string? _micWavPath;
    private string? _voiceWavPath;
    private long? _gateOpenedUtcTicks;
    private long? _videoQpc;
    private Task? _videoMetadataSaveTask;

    // Completed once the game WAV has received its first real audio.
    private TaskCompletionSource<bool>? _gameAudioFlowingTcs;

    public RecordingSidecarState(ILogger logger, string logPrefix = "[enc]")
    {
        _logger = logger;
        _logPrefix = logPrefix;
    }

    public string? MicrophoneWavPath => _micWavPath;
    public string? VoiceChatWavPath => _voiceWavPath;
    public string? GameWavPath => _gameWavPath;
    public long? VideoQpc => _videoQpc;

    /// <summary>Begin-of-session wiring.</summary>
    public void Begin(EffectiveRecordingOptions options, string outputPath)
    {
        _outputPath = outputPath;
        // For example, an outputPath of C:\rec\clip.mp4 gives a base of C:\rec\clip, so the
        // sidecars become C:\rec\clip_game.wav and so on next to the video.
        _tempBase = Path.Combine(Path.GetDirectoryName(outputPath) ?? "",
            Path.GetFileNameWithoutExtension(outputPath));
        _gameWavPath = options.Speakers ? _tempBase + "_game.wav" : null;
        _micWavPath = options.Mic ? _tempBase + "_mic.wav" : null;
        _voiceWavPath = !string.IsNullOrWhiteSpace(options.VoiceChatDeviceId) ? _tempBase + "_voice.wav" : null;
        _gateOpenedUtcTicks = null;
        _videoQpc = null;
        _videoMetadataSaveTask = null;
        // The flowing gate is replaced on every Begin, so a completed gate from the previous
        // session never counts for this one. Continuations run asynchronously so awaiters do not
        // run inline on the audio write callback.
        _gameAudioFlowingTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// One-time time-base stamp: set the video QPC and fire the gate metadata write, the first
    /// time the gate ticks are known.
    /// </summary>
    public void StampTimeBase(long gateOpenedUtcTicks, long videoQpc)
    {
        // The QPC and the gate ticks are latched separately. A QPC can be kept from an earlier
        // call while the gate write waits for its first call.
        if (_videoQpc is null)
        {
            _videoQpc = videoQpc;
            _logger.LogInformation("{P} Video QPC timestamp set: {Qpc}", _logPrefix, videoQpc);
        }

        // Only the first call starts a save chain. It passes no prior task because none exists yet
        // in this session.
        if (_gateOpenedUtcTicks is not null) return;
        _gateOpenedUtcTicks = gateOpenedUtcTicks;
        _logger.LogInformation("{P} Gate (t=0) stamped at UTC ticks={Ticks}", _logPrefix, gateOpenedUtcTicks);
        // The QPC passed here is the latched one, which can come from an earlier call rather than
        // this call's videoQpc.
        _videoMetadataSaveTask = SaveMetadataAsync(null, _outputPath!, gateOpenedUtcTicks, _videoQpc, null);
    }

    /// <summary>
    /// Content-derived time-base refinement — overrides the stamped time base (video gate ticks
    /// and video QPC) once both are known.
    /// </summary>
    public void RefineTimeBase(long gateOpenedUtcTicks, long videoQpc)
    {
        // Refinement is ignored until StampTimeBase has set both values, so it can never create
        // the first time base.
        if (_videoQpc is not { } old || _gateOpenedUtcTicks is null) return;
        _videoQpc = videoQpc;
        _gateOpenedUtcTicks = gateOpenedUtcTicks;
        _logger.LogInformation("{P} Time base refined from content: video_qpc {From} -> {To}", _logPrefix, old, videoQpc);
        // The previous save is chained as prior, so this newer payload always lands after it. The
        // replaced QPC is written as first_frame_qpc.
        _videoMetadataSaveTask = SaveMetadataAsync(_videoMetadataSaveTask, _outputPath!, gateOpenedUtcTicks, videoQpc, old);
    }

    /// <summary>
    /// The save tasks form one serial chain: each new save awaits the previous one's completion
    /// before writing, and <see cref="FlushMetadataAsync"/> awaits the chain tail, so the file
    /// always ends with the newest payload written last. The chain is per-recording (reset in
    /// <see cref="Begin"/>), so two consecutive recordings never cross-wait.
    /// </summary>
    private Task SaveMetadataAsync(Task? prior, string outputPath, long gateOpenedUtcTicks, long? qpc, long? firstFrameQpc)
        => Task.Run(async () =>
        {
            // Enter the chain only after the previous save has fully completed.
            if (prior is not null)
            {
                // A failed earlier save must not stop the newer one, so its exception is swallowed
                // here.
                try { await prior.ConfigureAwait(false); }
                catch { /* prior failure is logged by its own iteration */ }
            }
            try
            {
                // The metadata sits next to the video as outputPath plus .json, for example
                // clip.mp4.json.
                var metadataPath = outputPath + ".json";
                var json = JsonSerializer.Serialize(new
                {
                    gate_opened_utc_ticks = gateOpenedUtcTicks,
                    video_qpc = qpc,
                    first_frame_qpc = firstFrameQpc,
                    saved_utc = DateTime.UtcNow
                }, new JsonSerializerOptions { WriteIndented = true });
                // Each save rewrites the whole file, so the last save in the chain decides its
                // final content.
                await File.WriteAllTextAsync(metadataPath, json);
                _logger.LogDebug("{P} Saved video metadata to: {Path}, video_qpc={VideoQpc}", _logPrefix, metadataPath, qpc);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the chain task always completes
                // successfully and FlushMetadataAsync never sees this fault.
                _logger.LogWarning(ex, "{P} Failed to save video metadata", _logPrefix);
            }
        });

    /// <summary>
    /// Awaits the pending video-metadata save(s).
    /// </summary>
    public async Task FlushMetadataAsync()
    {
        if (_videoMetadataSaveTask is null) return;
        try
        {
            await _videoMetadataSaveTask.ConfigureAwait(false);
            _logger.LogDebug("{P} Video metadata save task completed", _logPrefix);
        }
        catch (Exception saveEx)
        {
            _logger.LogWarning(saveEx, "{P} Video metadata save task failed", _logPrefix);
        }
    }

    /// <summary>
    /// The game write callback's first-data gate: completes once enough bytes have reached the
    /// game WAV.
    /// </summary>
    public void OnGameAudioBytesWritten(long totalBytesWritten)
    {
        // The total is cumulative, so crossing 4096 bytes once completes the gate. TrySetResult
        // makes later calls no-ops, and before Begin the gate is null and nothing happens.
        if (totalBytesWritten >= GameAudioFlowingThreshold)
            _gameAudioFlowingTcs?.TrySetResult(true);
    }

    /// <summary>
    /// Resolves the side-car WAV path for a track (game, microphone or voicechat). Throws before
    /// the session has begun and for an unknown track.
    /// </summary>
    public string GetSidecarWavPath(string trackName)
    {
        if (_tempBase is null) throw new InvalidOperationException("Encoder not started");
        return trackName switch
        {
            "game" => _gameWavPath ?? _tempBase + "_game.wav",
            "microphone" => _micWavPath ?? _tempBase + "_mic.wav",
            "voicechat" => _voiceWavPath ?? _tempBase + "_voice.wav",
            _ => throw new ArgumentOutOfRangeException(nameof(trackName))
        };
    }

    /// <summary>
    /// Writes the per-stream metadata JSON next to the track's WAV and logs the saved values.
    /// </summary>
    public async Task SaveWavMetadataAsync(string trackName, long firstFrameUtcTicks,
        int sampleRate, long totalSamples, long? firstRealAudioUtcTicks, long? firstRealAudioQpc,
        long wavHeadFrames, string captureMode, string? placement = null)
    {
        var wavPath = GetSidecarWavPath(trackName);
        var metadataPath = wavPath + ".json";
        // gate_opened_utc_ticks is written as null when no time base has been stamped yet.
        var json = JsonSerializer.Serialize(new
        {
            track = trackName,
            capture_mode = captureMode,
            first_frame_utc_ticks = firstFrameUtcTicks,
            first_real_audio_utc_ticks = firstRealAudioUtcTicks,
            first_real_audio_qpc = firstRealAudioQpc,
            wav_head_frames = wavHeadFrames,
            sample_rate = sampleRate,
            total_samples = totalSamples,
            gate_opened_utc_ticks = _gateOpenedUtcTicks,
            placement
        }, new JsonSerializerOptions { WriteIndented = true });
        // Unlike the video save, this write is not caught, so an IO failure reaches the caller.
        await File.WriteAllTextAsync(metadataPath, json);
        _logger.LogDebug("{P} Saved WAV metadata for {Track}: {Path}, first_real_audio: {FirstReal}, qpc: {Qpc}, wav_head: {WavHead}",
            _logPrefix,
            trackName, metadataPath, firstRealAudioUtcTicks?.ToString() ?? "null",
            firstRealAudioQpc?.ToString() ?? "null", wavHeadFrames);
    }
}

/// <summary>
/// Resolution presets for recording, plus the effective-size math the encoder uses.
/// Maps the resolution setting ("native", "720p", "1080p", "1440p", "4k"/"2160p") to a target
/// height and computes the effective output size up front, preserving the aspect ratio.
/// Dimensions are forced even by default because 4:2:0 chroma subsampling needs even sizes;
/// rounding down costs at most one pixel.
/// </summary>
public static class ResolutionHelper
{
    public enum ResolutionSetting
    {
        Native,
        P720,
        P1080,
        P1440,
        P2160
    }

    /// <summary>
    /// Null, blank and unrecognised values all fall back to Native, so a bad setting records at
    /// source size rather than failing.
    /// </summary>
    public static ResolutionSetting ParseSetting(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "native"           => ResolutionSetting.Native,
        "720p"             => ResolutionSetting.P720,
        "1080p"            => ResolutionSetting.P1080,
        "1440p"            => ResolutionSetting.P1440,
        "4k" or "2160p"    => ResolutionSetting.P2160,
        _                  => ResolutionSetting.Native
    };

    /// <summary>
    /// Computes effective output size respecting aspect ratio.
    /// Rules:
    /// - Native (or unknown) → (srcW, srcH), even-ed
    /// - srcH &lt;= target → native (no upscale) but even-ed
    /// - Else → proportional: (W*scale, target) floored, then even-ed
    /// </summary>
    public static (int Width, int Height) ComputeEffectiveSize(int srcW, int srcH, ResolutionSetting setting, bool forceEven = true)
    {
        if (setting == ResolutionSetting.Native)
            return MakeEven(srcW, srcH, forceEven);

        int targetH = setting switch
        {
            ResolutionSetting.P720   => 720,
            ResolutionSetting.P1080  => 1080,
            ResolutionSetting.P1440  => 1440,
            ResolutionSetting.P2160  => 2160,
            _                        => srcH // unreachable
        };

        // A source no taller than the target is left at source size, so a preset never upscales.
        if (srcH <= targetH)
            return MakeEven(srcW, srcH, forceEven); // no upscale, just even-size

        double scale = (double)targetH / srcH;
        // For example, 2560x1440 at 1080p gives a scale of 0.75 and a size of 1920x1080. 3440x1440
        // at 720p gives 1720x720.
        return MakeEven((int)Math.Floor(srcW * scale), targetH, forceEven);
    }

    public static (int Width, int Height) ComputeEffectiveSize(int srcW, int srcH, string? resolutionSetting, bool forceEven = true)
    {
        var setting = ParseSetting(resolutionSetting);
        return ComputeEffectiveSize(srcW, srcH, setting, forceEven);
    }

    /// <summary>
    /// Forces odd dims down to even (minimum 2) when <paramref name="even"/> is set.
    /// </summary>
    private static (int Width, int Height) MakeEven(int w, int h, bool even)
    {
        if (!even) return (w, h);
        if ((w & 1) == 1) w--;
        if ((h & 1) == 1) h--;
        // A width or height of 1 or less would become 0 or negative, so the result is clamped to
        // at least 2.
        return (Math.Max(2, w), Math.Max(2, h));
    }

    public static string FormatDimensions(int width, int height) => $"{width}x{height}";
}
