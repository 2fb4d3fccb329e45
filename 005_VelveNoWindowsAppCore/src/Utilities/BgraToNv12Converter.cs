using System;
using System.Collections.Generic;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
namespace VelveNo.WindowsApp.Core.Utilities;

/// <summary>
/// Converts a BGRA (DXGI_FORMAT_B8G8R8A8_UNORM) texture to NV12 entirely
/// on the D3D11 video processor — no CPU pixel loop, no readback.
///
/// NV12 is the frame format the encoder's GPU path consumes.
/// `VideoProcessorBlt` handles the BGRA→NV12 colour conversion on the GPU's
/// fixed-function video block, keeping the whole capture → scale → encode
/// chain GPU-resident.
///
/// ═══════════════════════════════════════════════════════════════════════
/// Resource ownership:
///   * `_videoDevice` / `_videoContext` / `_videoEnumerator` / `_videoProcessor`
///     are created on `Initialize()` and disposed on re-initialization or in
///     `Dispose()`. The output ring (`_outputs` / `_outputViews`) is created
///     lazily on the first ring conversion and disposed together with them.
///   * Input views are cached per distinct BGRA texture (the frame-pool ring
///     has only a few).
///   * `ConvertBgraToNv12(tex, destination)` creates (and caches) an output
///     view directly on the caller's texture — the scale+convert path writes
///     straight into the caller's slot, no copy at all.
///
/// Color space handling:
///   NV12 Y must be limited range (16–235) and UV limited/chroma-offset (16–240)
///   to decode correctly as BT.709. So we tag NV12 output as limited-range
///   color space and treat BGRA input as full-range RGB (0–255).
/// </summary>
public sealed class BgraToNv12Converter : IDisposable
{
    /// <summary>
    /// Number of owned NV12 textures in the output ring used by
    /// <see cref="ConvertBgraToNv12(ID3D11Texture2D)"/>.
    /// </summary>
    public const int Nv12OutputRingSize = 3;

    private readonly ID3D11Device _device;

    // Video processor objects
    private ID3D11VideoDevice?          _videoDevice;
    private ID3D11VideoContext?         _videoContext;
    private ID3D11VideoProcessorEnumerator? _videoEnumerator;
    private ID3D11VideoProcessor?       _videoProcessor;

    // Persistent output ring (owned textures + their views)
    private readonly ID3D11Texture2D[]                _outputs;
    private readonly ID3D11VideoProcessorOutputView[] _outputViews;
    private int _nextOutput;

    /// <summary>
    /// Cached input views keyed by source-texture COM pointer. The frame
    /// pool ring has only a few slots, so the cache hits on every frame
    /// after warm-up. Each entry holds a strong AddRef on its texture so a
    /// pointer can never be freed-and-reused while its view is cached.
    /// </summary>
    private readonly Dictionary<nint, (ID3D11Texture2D Tex, ID3D11VideoProcessorInputView View)> _inputViews = new();
    private const int MaxCachedInputViews = 16;

    // Config cached from Initialize()
    //   _width/_height   — source (capture) BGRA size
    //   _outputWidth/... — NV12 size we write
    private int _width;
    private int _height;
    private int _outputWidth;
    private int _outputHeight;

    // Resolution string from Initialize() — null when the Initialize(…, outputWidth, outputHeight) overload is used
    private string? _targetResolution;
    private bool _initialized;

    /// <summary>
    /// Cached output views keyed by caller-texture COM pointer for the
    /// scale+convert path (`ConvertBgraToNv12(tex, destination)`).
    /// </summary>
    private readonly Dictionary<nint, ID3D11VideoProcessorOutputView> _externalOutputViews = new();

    /// <summary>Output width the converter writes NV12 at.</summary>
    public int OutputWidth => _outputWidth;

    /// <summary>Output height the converter writes NV12 at.</summary>
    public int OutputHeight => _outputHeight;

    /// <summary>
    /// Create a converter bound to a specific D3D11 device.
    /// The caller keeps ownership of the device and must keep it alive for
    /// the converter's lifetime.
    /// </summary>
    public BgraToNv12Converter(ID3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _outputs     = new ID3D11Texture2D[Nv12OutputRingSize];
        _outputViews = new ID3D11VideoProcessorOutputView[Nv12OutputRingSize];
    }

