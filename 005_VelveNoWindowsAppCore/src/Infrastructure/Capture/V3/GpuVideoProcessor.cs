/*
 * Wraps a Direct3D 11 video processor that converts BGRA textures to NV12 on the GPU. The
 * constructor queries the video device and the video context from the given device, then builds a
 * processor enumerator and a processor for a fixed progressive size at 60/1. Each
 * ConvertBgraToNv12 call creates a new shared NV12 texture, wraps the source and target in
 * temporary processor views and runs one blit on the immediate context. Dispose releases the
 * processor objects and the queried interfaces but leaves the device to its owner.
 */
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace VelveNo.WindowsApp.Core.Infrastructure.Capture.V3;

public sealed class GpuVideoProcessor : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    /// <summary>
    /// These fields are assigned in InitializeVideoProcessor, outside the constructor, so they are
    /// not readonly.
    /// </summary>
    private ID3D11VideoProcessorEnumerator _vpEnum;
    private ID3D11VideoProcessor _videoProcessor;

    public GpuVideoProcessor(ID3D11Device device, int width, int height)
    {
        _device = device;
        // Each QueryInterface result holds its own COM reference, and Dispose releases it.
        _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = device.ImmediateContext.QueryInterface<ID3D11VideoContext>();
        InitializeVideoProcessor(width, height);
    }

    private void InitializeVideoProcessor(int width, int height)
    {
        // **STOCK VALIDATION:** Ensure dimensions are valid before creating Video Processor resources.
        // Invalid dimensions (e.g., 0 or negative) will cause a fatal error in the driver/API.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("Width and height must be positive integers.");
        }

        // Ensure dimensions are multiples of 2 (standard for many video formats).
        if (width % 2 != 0 || height % 2 != 0)
        {
             throw new ArgumentException("Width and height must be even numbers (e.g., multiples of 2) for most video formats like NV12.");
        }

        // Input and output sizes are equal, so the blit converts the format without scaling.
        var vpDesc = new VideoProcessorContentDescription
        {
            InputWidth = (uint)width,
            InputHeight = (uint)height,
            OutputWidth = (uint)width,
            OutputHeight = (uint)height,
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational { Numerator = 60, Denominator = 1 },
            OutputFrameRate = new Rational { Numerator = 60, Denominator = 1 },
            Usage = VideoUsage.PlaybackNormal
        };

        try 
        {
            _vpEnum = _videoDevice.CreateVideoProcessorEnumerator(vpDesc);
            // Index 0 selects the first rate-conversion capability the enumerator reports.
            _videoProcessor = _videoDevice.CreateVideoProcessor(_vpEnum, 0);
        }
        catch (SharpGenException ex)
        {
             // Rethrow with context
             throw new InvalidOperationException("Failed to create video processor enumerator. Ensure the dimensions, frame rates, and format are supported by the device.", ex);
        }
    }

    public ID3D11Texture2D ConvertBgraToNv12(ID3D11Texture2D bgraTex)
    {
        if (_vpEnum == null) throw new Exception("vpEnum is null");

        // The source description is copied, so the NV12 texture keeps its width, height, mip and
        // array settings; only format, usage, bind flags and misc flags change.
        var nv12Desc = bgraTex.Description;
        nv12Desc.Format = Format.NV12;
        nv12Desc.Usage = ResourceUsage.Default;
        nv12Desc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
        // The Shared flag lets another device open the texture through DXGI sharing.
        nv12Desc.MiscFlags = ResourceOptionFlags.Shared;

        // The caller owns the returned texture and must dispose it.
        var nv12Tex = _device.CreateTexture2D(nv12Desc);

        var inputViewDesc = new VideoProcessorInputViewDescription
        {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 }
        };

        // Both views are released when the call returns, after the blit has been queued on the
        // immediate context.
        using var inputView = _videoDevice.CreateVideoProcessorInputView(bgraTex, _vpEnum, inputViewDesc);

        var outputViewDesc = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
        };

        using (var outputView = _videoDevice.CreateVideoProcessorOutputView(nv12Tex, _vpEnum, outputViewDesc))
        {
            var stream = new VideoProcessorStream
            {
                Enable = true,
                OutputIndex = 0,
                InputFrameOrField = 0,
                PastFrames = 0,
                FutureFrames = 0,
                InputSurface = inputView
            };

            // Output frame 0 with a single enabled stream, which reads input frame 0 and no past
            // or future frames.
            _videoContext.VideoProcessorBlt(_videoProcessor, outputView, 0, 1, new[] { stream });
        }

        return nv12Tex;
    }

    public void Dispose()
    {
        // The processor is released before the enumerator it was created from.
        _videoProcessor?.Dispose();
        _vpEnum?.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
        // The device is not disposed here.
    }
}
