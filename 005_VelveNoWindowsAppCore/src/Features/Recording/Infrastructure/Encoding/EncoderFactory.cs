using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

/// <summary>
/// Picks the encoder for a recording from the startup probe's verdict: the in-process NVENC encoder
/// when its smoke probe passed (and the ffmpeg encoder is not forced), otherwise the ffmpeg encoder
/// on the best hardware family the probe found.
/// </summary>
public sealed class EncoderFactory : IEncoderFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly EncoderOptions _options;
    private readonly Func<ID3D11DeviceProvider> _deviceProvider;
    private readonly IOptions<MediaToolsOptions> _mediaTools;
    private readonly IHardwareEncoderGate _gate;
    private readonly INvEncApiProvider _nvEncApi;

    internal EncoderFactory(
        ILoggerFactory loggerFactory,
        IOptions<EncoderOptions> options,
        Func<ID3D11DeviceProvider> deviceProvider,
        IOptions<MediaToolsOptions> mediaTools,
        IHardwareEncoderGate gate,
        INvEncApiProvider nvEncApi)
    {
        _loggerFactory = loggerFactory;
        _options = options.Value;
        _deviceProvider = deviceProvider;
        _mediaTools = mediaTools;
        _gate = gate;
        _nvEncApi = nvEncApi;
    }

    public IEncoder Create()
    {
        if (!_options.ForceFfmpegEncoder && _gate.NativeNvenc is { Available: true })
        {
            return new NvencNativeEncoder(_loggerFactory.CreateLogger<NvencNativeEncoder>(), _deviceProvider(),
                _mediaTools, _nvEncApi.GetApi());
        }
        return CreateFallback();
    }

    public IEncoder CreateFallback()
        => new FFmpegEncoder(_loggerFactory.CreateLogger<FFmpegEncoder>(), _deviceProvider(), MediaTools(),
            _gate.BestEncoderName ?? "nvenc");

    private MediaToolsOptions MediaTools()
    {
        var tools = _mediaTools.Value;
        // Encoder:FfmpegPath, when set, names the binary for the encoder only.
        return string.IsNullOrWhiteSpace(_options.FfmpegPath)
            ? tools
            : new MediaToolsOptions { FfmpegPath = _options.FfmpegPath, ProbeTimeoutMs = tools.ProbeTimeoutMs };
    }
}
