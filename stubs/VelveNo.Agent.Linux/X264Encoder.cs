// Stands in for the GPU video encoders (NvencNativeEncoder on NVENC, FFmpegEncoder on h264_nvenc/amf/qsv, chosen by
// EncoderFactory), which need a GPU: the encoder factory hands out an encoder that pipes the capture stand-in's BGRA
// frames into Debian's ffmpeg (MediaTools:FfmpegPath, or Encoder:FfmpegPath) through the project's own NvencMuxProcess,
// encoding H.264 with libx264 (Encoder:Preset, Encoder:MaxThreads; quality and rate cap from the recording's
// preset as EncoderArgSets sets them) into a fragmented MP4. Audio stays in the WAV sidecars that the project's
// RecordingSidecarState hosts; finalization muxes them.
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.Agent.Linux;

public sealed class X264EncoderFactory(ILoggerFactory loggerFactory, IOptions<EncoderOptions> encoder, IOptions<MediaToolsOptions> mediaTools)
    : IEncoderFactory
{
    public IEncoder Create() => new X264Encoder(loggerFactory.CreateLogger<X264Encoder>(),
        string.IsNullOrWhiteSpace(encoder.Value.FfmpegPath) ? mediaTools.Value.FfmpegPath : encoder.Value.FfmpegPath, encoder.Value);

    public IEncoder CreateFallback() => Create();
}

public sealed class X264Encoder : IEncoder2
{
    private readonly ILogger _logger;
    private readonly string _ffmpegPath;
    private readonly EncoderOptions _encoder;
    private readonly RecordingSidecarState _sidecars;
    private readonly object _writeLock = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private NvencMuxProcess? _pipe;
    private byte[]? _last;
    private int _width;
    private int _height;
    private string? _outputPath;
    private int _repeats;
    private int _repeatsDropped;
    private int? _exitCode;
    private bool _outputValid;
    private int _stopping;

    public X264Encoder(ILogger logger, string ffmpegPath, EncoderOptions encoder)
    {
        _logger = logger;
        _ffmpegPath = ffmpegPath;
        _encoder = encoder;
        _sidecars = new RecordingSidecarState(logger, "[x264]");
    }

    public event Action<string>? Degraded;
    public event Action<string>? Failed;

    public Func<Task>? BeforeEncoderLaunch { get; set; }

    public string EncoderKind => "libx264";

    public int TimelineRepeatsTotal => Volatile.Read(ref _repeats);

    public int TimelineRepeatsDroppedTotal => Volatile.Read(ref _repeatsDropped);

    public Task StartAsync(EffectiveRecordingOptions options, string outputPath, CancellationToken ct)
        => StartAsync(options, outputPath, 1920, 1080, ct);

    public Task StartAsync(EffectiveRecordingOptions options, string outputPath, int srcWidth, int srcHeight, CancellationToken ct)
        => StartAsync(options, outputPath, srcWidth, srcHeight, ct, TimeSpan.FromSeconds(30));

