using Microsoft.Extensions.Logging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// The conversion pass: one full-screen triangle per frame, recorded on the deferred context and
/// executed on the immediate one.
/// </summary>
public sealed partial class HdrToSdrFrameConverter
{
    /// <summary>
    /// Tone-maps the (width x height) region of <paramref name="source"/> at (sourceX, sourceY) into
    /// <paramref name="target"/>. <paramref name="rtv"/> is the caller's cached render-target view
    /// over <paramref name="target"/>: created here when null and then kept by the caller.
    /// Returns false (and the frame is dropped) when the converter failed or is disposed.
    /// </summary>
    public bool TryConvert(
        ID3D11Texture2D source,
        ID3D11Texture2D target,
        ref ID3D11RenderTargetView? rtv,
        int width,
        int height,
        int sourceX,
        int sourceY)
    {
        lock (_lock)
        {
            if (_failed)
                return false;

            try
            {
                EnsureInitialized();
                if (_whiteLevelStale)
                    RefreshWhiteScale();

                var device = _deviceProvider.D3D11Device;
                if (rtv is null)
                {
                    rtv = device.CreateRenderTargetView(target);
                    RenderTargetViewsCreated++;
                }

                var srv = GetSourceView(source);
                _paramsScratch[0] = new ShaderParams
                {
                    WhiteScale = _whiteScale,
                    OffsetX = sourceX,
                    OffsetY = sourceY,
                };

                var ctx = _deferred!;
                ctx.UpdateSubresource(_paramsScratch, _cb!);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                ctx.IASetInputLayout(null);
                ctx.VSSetShader(_vs);
                ctx.PSSetShader(_ps);
                ctx.PSSetConstantBuffer(0, _cb);
                ctx.PSSetShaderResource(0, srv);
                ctx.RSSetViewport(new Viewport(0, 0, width, height));
                ctx.OMSetRenderTargets(rtv);
                ctx.Draw(3, 0);
                // Unbind the source so the capture pool can reuse its texture.
                ctx.PSSetShaderResource(0, null!);
                using var commands = ctx.FinishCommandList(false);
                _deviceProvider.ImmediateContext.ExecuteCommandList(commands, false);
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                _logger.LogError(ex, "HDR->SDR tone mapping failed; HDR frames are dropped from now on");
                return false;
            }
        }
    }
}