    /// <summary>
    /// Configure the video-processing pipeline for a fixed source dimension,
    /// with the NV12 output size derived from <paramref name="targetResolution"/>
    /// (e.g. 1080p) via
    /// <see cref="VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.ResolutionHelper.ComputeEffectiveSize"/>.
    /// </summary>
    public void Initialize(int width, int height, string targetResolution)
    {
        if (string.IsNullOrWhiteSpace(targetResolution))
            throw new ArgumentException(
                "Target resolution is required (e.g. \"1080p\" or \"native\").",
                nameof(targetResolution));

        // Same source size and resolution name (case-insensitive) means the pipeline is already
        // valid; any change rebuilds everything, including cached views and the output ring.
        if (_initialized && _width == width && _height == height &&
            string.Equals(_targetResolution, targetResolution, StringComparison.OrdinalIgnoreCase))
            return; // already configured — hot path: no allocations

        // forceEven keeps both output dimensions even, which NV12's half-resolution chroma planes
        // require.
        var (ow, oh) = VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.ResolutionHelper
            .ComputeEffectiveSize(width, height, targetResolution, forceEven: true);
        InitializeCore(width, height, ow, oh, targetResolution);
    }

    /// <summary>
    /// Configure the video-processing pipeline (direct output dimensions).
    ///
    /// Must be called before <see cref="ConvertBgraToNv12"/>. Calling it
    /// again with a different configuration tears down and rebuilds the whole
    /// pipeline (views + output ring).
    /// </summary>
    /// <param name="width">BGRA input width in pixels (the capture region / source dimensions).</param>
    /// <param name="height">BGRA input height in pixels.</param>
    /// <param name="outputWidth">NV12 output width in pixels (render target dimensions).</param>
    /// <param name="outputHeight">NV12 output height in pixels.</param>
    public void Initialize(int width, int height, int outputWidth, int outputHeight)
    {
        if (outputWidth <= 0 || outputHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputWidth), "output size must be positive");

        // Already set up — hot path: no allocations, exits immediately
        if (_initialized && _width == width && _height == height
            && _targetResolution == null
            && _outputWidth == outputWidth && _outputHeight == outputHeight)
            return;

