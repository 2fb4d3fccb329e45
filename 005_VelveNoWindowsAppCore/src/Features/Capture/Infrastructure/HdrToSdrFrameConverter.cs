using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// Tone-maps an scRGB HDR surface (DXGI_FORMAT_R16G16B16A16_FLOAT, linear 709 primaries,
/// ~1.0 = SDR reference white) into an 8-bit sRGB BGRA surface, entirely on the GPU.
/// The shader is a full-screen triangle, not a compute pass.
/// </summary>
public sealed partial class HdrToSdrFrameConverter : IDisposable
{
    /// <summary>
    /// Direct P/Invoke of D3DCompile from the d3dcompiler_47.dll that Windows ships.
    /// ExactSpelling pins the undecorated entry point.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", ExactSpelling = true,
        CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern int D3DCompile(
        byte[] pSrcData, nuint srcDataSize,
        string? pSourceName,
        nint pDefines,
        nint pInclude,
        string pEntrypoint, string pTarget,
        uint flags1, uint flags2,
        out nint ppCode, out nint ppErrorMsgs);

    /// <summary>
    /// Compiled at runtime for both entry points; the cbuffer layout here must match ShaderParams
    /// field for field, 16-byte rows: whiteScale plus 12 bytes pad, then srcOffset plus 8 bytes
    /// pad.
    /// </summary>
    private const string ShaderSource = @"
cbuffer Params : register(b0) { float whiteScale; float3 _pad; int2 srcOffset; int2 _pad2; };
Texture2D<float4> Src : register(t0);

struct VSOut { float4 pos : SV_Position; };

VSOut VSMain(uint id : SV_VertexID)
{
    // Full-screen triangle: (-1,1) (3,1) (-1,-3), clockwise = front with default rasterizer state.
    VSOut o;
    float2 uv = float2((id << 1) & 2, id & 2);
    o.pos = float4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);
    return o;
}

float SrgbEncode(float c)
{
    return c <= 0.0031308 ? c * 12.92 : 1.055 * pow(c, 1.0 / 2.4) - 0.055;
}

