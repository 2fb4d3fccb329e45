using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

/// <summary>
/// The ffmpeg encoder: each frame is read back from the GPU as BGRA and piped into an ffmpeg child
/// that encodes with the machine's hardware encoder (h264/av1 on nvenc, amf or qsv) into a
/// fragmented MP4. Audio stays in the WAV sidecars, muxed at finalization.
/// </summary>
public sealed class FFmpegEncoder : IEncoder2
{
    private readonly ILogger _logger;
    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly MediaToolsOptions _mediaTools;
    private readonly string _kind;
    private readonly RecordingSidecarState _sidecars;
    private readonly object _writeLock = new();

    private NvencMuxProcess? _pipe;
    private ID3D11Texture2D? _staging;
    private ID3D11Multithread? _multithread;
    private byte[] _frame = [];
    private bool _hasFrame;
    private int _width;
    private int _height;
    private string? _outputPath;
    private int _repeats;
    private int _repeatsDropped;
    private int? _exitCode;
    private bool _outputValid;
    private int _stopping;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public FFmpegEncoder(ILogger logger, ID3D11DeviceProvider deviceProvider, MediaToolsOptions mediaTools, string encoderKind)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _mediaTools = mediaTools ?? throw new ArgumentNullException(nameof(mediaTools));
        _kind = string.IsNullOrWhiteSpace(encoderKind) ? "nvenc" : encoderKind;
        _sidecars = new RecordingSidecarState(logger, "[ffmpeg]");
    }

    /// <summary>The audio-pipe hooks WasapiAudioCapture subscribes to; this encoder opens no audio pipe, so neither fires.</summary>
    public event Action<Stream>? AudioPipeReady;

    /// <inheritdoc cref="AudioPipeReady"/>
    public event Action<Stream>? AudioPipeRotated;

    /// <summary>True when the video timeline waits on the audio pipe before it starts (never: video paces itself).</summary>
    public bool DidPacerGateOnAudio => false;

    public event Action<string>? Degraded;
    public event Action<string>? Failed;

    public Func<Task>? BeforeEncoderLaunch { get; set; }

    public string EncoderKind { get; private set; } = "ffmpeg";

    public int TimelineRepeatsTotal => Volatile.Read(ref _repeats);

    public int TimelineRepeatsDroppedTotal => Volatile.Read(ref _repeatsDropped);

    public Task StartAsync(EffectiveRecordingOptions options, string outputPath, CancellationToken ct)
        => StartAsync(options, outputPath, 1920, 1080, ct);

    public Task StartAsync(EffectiveRecordingOptions options, string outputPath, int srcWidth, int srcHeight, CancellationToken ct)
        => StartAsync(options, outputPath, srcWidth, srcHeight, ct, TimeSpan.FromSeconds(30));

    public async Task StartAsync(EffectiveRecordingOptions options, string outputPath, int srcWidth, int srcHeight,
        CancellationToken ct, TimeSpan startupTimeout)
    {
        if (_pipe is not null) throw new InvalidOperationException("FFmpegEncoder is single-use");
        _outputPath = outputPath ?? throw new ArgumentNullException(nameof(outputPath));
        _width = srcWidth;
        _height = srcHeight;
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
        _sidecars.Begin(options, outputPath);

        var codec = options.CodecFamily.Equals("av1", StringComparison.OrdinalIgnoreCase) ? "av1" : "h264";
        var encoder = EncoderArgSets.EncoderFor(_kind, codec);
        EncoderKind = encoder;
        var arguments = BuildArguments(options, encoder, srcWidth, srcHeight, outputPath);
        _logger.LogInformation("[ffmpeg] ffmpeg {Args}", arguments);

        if (BeforeEncoderLaunch is not null)
        {
            try { await BeforeEncoderLaunch().ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "[ffmpeg] BeforeEncoderLaunch hook failed; continuing without it"); }
        }

        _pipe = NvencMuxProcess.StartForTest(_logger, _mediaTools.FfmpegPath, arguments, NvencMuxProcess.DefaultStallTimeout, ivf: false);
        _ready.TrySetResult();
    }

    internal static string BuildArguments(EffectiveRecordingOptions options, string encoder, int srcWidth, int srcHeight,
        string outputPath)
    {
        var codec = encoder.StartsWith("av1", StringComparison.Ordinal) ? "av1" : "h264";
        var kind = encoder[(encoder.IndexOf('_') + 1)..];
        var (w, h) = ResolutionHelper.ComputeEffectiveSize(srcWidth, srcHeight, options.Resolution);
        var maxRate = EncoderArgSets.CapMaxRateKbps(
            EncoderArgSets.MaxRateKbpsFor(w, h, options.Fps, options.Quality, codec), options.MaxBitrateMbps);
        var cq = EncoderArgSets.ConstantQualityFor(options.Quality, codec);
        var rate = kind switch
        {
            "amf" => $"-quality quality -rc vbr_peak -qp_i {cq} -qp_p {cq} -b:v {maxRate / 2}k -maxrate {maxRate}k",
            "qsv" => $"-preset medium -global_quality {cq} -maxrate {maxRate}k -bufsize {maxRate * 2}k",
            _ => $"-preset p5 -tune hq -rc vbr -cq {cq} -b:v 0 -maxrate {maxRate}k -bufsize {maxRate * 2}k",
        };
        var scale = w != srcWidth || h != srcHeight ? $"-vf scale={w}:{h} " : string.Empty;
        return "-hide_banner -loglevel warning "
               + $"-f rawvideo -pix_fmt bgra -s {srcWidth}x{srcHeight} -framerate {options.Fps} -i pipe:0 "
               + "-map 0:v " + scale
               + $"-c:v {encoder} {rate} -g {EncoderArgSets.GopFor(options.Fps)} -pix_fmt nv12 "
               + "-color_primaries bt709 -colorspace bt709 -color_trc bt709 -color_range tv "
               + $"-movflags +frag_keyframe+empty_moov -y \"{outputPath.Replace("\"", string.Empty)}\"";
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
                ReadBack(frame.Frame);
                pipe.WriteFrame(_frame, 0);
                _hasFrame = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ffmpeg] Writing a frame failed");
                Failed?.Invoke($"ffmpeg encoder failed: {ex.Message}");
                throw;
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Copies the frame's texture into a CPU-readable staging texture and packs its rows.</summary>
    private void ReadBack(CapturedFrame frame)
    {
        var device = _deviceProvider.D3D11Device;
        var context = _deviceProvider.ImmediateContext;
        _multithread ??= ((SharpGen.Runtime.ComObject)device).QueryInterfaceOrNull<ID3D11Multithread>();
        if (frame.Width != _width || frame.Height != _height)
            throw new InvalidOperationException($"frame size changed to {frame.Width}x{frame.Height}; the pipe takes {_width}x{_height}");

        if (_staging is null)
        {
            _staging = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)_width,
                Height = (uint)_height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read,
            });
            _frame = new byte[_width * _height * 4];
        }

        _multithread?.Enter();
        try
        {
            using (var source = SurfaceInteropHelper.GetD3D11TextureFromDirect3DSurface(frame.Surface))
            {
                context.CopyResource(_staging, source);
            }
            var mapped = context.Map(_staging, 0, MapMode.Read);
            try
            {
                var rowBytes = _width * 4;
                for (var y = 0; y < _height; y++)
                {
                    Marshal.Copy(mapped.DataPointer + (nint)(y * mapped.RowPitch), _frame, y * rowBytes, rowBytes);
                }
            }
            finally
            {
                context.Unmap(_staging, 0);
            }
        }
        finally
        {
            _multithread?.Leave();
        }
    }

    public void OnFrameAccepted() { }

    /// <summary>Holds the picture for <paramref name="count"/> more ticks by writing the last frame again.</summary>
    public void RequestTimelineRepeats(int count)
    {
        if (count <= 0) return;
        var pipe = _pipe;
        lock (_writeLock)
        {
            if (pipe is null || !_hasFrame || Volatile.Read(ref _stopping) != 0)
            {
                Interlocked.Add(ref _repeatsDropped, count);
                return;
            }
            for (var i = 0; i < count; i++) pipe.WriteFrame(_frame, 0);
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
            if (_exitCode != 0) foreach (var line in pipe.StderrTail) _logger.LogError("[ffmpeg] {Line}", line);
            pipe.Dispose();
        }
        var file = _outputPath is not null && File.Exists(_outputPath) ? new FileInfo(_outputPath) : null;
        _outputValid = _exitCode == 0 && file is { Length: > 10 * 1024 };
        if (_outputValid)
        {
            await new SidecarTranscoder(_logger, _mediaTools.FfmpegPath, "[ffmpeg]")
                .TranscodePrivateSidecarsAsync(_sidecars.MicrophoneWavPath, _sidecars.VoiceChatWavPath, ct).ConfigureAwait(false);
            _logger.LogInformation("[enc] Recording complete: {OutputPath} ({SizeMB:F2} MB), {Repeats} timeline repeats",
                _outputPath, file!.Length / 1_048_576.0, TimelineRepeatsTotal);
        }
        else
        {
            Degraded?.Invoke($"ffmpeg exited with {_exitCode}");
            _logger.LogError("[enc] Recording FAILED - ffmpeg exit {Code}: {OutputPath}", _exitCode, _outputPath);
        }
        _staging?.Dispose();
        _staging = null;
        _multithread?.Dispose();
        _multithread = null;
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
        catch (Exception ex) { _logger.LogWarning(ex, "[ffmpeg] Stop during dispose failed"); }
    }
}