        InitializeCore(width, height, outputWidth, outputHeight, null);
    }

    /// <summary>
    /// Order matters: DisposeVideoProcessor runs before the new sizes are stored, and it clears
    /// _initialized, so a throw anywhere below leaves the converter uninitialized rather than
    /// half-configured.
    /// </summary>
    private void InitializeCore(int width, int height, int outputWidth, int outputHeight, string? targetResolution)
    {
        // Output size is stored before teardown because nothing in DisposeVideoProcessor reads it;
        // the source size and resolution follow after.
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;

        DisposeVideoProcessor();

        _width  = width;
        _height = height;
        _targetResolution = targetResolution;
        // Scaling when any dimension differs.
        bool needsScale = width != _outputWidth || height != _outputHeight;

        // The enumerator, and so every view created from it, is bound to these exact input and
        // output sizes; a size change needs a new enumerator.
        var contentDesc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth       = (uint)width,
            InputHeight      = (uint)height,
            OutputWidth      = (uint)_outputWidth,
            OutputHeight     = (uint)_outputHeight,
            Usage            = needsScale
                ? VideoUsage.PlaybackNormal   // scaling
                : VideoUsage.OptimalSpeed     // no scale
        };

        // Query the video device and the video context from the D3D11 device.
        _videoDevice = _device.QueryInterfaceOrNull<ID3D11VideoDevice>();
        if (_videoDevice == null)
            throw new NotSupportedException("D3D11 device does not support ID3D11VideoDevice.");

        _videoContext = _device.ImmediateContext.QueryInterfaceOrNull<ID3D11VideoContext>();
        if (_videoContext == null)
            throw new NotSupportedException("Could not retrieve ID3D11VideoContext.");

        var enumResult = _videoDevice.CreateVideoProcessorEnumerator(contentDesc, out var enumerator);
        if (enumResult.Failure)
            throw new InvalidOperationException($"CreateVideoProcessorEnumerator failed: 0x{enumResult.Code:X}");
        _videoEnumerator = enumerator!;

        var vpResult = _videoDevice.CreateVideoProcessor(_videoEnumerator, 0, out var processor);
        if (vpResult.Failure)
            throw new InvalidOperationException($"CreateVideoProcessor failed: 0x{vpResult.Code:X}");
        _videoProcessor = processor!;

        // Disable driver auto-processing for deterministic colour conversion
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_videoProcessor, 0, false);

        // Runs before the background colour is chosen, because that choice reads
        // WritesLimitedRange, which is set here.
        SetColorSpaces(_videoContext, _videoEnumerator, _videoProcessor);

        // Black bars = Y'=16 for limited-range NV12, or black RGB (0,0,0)
        // otherwise.
        VideoColor bgColor = WritesLimitedRange
            ? new VideoColor { YCbCr = new VideoColorYCbCrA { Y = 0x10 / 255f, Cb = 0.5f, Cr = 0.5f, A = 1f } }
            : new VideoColor { Rgba  = new VideoColorRgba   { R = 0f,         G = 0f,           B = 0f,           A = 1f } };
        // The second argument says whether bgColor is YCbCr, so it must match the branch used to
        // build bgColor.
        _videoContext.VideoProcessorSetOutputBackgroundColor(_videoProcessor, WritesLimitedRange, bgColor);

        // The destination rect is letterbox-fit so a source whose aspect ratio
        // doesn't match the output keeps its aspect inside black bars.
        var dst      = ComputeDestinationRect(width, height, _outputWidth, _outputHeight);
        // Example: 1280x1024 into 1920x1080 gives dst 286,0 to 1636,1080, so the dest rect is
        // enabled; a 1920x1080 source gives the full surface and the rect is left disabled.
        bool needDestRect = dst.Left != 0 || dst.Top != 0
                         || dst.Right != _outputWidth || dst.Bottom != _outputHeight;
        _videoContext.VideoProcessorSetStreamSourceRect(_videoProcessor, 0, true,
            new RawRect(0, 0, width, height));
        _videoContext.VideoProcessorSetStreamDestRect(_videoProcessor, 0, needDestRect,
            needDestRect ? dst : (RawRect?)null);
        // Disabled target rect means the whole output surface is the target, so the area outside
        // the dest rect is filled with the background colour.
        _videoContext.VideoProcessorSetOutputTargetRect(_videoProcessor, false, null);

        // Restarts the ring rotation at slot 0 for the newly allocated ring.
        _nextOutput  = 0;
        _initialized = true;
    }

    /// <summary>
    /// True when the NV12 output is written with limited-range Y (16–235) and
    /// chroma (16–240) as BT.709. False when the device didn't support the
    /// BT.709 color-space setup.
    /// </summary>
    public bool WritesLimitedRange { get; private set; }

    private void SetColorSpaces(ID3D11VideoContext context,
                                ID3D11VideoProcessorEnumerator enumerator,
                                ID3D11VideoProcessor processor)
    {
        // Reset first so any early return below reports that the limited-range BT.709 setup was
        // not applied.
        WritesLimitedRange = false;
        using var vc1 = context.QueryInterfaceOrNull<ID3D11VideoContext1>();
        if (vc1 == null) return;

        using var enum1 = enumerator.QueryInterfaceOrNull<ID3D11VideoProcessorEnumerator1>();
        // Without the Enumerator1 interface the support check is skipped and the colour spaces are
        // set anyway.
        if (enum1 != null)
        {
            // DXGI_FORMAT_B8G8R8A8_UNORM + full-range RGB → DXGI_FORMAT_NV12 + BT.709 limited-range.
            bool supported = enum1.CheckVideoProcessorFormatConversion(
                Format.B8G8R8A8_UNorm,
                ColorSpaceType.RgbFullG22NoneP709,
                Format.NV12,
                ColorSpaceType.YcbcrStudioG22LeftP709);
            if (!supported) return;
        }

        // VideoContext1 color space setters are void — no return value to propagate.
        vc1.VideoProcessorSetStreamColorSpace1(
            processor,
            0,
            ColorSpaceType.RgbFullG22NoneP709);
        vc1.VideoProcessorSetOutputColorSpace1(
            processor,
            ColorSpaceType.YcbcrStudioG22LeftP709);

        WritesLimitedRange = true;
    }

    /// <summary>
    /// Allocates the output ring (owned NV12 textures + views) once, after
    /// the video processor exists. No-op when already allocated.
    /// </summary>
    private void EnsureOutputRing()
    {
        // The ring is filled all at once, so slot 0 being set means every slot is set.
        if (_outputs[0] != null) return;

        var texDesc = new Texture2DDescription
        {
            Width     = (uint)_outputWidth,
            Height    = (uint)_outputHeight,
            Format    = Format.NV12,
            // RenderTarget — required for ID3D11VideoProcessorOutputView.
            BindFlags = BindFlags.RenderTarget
                      | BindFlags.ShaderResource,
            MipLevels        = 1,
            ArraySize        = 1,
            SampleDescription = new SampleDescription(1, 0),
            CPUAccessFlags   = 0,
            Usage            = ResourceUsage.Default,
            MiscFlags        = ResourceOptionFlags.None
        };

        var outputViewDesc = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D     = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
        };

        for (int i = 0; i < Nv12OutputRingSize; i++)
        {
            var tex = _device.CreateTexture2D(ref texDesc)
                      ?? throw new InvalidOperationException("Failed to create NV12 texture.");

            var result = _videoDevice!.CreateVideoProcessorOutputView(
                tex, _videoEnumerator!, outputViewDesc, out var view);
            // The texture is not yet stored in the ring, so it must be released here; slots filled
            // earlier in this loop stay in the ring and are freed on teardown.
            if (result.Failure || view == null)
            {
                tex.Dispose();
                throw new InvalidOperationException($"CreateVideoProcessorOutputView failed: 0x{result.Code:X}");
            }

            _outputs[i]     = tex;
            _outputViews[i] = view;
        }
    }

    /// <summary>
    /// True once the output ring exists — i.e. at least one
    /// <see cref="ConvertBgraToNv12(ID3D11Texture2D)"/> call has run since the
    /// last (re)initialization.
    /// </summary>
    internal bool HasOutputRing => _outputs[0] != null;

    /// <summary>
    /// Converts a BGRA texture to NV12, scaling + letterbox-fitting it to
    /// the configured output size.
    ///
    /// GPU-to-GPU only; returns a GPU texture with no CPU readback.
    ///
    /// OWNERSHIP: the returned texture belongs to the converter's output ring
    /// and is reused after <see cref="Nv12OutputRingSize"/> further conversions.
    /// For writing into a caller-owned texture use
    /// <see cref="ConvertBgraToNv12(ID3D11Texture2D, ID3D11Texture2D)"/>.
    /// </summary>
    public ID3D11Texture2D ConvertBgraToNv12(ID3D11Texture2D bgraTex)
    {
        if (!_initialized)
            throw new InvalidOperationException(
                "Initialize() must be called before conversion.");

        var srcDesc = bgraTex.Description;
        if (srcDesc.Width != _width || srcDesc.Height != _height)
            throw new InvalidOperationException(
                "BGRA texture size does not match initialized resolution.");

        var inputView = GetOrCreateInputView(bgraTex);
        EnsureOutputRing();

        // Hands out slots 0,1,2,0,... so a returned texture is overwritten on the third conversion
        // after it.
        int slot = _nextOutput;
        _nextOutput = (_nextOutput + 1) % Nv12OutputRingSize;

        var output = _outputViews[slot];

        var stream = new VideoProcessorStream
        {
            Enable          = true,
            OutputIndex     = 0,
            InputFrameOrField = 0,
            PastFrames      = 0,
            FutureFrames    = 0,
            InputSurface    = inputView
        };

        // Only the BLT is queued; the GPU may still be writing when the texture is returned.
        _videoContext!.VideoProcessorBlt(_videoProcessor!, output, 0, 1, new[] { stream });

        return _outputs[slot];
    }

    /// <summary>
    /// Converts a BGRA texture (a captured frame) directly into a CALLER-OWNED
    /// NV12 texture — the scale+convert path. Conversion and letterbox-resize
    /// happen inside one BLT; <paramref name="destination"/> must be an NV12
    /// texture exactly <see cref="OutputWidth"/>×<see cref="OutputHeight"/>.
    ///
    /// OWNERSHIP: no copy — the BLT writes straight into
    /// <paramref name="destination"/>, so callers hold ownership. Output views
    /// on destination textures are cached until re-initialization or
    /// <see cref="Dispose"/>.
    /// </summary>
    public void ConvertBgraToNv12(ID3D11Texture2D bgraTex, ID3D11Texture2D destination)
    {
        if (!_initialized)
            throw new InvalidOperationException(
                "Initialize() must be called before conversion.");

        var srcDesc = bgraTex.Description;
        if (srcDesc.Width != _width || srcDesc.Height != _height)
            throw new InvalidOperationException(
                "BGRA texture size does not match initialized resolution.");

        var dstDesc = destination.Description;
        // Output views come from the enumerator built for this output size, so a differently sized
        // destination is rejected before a view is created.
        if (dstDesc.Width != _outputWidth || dstDesc.Height != _outputHeight)
            throw new InvalidOperationException(
                $"Destination texture is {dstDesc.Width}x{dstDesc.Height} but the converter output is {_outputWidth}x{_outputHeight}.");

        var inputView = GetOrCreateInputView(bgraTex);
        var output = GetOrCreateExternalOutputView(destination);

        var stream = new VideoProcessorStream
        {
            Enable          = true,
            OutputIndex     = 0,
            InputFrameOrField = 0,
            PastFrames      = 0,
            FutureFrames    = 0,
            InputSurface    = inputView
        };

        _videoContext!.VideoProcessorBlt(_videoProcessor!, output, 0, 1, new[] { stream });
    }

    /// <summary>
    /// Computes the output-space rectangle a source of
    /// <paramref name="sourceWidth"/>×<paramref name="sourceHeight"/> occupies
    /// when letterbox-fit inside an output surface of
    /// <paramref name="outputWidth"/>×<paramref name="outputHeight"/>.
    ///
    /// Rules:
    ///   scale       = min(outputWidth/sourceWidth, outputHeight/sourceHeight)
    ///   fitWidth    = round(sourceWidth  * scale), EVEN-aligned
    ///   fitHeight   = round(sourceHeight * scale), EVEN-aligned
    ///   If |fitWidth  - outputWidth|  &lt;= 2 px: snap to outputWidth
    ///   If |fitHeight - outputHeight| &lt;= 2 px: snap to outputHeight
    ///   Centre the snapped rect inside the output surface, EVEN-aligned
    ///   on every edge so chroma planes don't straddle a sample boundary.
    /// </summary>
    public static RawRect ComputeDestinationRect(int sourceWidth, int sourceHeight,
                                                  int outputWidth, int outputHeight)
    {
        // A zero or negative source has no aspect ratio, so the whole output surface is used.
        if (sourceWidth <= 0 || sourceHeight <= 0)
            return new RawRect(0, 0, outputWidth, outputHeight);

        double scale = Math.Min(
            (double)outputWidth / sourceWidth,
            (double)outputHeight / sourceHeight);

        // & ~1 rounds down to even. Example: 1280x1024 into 1920x1080: scale = min(1.5, 1.0547) =
        // 1.0547, fitWidth = round(1350) = 1350, fitHeight = 1080.
        int fitWidth  = (int)Math.Round(sourceWidth  * scale) & ~1;
        int fitHeight = (int)Math.Round(sourceHeight * scale) & ~1;

        // Within 2 px, bars too thin to matter are dropped. Example: a computed 1918 becomes 1920.
        if (Math.Abs(fitWidth  - outputWidth)  <= 2) fitWidth  = outputWidth;
        if (Math.Abs(fitHeight - outputHeight) <= 2) fitHeight = outputHeight;

        // Example: (1920-1350)/2 = 285, made even to 284, giving left 284 and right 1634.
        int left = ((outputWidth  - fitWidth)  / 2) & ~1;
        int top  = ((outputHeight - fitHeight) / 2) & ~1;

        return new RawRect(left, top, left + fitWidth, top + fitHeight);
    }

    /// <summary>
    /// Views on caller-owned destination textures, keyed by native pointer.
    /// </summary>
    private ID3D11VideoProcessorOutputView GetOrCreateExternalOutputView(ID3D11Texture2D destination)
    {
        // Keyed by native pointer with no AddRef, unlike the input cache; entries live until
        // re-initialization or Dispose.
        var ptr = destination.NativePointer;
        if (_externalOutputViews.TryGetValue(ptr, out var existing))
            return existing;

        var outputViewDesc = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D     = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
        };

        var result = _videoDevice!.CreateVideoProcessorOutputView(
            destination, _videoEnumerator!, outputViewDesc, out var view);
        if (result.Failure || view == null)
            throw new InvalidOperationException(
                $"CreateVideoProcessorOutputView (external) failed: 0x{result.Code:X}");

        _externalOutputViews[ptr] = view;
        return view;
    }

    /// <summary>Release all cached external output views.</summary>
    private void ClearExternalOutputViews()
    {
        foreach (var view in _externalOutputViews.Values)
            view.Dispose();
        _externalOutputViews.Clear();
    }

    private ID3D11VideoProcessorInputView GetOrCreateInputView(ID3D11Texture2D bgraTex)
    {
        var ptr = bgraTex.NativePointer;
        if (_inputViews.TryGetValue(ptr, out var existing))
            return existing.View;

        // Clearing the whole cache, rather than evicting one entry, keeps the logic simple; with a
        // small frame-pool ring, hitting 16 entries only happens when textures keep changing.
        if (_inputViews.Count >= MaxCachedInputViews)
        {
            // Ring rotated past cache — drop everything, rebuild lazily.
            ClearInputViews();
        }

        var inputViewDesc = new VideoProcessorInputViewDescription
        {
            FourCC        = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D     = new Texture2DVideoProcessorInputView
            {
                MipSlice    = 0,
                ArraySlice  = 0
            }
        };

        var result = _videoDevice!.CreateVideoProcessorInputView(
            bgraTex,
            _videoEnumerator!,
            inputViewDesc,
            out var vpInputView);
        if (result.Failure || vpInputView == null)
            throw new InvalidOperationException(
                $"CreateVideoProcessorInputView failed: 0x{result.Code:X}");

        // AddRef pins the COM texture for the cache entry's lifetime so its
        // address can't be reused while the view cache still resolves that pointer.
        var pinned = new ID3D11Texture2D(bgraTex.NativePointer);
        pinned.AddRef();
        _inputViews[ptr] = (pinned, vpInputView);
        return vpInputView;
    }

    /// <summary>Release all cached input views.</summary>
    private void ClearInputViews()
    {
        foreach (var (tex, view) in _inputViews.Values)
        {
            view.Dispose();
            // Views are released before their textures, so no cached view outlives the texture it
            // refers to.
            tex.Dispose();   // releases the pin AddRef
        }
        _inputViews.Clear();
    }

    private void DisposeVideoProcessor()
    {
        ClearInputViews();
        ClearExternalOutputViews();

        // Slots are nulled after disposal so EnsureOutputRing sees slot 0 empty and rebuilds the
        // ring, and a second Dispose does not release anything twice.
        for (int i = 0; i < Nv12OutputRingSize; i++)
        {
            _outputViews[i]?.Dispose();
            _outputViews[i] = null!;

            _outputs[i]?.Dispose();
            _outputs[i] = null!;
        }

        // Released in reverse order of creation: the processor first, then the enumerator, then
        // the context and device queried from the D3D11 device.
        _videoProcessor?.Dispose();
        _videoEnumerator?.Dispose();
        _videoContext?.Dispose();
        _videoDevice?.Dispose();

        _videoProcessor  = null;
        _videoEnumerator = null;
        _videoContext    = null;
        _videoDevice     = null;
        _initialized     = false;
    }

    /// <summary>
    /// Dispose the converter and all GPU resources (views + output ring).
    /// </summary>
    public void Dispose() => DisposeVideoProcessor();
}