float4 PSMain(float4 pos : SV_Position) : SV_Target
{
    float3 c = Src.Load(int3(int2(pos.xy) + srcOffset, 0)).rgb * whiteScale;
    c = max(c, 0.0);                        // scRGB may carry wide-gamut negatives
    float m = max(c.r, max(c.g, c.b));
    if (m > 1.0) c /= m;                    // hue-preserving clamp of HDR highlights
    return float4(SrgbEncode(c.r), SrgbEncode(c.g), SrgbEncode(c.b), 1.0);
}
";

    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly ILogger _logger;
    private readonly IntPtr _hwnd;
    // Null (the production ctor) = re-query the SDR white level once per session;
    // set (the test ctor) = use this value.
    private readonly float? _explicitSdrWhiteNits;

    private readonly object _lock = new();
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _ps;
    private ID3D11Buffer? _cb;
    private ID3D11DeviceContext? _deferred;
    /// <summary>
    /// One-element array so the constant buffer upload can take the params by span without a
    /// per-frame allocation.
    /// </summary>
    private readonly ShaderParams[] _paramsScratch = new ShaderParams[1];

    // Per-source-texture SRVs. Each SRV holds a reference on its texture, so the
    // cache is bounded at a small N to keep it from pinning many textures in VRAM.
    // Linear-scan array: the least-recently-used entry is replaced when full.
    private const int MaxCachedSourceViews = 4;

    /// <summary>
    /// A slot is empty when View is null; Texture alone never marks occupancy.
    /// </summary>
    private readonly SourceView[] _sourceViews = new SourceView[MaxCachedSourceViews];
    private int _cachedSourceViews; // mirrors the fill count for the Volatile getter
    /// <summary>
    /// Starts at 0 and is pre-incremented, so the first conversion stamps 1 and an empty entry's
    /// LastUsed of 0 always looks oldest.
    /// </summary>
    private long _conversions;       // monotonic stamp for LRU aging; guarded by _lock
    
    // Entries unused for this many conversions are stale and get released.
    private const long StaleAfterConversions = 8;

    private float _whiteScale = 1f;
    /// <summary>
    /// Starts stale so the first conversion resolves the white level before any draw.
    /// </summary>
    private bool _whiteLevelStale = true;
    private bool _initialized;
    /// <summary>
    /// Once set (including by Dispose), conversions are expected to be refused rather than
    /// rebuilding GPU objects.
    /// </summary>
    private bool _failed;

    /// <summary>Production ctor: the SDR white level resolves from the monitor of the target window.</summary>
    public HdrToSdrFrameConverter(
        ID3D11DeviceProvider deviceProvider,
        ILogger<HdrToSdrFrameConverter> logger,
        IntPtr hwnd)
    {
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hwnd = hwnd;
    }

    /// <summary>
    /// Test ctor: the white level is a constructor parameter, so tests need no
    /// Windows API call.
    /// </summary>
    internal HdrToSdrFrameConverter(
        ID3D11DeviceProvider deviceProvider,
        ILogger logger,
        float sdrWhiteNits)
    {
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _explicitSdrWhiteNits = sdrWhiteNits;
    }

    /// <summary>
    /// Sequential layout keeps field order and offsets identical to the HLSL Params cbuffer; 32
    /// bytes, a multiple of 16 as constant buffers require.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShaderParams
    {
        public float WhiteScale;
        public float Pad0, Pad1, Pad2;
        public int OffsetX;
        public int OffsetY;
        public int Pad3, Pad4;
    }

    private struct SourceView
    {
        public IntPtr Texture;                        // the source ID3D11Texture2D
        public ID3D11ShaderResourceView? View;        // cached SRV over that surface; owns a texture reference
        public long LastUsed;                         // converter conversion stamp, for LRU replacement
    }

    /// <summary>
    /// Tone-maps the (width x height) region of source starting at (sourceX, sourceY)
    /// into target. The render-target view is created for this call only.
    /// </summary>
    public bool TryConvert(
        ID3D11Texture2D source,
        ID3D11Texture2D target,
        int width,
        int height,
        int sourceX = 0,
        int sourceY = 0)
    {
        ID3D11RenderTargetView? rtv = null;
        try
        {
            return TryConvert(source, target, ref rtv, width, height, sourceX, sourceY);
        }
        finally
        {
            rtv?.Dispose();
        }
    }

    /// <summary>
    /// Total render-target views created.
    /// </summary>
    internal int RenderTargetViewsCreated { get; private set; }

    /// <summary>
    /// Total CreateShaderResourceView calls - the cache-hit count is
    /// conversions minus this.
    /// </summary>
    internal int ShaderResourceViewsCreated { get; private set; }

    /// <summary>
    /// Read without the lock, so callers may see a count that is a moment out of date.
    /// </summary>
    internal int CachedSourceViewCount => Volatile.Read(ref _cachedSourceViews);

    /// <summary>
    /// Drops every cached source view, freeing the texture references the SRVs hold,
    /// and marks the SDR white level for re-query.
    /// </summary>
    public void ReleaseSourceViews()
    {
        // Fast exit without the lock when nothing is cached, since the ring calls this on every
        // SDR copy.
        if (Volatile.Read(ref _cachedSourceViews) == 0)
            return;
        lock (_lock)
        {
            for (int i = 0; i < _sourceViews.Length; i++)
                ReleaseSourceView(ref _sourceViews[i]);
            _whiteLevelStale = true;         // a fresh pool may mean a new monitor
        }
    }

    // Returns the cached SRV for this exact source texture instance, creating
    // one on first use (and dropping the least-recently-used entry when the
    // cache is full). The conversion pass only Load()s the source, so the SRV
    // stays valid across frames.
    private ID3D11ShaderResourceView GetSourceView(ID3D11Texture2D source)
    {
        // Identity is the native pointer, so a different wrapper over the same texture still hits;
        // a freed and reused address would also match.
        var texturePtr = source.NativePointer;
        // Must be called under _lock: the stamp and the array are guarded by it.
        var conversion = ++_conversions;

        // One pass finds the hit, the first empty slot and the oldest occupied slot; stale entries
        // are freed first so they count as empty.
        int hitIndex = -1, emptyIndex = -1, lruIndex = -1;
        for (int i = 0; i < _sourceViews.Length; i++)
        {
            ref SourceView entry = ref _sourceViews[i];

            // Reap stale entries so their SRVs stop pinning textures in VRAM.
            if (entry.View != null && entry.Texture != texturePtr &&
                conversion - entry.LastUsed > StaleAfterConversions)
                ReleaseSourceView(ref entry);

            if (entry.View == null)
            {
                if (emptyIndex < 0) emptyIndex = i;
            }
            else if (entry.Texture == texturePtr)
                hitIndex = i;
            else if (lruIndex < 0 || entry.LastUsed < _sourceViews[lruIndex].LastUsed)
                lruIndex = i;
        }

        if (hitIndex >= 0)
        {
            _sourceViews[hitIndex].LastUsed = conversion;
            return _sourceViews[hitIndex].View!;
        }

        var created = _deviceProvider.D3D11Device.CreateShaderResourceView(source);
        ShaderResourceViewsCreated++;

        // With MaxCachedSourceViews of 4 and no hit, either an empty slot or an occupied LRU slot
        // always exists, so slot is never -1.
        int slot = emptyIndex >= 0 ? emptyIndex : lruIndex;
        ReleaseSourceView(ref _sourceViews[slot]);
        _sourceViews[slot] = new SourceView
        {
            Texture = texturePtr,
            View = created,
            LastUsed = conversion
        };
        // Increment and the decrement in ReleaseSourceView both run under _lock; Volatile only
        // publishes the value to the lock-free getter.
        Volatile.Write(ref _cachedSourceViews, _cachedSourceViews + 1);

        return created;
    }

    private void ReleaseSourceView(ref SourceView entry)
    {
        if (entry.View == null)
            return;
        try
        {
            entry.View.Dispose();
        }
        catch
        {
            // Already released. SRV disposal only drops a reference.
        }
        // Clearing to default makes a second release of the same entry a no-op.
        entry = default;
        Volatile.Write(ref _cachedSourceViews, _cachedSourceViews - 1);
    }

    private void EnsureInitialized()
    {
        if (_initialized)
            return;

        var device = _deviceProvider.D3D11Device;
        _vs = device.CreateVertexShader(Compile("VSMain", "vs_5_0"));
        _ps = device.CreatePixelShader(Compile("PSMain", "ps_5_0"));
        _cb = device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<ShaderParams>(),
            BindFlags.ConstantBuffer));
        // A deferred context records commands off the immediate context, which the ring also uses
        // for copies.
        _deferred = device.CreateDeferredContext();
        _initialized = true;
    }

    /// <summary>
    /// Resolves the SDR white level: the explicit test value, else the level of the
    /// monitor the target HWND is on.
    /// </summary>
    private void RefreshWhiteScale()
    {
        float sdrWhiteNits;
        if (_explicitSdrWhiteNits.HasValue)
            sdrWhiteNits = _explicitSdrWhiteNits.Value;
        else
            HdrDisplayInfo.IsHdrForWindow(_hwnd, _logger, out sdrWhiteNits);

        // scRGB 1.0 is 80 nits, so scale = 80 / SDR white; e.g. a 240-nit white gives 0.333,
        // mapping 240 nits to 1.0. The floor of 1 nit avoids dividing by zero or a negative when
        // the query yields nothing.
        _whiteScale = HdrDisplayInfo.ScRgbReferenceNits / Math.Max(sdrWhiteNits, 1f);
        _whiteLevelStale = false;
        _logger.LogInformation(
            "HDR->SDR tone mapper ready (SDR white {Nits} nits, scale {Scale:F3})",
            sdrWhiteNits, _whiteScale);
    }

    private static byte[] Compile(string entryPoint, string target)
    {
        // Live HLSL D3DCompile through the d3dcompiler_47.dll P/Invoke above.
        var source = Encoding.ASCII.GetBytes(ShaderSource);
        int hr = D3DCompile(
            source, (nuint)source.Length,
            "HdrToSdr.hlsl", IntPtr.Zero, IntPtr.Zero,
            entryPoint, target,
            0, 0,
            out nint code, out nint errors);
        // The error blob is freed even on success, where it may hold warnings.
        using var errorBlob = errors != IntPtr.Zero ? new Blob(errors) : null;
        if (hr < 0 || code == IntPtr.Zero)
        {
            string? msg = errorBlob != null
                ? Marshal.PtrToStringAnsi(errorBlob.BufferPointer)
                : null;
            throw new InvalidOperationException($"D3DCompile({entryPoint}, {target}) failed (0x{hr:X8}): {msg}");
        }
        using var codeBlob = new Blob(code);
        // checked throws rather than wrapping if the bytecode size exceeds int range.
        var bytecode = new byte[checked((int)(nuint)codeBlob.BufferSize)];
        Marshal.Copy(codeBlob.BufferPointer, bytecode, 0, bytecode.Length);
        return bytecode;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Free the per-texture SRVs first - they own texture references.
            for (int i = 0; i < _sourceViews.Length; i++)
                ReleaseSourceView(ref _sourceViews[i]);
            _deferred?.Dispose();
            _cb?.Dispose();
            _ps?.Dispose();
            _vs?.Dispose();
            _deferred = null;
            _cb = null;
            _ps = null;
            _vs = null;
            _initialized = false;
            // Leaves the converter permanently failed, so a ring that outlives it drops HDR frames
            // instead of touching disposed objects.
            _failed = true;
        }
    }
}
