using System;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace VelveNo.WindowsApp.Core.Utilities;

/// <summary>
/// One-shot NV12 → BGRA conversion via the D3D11 video processor.
/// All per-call video-processing resources are created and released within
/// the call; only the resulting BGRA texture is handed to the caller.
/// </summary>
public static class VideoProcessorHelper
{
    /// <summary>
    /// Converts an NV12 texture to BGRA (DXGI_FORMAT_B8G8R8A8_UNORM)
    /// using the D3D11 VideoProcessor — a fixed-function hardware blit.
    ///
    /// The conversion happens entirely on the GPU, with no CPU pixel loop.
    /// </summary>
    /// <param name="device">D3D11 device that owns the source texture.</param>
    /// <param name="nv12Texture">NV12 source texture.</param>
    /// <param name="width">Texture width in pixels.</param>
    /// <param name="height">Texture height in pixels.</param>
    /// <returns>BGRA texture with same dimensions as nv12Texture. Caller owns.</returns>
    public static ID3D11Texture2D ConvertNV12ToBgra(
        ID3D11Device device,
        ID3D11Texture2D nv12Texture,
        int width, int height)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        if (nv12Texture == null) throw new ArgumentNullException(nameof(nv12Texture));

        // The immediate-context wrapper is released at the end of the call; the device itself
        // stays with the caller.
        using var ctx = device.ImmediateContext;

        // ── 1. Query interfaces ──────────────────────────────────────────────
        using var videoDevice = device.QueryInterfaceOrNull<ID3D11VideoDevice>();
        if (videoDevice == null)
            throw new NotSupportedException("D3D11Device does not support ID3D11VideoDevice. No HW video processing available.");

        // ── 2. Create video processor enumerator ───────────────────────────────
        var contentDesc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)width,
            InputHeight = (uint)height,
            OutputWidth = (uint)width,
            OutputHeight = (uint)height,
            Usage = VideoUsage.PlaybackNormal
        };

        var enumResult = videoDevice.CreateVideoProcessorEnumerator(contentDesc, out var enumerator);
        if (enumResult.Failure)
            throw new InvalidOperationException($"CreateVideoProcessorEnumerator failed: 0x{enumResult.Code:X}");

        // The enumerator is released in finally on every path, including a throw from the
        // processor, texture or view creation below.
        try
        {
            // ── 3. Create video processor ─────────────────────────────────────
            var vpResult = videoDevice.CreateVideoProcessor(enumerator, 0, out var processor);
            if (vpResult.Failure)
                throw new InvalidOperationException($"CreateVideoProcessor failed: 0x{vpResult.Code:X}");

            using (processor)
            {
                // ── 4. Create BGRA output texture ──────────────────────────────
                var bgraDesc = nv12Texture.Description;
                bgraDesc.Format = Format.B8G8R8A8_UNorm;
                bgraDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;

                var bgraTex = device.CreateTexture2D(ref bgraDesc);
                if (bgraTex == null)
                    throw new InvalidOperationException("Failed to create texture.");

                // The new texture is the only resource handed to the caller, so it is released if
                // any step before the return throws.
                try
                {
                    // ── 5–7. Input view + BLT ───────────────────────────────────
                    using var videoContext = ctx.QueryInterfaceOrNull<ID3D11VideoContext>();
                    if (videoContext == null)
                        throw new NotSupportedException("Could not retrieve ID3D11VideoContext.");

                    // Create input view for NV12
                    var inputViewDesc = new VideoProcessorInputViewDescription
                    {
                        FourCC = 0,
                        ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                        Texture2D = new Texture2DVideoProcessorInputView
                        {
                            MipSlice = 0,
                            ArraySlice = 0
                        }
                    };

                    var inputViewResult = videoDevice.CreateVideoProcessorInputView(
                        nv12Texture,
                        enumerator!,
                        inputViewDesc,
                        out var vpInputView);

                    if (inputViewResult.Failure || vpInputView == null)
                        throw new InvalidOperationException($"CreateVideoProcessorInputView failed: 0x{inputViewResult.Code:X}");

                    using (vpInputView)
                    {
                        // Create output view for BGRA
                        var outputViewDesc = new VideoProcessorOutputViewDescription
                        {
                            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
                        };

                        var outputViewResult = videoDevice.CreateVideoProcessorOutputView(
                            bgraTex,
                            enumerator!,
                            outputViewDesc,
                            out var vpOutputView);

                        if (outputViewResult.Failure || vpOutputView == null)
                            throw new InvalidOperationException($"CreateVideoProcessorOutputView failed: 0x{outputViewResult.Code:X}");

                        using (vpOutputView)
                        {
                            // Background color (black)
                            var bgColor = new VideoColor { YCbCr = new VideoColorYCbCrA { Y = 0.0f, Cb = 0.5f, Cr = 0.5f, A = 1.0f } };
                            videoContext.VideoProcessorSetOutputBackgroundColor(processor, false, bgColor);

                            // ── 7. Stream + VideoProcessorBlt ─────────────────────────
                            var stream = new VideoProcessorStream
                            {
                                Enable = true,
                                OutputIndex = 0,
                                InputFrameOrField = 0,
                                PastFrames = 0,
                                FutureFrames = 0,
                                InputSurface = vpInputView
                            };

                            // The BLT is only queued on the context; callers reading the result on
                            // the CPU rely on later D3D11 calls to order the copy after it.
                            videoContext.VideoProcessorBlt(processor, vpOutputView, 0, 1, new[] { stream });
                            return bgraTex;
                        }
                    }
                }
                catch
                {
                    bgraTex.Dispose();
                    throw;
                }
            }
        }
        finally
        {
            enumerator.Dispose();
        }
    }

}