    public async Task StartAsync(EffectiveRecordingOptions options, string outputPath, int srcWidth, int srcHeight,
        CancellationToken ct, TimeSpan startupTimeout)
    {
        if (_pipe is not null) throw new InvalidOperationException("X264Encoder is single-use");
        _outputPath = outputPath;
        _width = srcWidth;
        _height = srcHeight;
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
        _sidecars.Begin(options, outputPath);

        var (w, h) = ResolutionHelper.ComputeEffectiveSize(srcWidth, srcHeight, options.Resolution);
        var maxRate = EncoderArgSets.CapMaxRateKbps(
            EncoderArgSets.MaxRateKbpsFor(w, h, options.Fps, options.Quality, "h264"), options.MaxBitrateMbps);
        var arguments = "-hide_banner -loglevel warning "
            + $"-f rawvideo -pix_fmt bgra -s {srcWidth}x{srcHeight} -framerate {options.Fps} -i pipe:0 -map 0:v "
            + (w != srcWidth || h != srcHeight ? $"-vf scale={w}:{h} " : string.Empty)
            + $"-c:v libx264 -preset {_encoder.Preset} -threads {_encoder.MaxThreads} "
            + $"-crf {EncoderArgSets.ConstantQualityFor(options.Quality, "h264")} -maxrate {maxRate}k -bufsize {maxRate * 2}k "
            + $"-g {EncoderArgSets.GopFor(options.Fps)} -pix_fmt yuv420p "
            + $"-movflags +frag_keyframe+empty_moov -y \"{outputPath.Replace("\"", string.Empty)}\"";
        _logger.LogInformation("[x264] ffmpeg {Args}", arguments);

        if (BeforeEncoderLaunch is not null)
        {
            try { await BeforeEncoderLaunch().ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "[x264] BeforeEncoderLaunch hook failed; continuing without it"); }
        }
        _pipe = NvencMuxProcess.StartForTest(_logger, _ffmpegPath, arguments, NvencMuxProcess.DefaultStallTimeout, ivf: false);
        _ready.TrySetResult();
    }

    public Task WaitForReadyAsync(CancellationToken ct) => _ready.Task.WaitAsync(ct);

    public Task WriteVideoAsync(RefCountedFrame frame, CancellationToken ct)
    {
        var pipe = _pipe;
        if (pipe is null || Volatile.Read(ref _stopping) != 0) return Task.CompletedTask;
        lock (_writeLock)
        {
            try
            {
                if (frame.Frame.Surface is not CpuSurface surface)
                    throw new NotSupportedException("Only the capture stand-in's CPU frames can be encoded here");
                if (surface.Width != _width || surface.Height != _height)
                    throw new InvalidOperationException($"frame size changed to {surface.Width}x{surface.Height}; the pipe takes {_width}x{_height}");
                pipe.WriteFrame(surface.Bgra, 0);
                _last = surface.Bgra;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[x264] Writing a frame failed");
                Failed?.Invoke($"ffmpeg encoder failed: {ex.Message}");
                throw;
            }
        }
        return Task.CompletedTask;
    }

    public void OnFrameAccepted() { }

    /// <summary>Holds the picture for <paramref name="count"/> more ticks by writing the last frame again.</summary>
    public void RequestTimelineRepeats(int count)
    {
        if (count <= 0) return;
        lock (_writeLock)
        {
            if (_pipe is not { } pipe || _last is not { } last || Volatile.Read(ref _stopping) != 0)
            {
                Interlocked.Add(ref _repeatsDropped, count);
                return;
            }
            for (var i = 0; i < count; i++) pipe.WriteFrame(last, 0);
            Interlocked.Add(ref _repeats, count);
        }
    }

    public Task WriteAudioAsync(ReadOnlyMemory<byte> pcm, long sampleTicks, CancellationToken ct) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _stopping, 1) != 0) return;
        await _sidecars.FlushMetadataAsync().ConfigureAwait(false);
        if (_pipe is { } pipe)
        {
            _exitCode = await pipe.FinishAsync(TimeSpan.FromSeconds(15), CancellationToken.None).ConfigureAwait(false);
            if (_exitCode != 0) foreach (var line in pipe.StderrTail) _logger.LogError("[x264] {Line}", line);
            pipe.Dispose();
        }
        var file = _outputPath is not null && File.Exists(_outputPath) ? new FileInfo(_outputPath) : null;
        _outputValid = _exitCode == 0 && file is { Length: > 0 };
        if (_outputValid)
        {
            await new SidecarTranscoder(_logger, _ffmpegPath, "[x264]")
                .TranscodePrivateSidecarsAsync(_sidecars.MicrophoneWavPath, _sidecars.VoiceChatWavPath, ct).ConfigureAwait(false);
            _logger.LogInformation("[x264] Recording complete: {OutputPath} ({Bytes} bytes), {Repeats} timeline repeats",
                _outputPath, file!.Length, TimelineRepeatsTotal);
        }
        else
        {
            Degraded?.Invoke($"ffmpeg exited with {_exitCode}");
            _logger.LogError("[x264] Recording FAILED - ffmpeg exit {Code}: {OutputPath}", _exitCode, _outputPath);
        }
    }

    public int? GetExitCode() => _exitCode;

    public bool IsOutputValid() => _outputValid;

    public void StampTimeBase(long gateOpenedUtcTicks, long videoQpc) => _sidecars.StampTimeBase(gateOpenedUtcTicks, videoQpc);

    public void RefineTimeBase(long gateOpenedUtcTicks, long videoQpc) => _sidecars.RefineTimeBase(gateOpenedUtcTicks, videoQpc);

    public string GetSidecarWavPath(string trackName) => _sidecars.GetSidecarWavPath(trackName);

    public void OnGameAudioBytesWritten(long totalBytesWritten) => _sidecars.OnGameAudioBytesWritten(totalBytesWritten);

    public Task SaveWavMetadataAsync(string trackName, long firstFrameUtcTicks, int sampleRate, long totalSamples,
        long? firstRealAudioUtcTicks = null, long? firstRealAudioQpc = null, long wavHeadFrames = 0,
        string? captureMode = null, string? placement = null)
        => _sidecars.SaveWavMetadataAsync(trackName, firstFrameUtcTicks, sampleRate, totalSamples,
            firstRealAudioUtcTicks, firstRealAudioQpc, wavHeadFrames, captureMode ?? "unknown", placement);

    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "[x264] Stop during dispose failed"); }
    }
}
