using System.Numerics;
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>NVENCSTATUS, the return code of every NVENC API call.</summary>
public enum NvEncStatus
{
    NV_ENC_SUCCESS = 0,
    NV_ENC_ERR_NO_ENCODE_DEVICE = 1,
    NV_ENC_ERR_UNSUPPORTED_DEVICE = 2,
    NV_ENC_ERR_INVALID_ENCODERDEVICE = 3,
    NV_ENC_ERR_INVALID_DEVICE = 4,
    NV_ENC_ERR_DEVICE_NOT_EXIST = 5,
    NV_ENC_ERR_INVALID_PTR = 6,
    NV_ENC_ERR_INVALID_EVENT = 7,
    NV_ENC_ERR_INVALID_PARAM = 8,
    NV_ENC_ERR_INVALID_CALL = 9,
    NV_ENC_ERR_OUT_OF_MEMORY = 10,
    NV_ENC_ERR_ENCODER_NOT_INITIALIZED = 11,
    NV_ENC_ERR_UNSUPPORTED_PARAM = 12,
    NV_ENC_ERR_LOCK_BUSY = 13,
    NV_ENC_ERR_NOT_ENOUGH_BUFFER = 14,
    NV_ENC_ERR_INVALID_VERSION = 15,
    NV_ENC_ERR_MAP_FAILED = 16,
    NV_ENC_ERR_NEED_MORE_INPUT = 17,
    NV_ENC_ERR_ENCODER_BUSY = 18,
    NV_ENC_ERR_EVENT_NOT_REGISTERD = 19,
    NV_ENC_ERR_GENERIC = 20,
    NV_ENC_ERR_INCOMPATIBLE_CLIENT_KEY = 21,
    NV_ENC_ERR_UNIMPLEMENTED = 22,
    NV_ENC_ERR_RESOURCE_REGISTER_FAILED = 23,
    NV_ENC_ERR_RESOURCE_NOT_REGISTERED = 24,
    NV_ENC_ERR_RESOURCE_NOT_MAPPED = 25,
    NV_ENC_ERR_NEED_MORE_OUTPUT = 26,
}

/// <summary>NV_ENC_TUNING_INFO.</summary>
public enum NvEncTuningInfo
{
    NV_ENC_TUNING_INFO_UNDEFINED = 0,
    NV_ENC_TUNING_INFO_HIGH_QUALITY = 1,
    NV_ENC_TUNING_INFO_LOW_LATENCY = 2,
    NV_ENC_TUNING_INFO_ULTRA_LOW_LATENCY = 3,
    NV_ENC_TUNING_INFO_LOSSLESS = 4,
    NV_ENC_TUNING_INFO_ULTRA_HIGH_QUALITY = 5,
}

/// <summary>NV_ENC_BFRAME_REF_MODE.</summary>
public enum NvEncBframeRefMode
{
    NV_ENC_BFRAME_REF_MODE_DISABLED = 0,
    NV_ENC_BFRAME_REF_MODE_EACH = 1,
    NV_ENC_BFRAME_REF_MODE_MIDDLE = 2,
}

/// <summary>A bit field of an NVENC struct: the 32-bit word it lives in and its mask there.</summary>
public readonly record struct NvEncBitField(int WordOffset, uint Mask);

/// <summary>A failed NVENC call.</summary>
public sealed class NvEncException(string call, NvEncStatus status, string? detail)
    : Exception($"{call} failed: {status}{(string.IsNullOrEmpty(detail) ? string.Empty : $" ({detail})")}");

/// <summary>The native encoder cannot be used on this machine (no driver, no codec, no device).</summary>
public sealed class NvencUnavailableException(string message, Exception? innerException)
    : Exception(message, innerException);

/// <summary>Where finished NVENC pictures go, in output order.</summary>
internal interface INvencBitstreamSink
{
    void WriteFrame(ReadOnlySpan<byte> bitstream, ulong pts);
}

/// <summary>
/// One NVENC struct as the C API sees it: a zeroed, pinned block of unmanaged memory whose fields
/// are written at their SDK layout offsets (see <see cref="NvEncLayout"/>).
/// </summary>
internal sealed unsafe class NvEncStruct : IDisposable
{
    private nint _pointer;

    public NvEncStruct(int size)
    {
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        Size = size;
        _pointer = (nint)NativeMemory.AllocZeroed((nuint)size);
    }

    /// <summary>A zeroed struct with its version word set.</summary>
    public static NvEncStruct Create(int size, uint version)
    {
        var s = new NvEncStruct(size);
        s.Set(0, version);
        return s;
    }

    public int Size { get; }

    public nint Pointer => _pointer != 0 ? _pointer : throw new ObjectDisposedException(nameof(NvEncStruct));

    public Span<byte> AsSpan() => new((void*)Pointer, Size);

    public void Set(int offset, int value) => Write(offset, value);
    public void Set(int offset, uint value) => Write(offset, value);
    public void Set(int offset, long value) => Write(offset, value);
    public void Set(int offset, ulong value) => Write(offset, value);
    public void Set(int offset, nint value) => Write(offset, value);
    public void Set(int offset, byte value) => Write(offset, value);
    public void Set(int offset, ushort value) => Write(offset, value);

    public void SetGuid(int offset, Guid value) => Write(offset, value);

    /// <summary>Writes <paramref name="value"/> into the field's bits, leaving the word's other bits as they are.</summary>
    public void SetBits(NvEncBitField field, uint value)
    {
        var shift = BitOperations.TrailingZeroCount(field.Mask);
        var word = Get<uint>(field.WordOffset);
        word = (word & ~field.Mask) | ((value << shift) & field.Mask);
        Write(field.WordOffset, word);
    }

    public T Get<T>(int offset) where T : unmanaged
    {
        Check(offset, sizeof(T));
        return *(T*)(Pointer + offset);
    }

    /// <summary>Zeroes the struct and sets its version word again, for reuse between calls.</summary>
    public void Clear(uint version)
    {
        AsSpan().Clear();
        Set(0, version);
    }

    private void Write<T>(int offset, T value) where T : unmanaged
    {
        Check(offset, sizeof(T));
        *(T*)(Pointer + offset) = value;
    }

    private void Check(int offset, int length)
    {
        if (offset < 0 || offset + length > Size)
            throw new ArgumentOutOfRangeException(nameof(offset), $"offset {offset}+{length} is outside the {Size}-byte struct");
    }

    public void Dispose()
    {
        var p = Interlocked.Exchange(ref _pointer, 0);
        if (p != 0) NativeMemory.Free((void*)p);
    }
}

/// <summary>The NVENC C API calls the encoder uses, each returning its NVENCSTATUS.</summary>
internal interface INvEncApi
{
    NvEncStatus OpenEncodeSessionEx(nint openParams, out nint session);
    NvEncStatus GetEncodeGuids(nint session, Span<Guid> guids, out uint count);
    NvEncStatus GetEncodeCaps(nint session, Guid codecGuid, nint capsParam, out int value);
    NvEncStatus GetEncodePresetConfigEx(nint session, Guid codecGuid, Guid presetGuid, NvEncTuningInfo tuning, nint presetConfig);
    NvEncStatus InitializeEncoder(nint session, nint initParams);
    NvEncStatus CreateBitstreamBuffer(nint session, nint createParams);
    NvEncStatus DestroyBitstreamBuffer(nint session, nint bitstreamBuffer);
    NvEncStatus RegisterResource(nint session, nint registerParams);
    NvEncStatus UnregisterResource(nint session, nint registeredResource);
    NvEncStatus MapInputResource(nint session, nint mapParams);
    NvEncStatus UnmapInputResource(nint session, nint mappedResource);
    NvEncStatus EncodePicture(nint session, nint picParams);
    NvEncStatus LockBitstream(nint session, nint lockParams);
    NvEncStatus UnlockBitstream(nint session, nint bitstreamBuffer);
    NvEncStatus DestroyEncoder(nint session);
    string GetLastErrorString(nint session);
}

/// <summary>Hands out the NVENC API of the installed driver.</summary>
internal interface INvEncApiProvider
{
    /// <summary>The API, loaded on first use. Throws <see cref="NvencUnavailableException"/> without a driver.</summary>
    INvEncApi GetApi();
}

/// <summary>
/// Loads the driver's nvEncodeAPI64.dll once and fills the NV_ENCODE_API_FUNCTION_LIST through
/// NvEncodeAPICreateInstance; the calls then go straight through the function table.
/// </summary>
internal sealed unsafe class NvEncApiProvider : INvEncApiProvider, IDisposable
{
    private const string LibraryName = "nvEncodeAPI64.dll";
    private readonly object _gate = new();
    private nint _library;
    private NvEncStruct? _functions;
    private FunctionTableApi? _api;

    public INvEncApi GetApi()
    {
        lock (_gate)
        {
            if (_api is not null) return _api;
            if (!NativeLibrary.TryLoad(LibraryName, out _library))
                throw new NvencUnavailableException($"{LibraryName} is not installed (no NVIDIA driver)", null);
            try
            {
                var getMax = (delegate* unmanaged[Stdcall]<uint*, NvEncStatus>)NativeLibrary.GetExport(_library, "NvEncodeAPIGetMaxSupportedVersion");
                uint max;
                var st = getMax(&max);
                if (st != NvEncStatus.NV_ENC_SUCCESS) throw new NvEncException("NvEncodeAPIGetMaxSupportedVersion", st, null);
                // The driver's version is major << 4 | minor; the struct layout needs 12.1 or newer.
                var required = (NvEncLayout.Versions.NVENCAPI_MAJOR_VERSION << 4) | NvEncLayout.Versions.NVENCAPI_MINOR_VERSION;
                if (max < required)
                    throw new NvencUnavailableException($"the NVIDIA driver's NVENC API {max >> 4}.{max & 0xF} is older than 12.1", null);

                var create = (delegate* unmanaged[Stdcall]<nint, NvEncStatus>)NativeLibrary.GetExport(_library, "NvEncodeAPICreateInstance");
                _functions = NvEncStruct.Create(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.Size, NvEncLayout.Versions.NV_ENCODE_API_FUNCTION_LIST_VER);
                st = create(_functions.Pointer);
                if (st != NvEncStatus.NV_ENC_SUCCESS) throw new NvEncException("NvEncodeAPICreateInstance", st, null);
                _api = new FunctionTableApi(_functions);
                return _api;
            }
            catch (Exception ex) when (ex is not NvencUnavailableException)
            {
                Dispose();
                throw new NvencUnavailableException($"the NVENC API could not be loaded: {ex.Message}", ex);
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _api = null;
            _functions?.Dispose();
            _functions = null;
            if (_library != 0) NativeLibrary.Free(_library);
            _library = 0;
        }
    }

    /// <summary>The calls through the filled function table.</summary>
    private sealed class FunctionTableApi(NvEncStruct table) : INvEncApi
    {
        private nint Fn(int offset) => table.Get<nint>(offset) is var p && p != 0
            ? p
            : throw new NvencUnavailableException($"the NVENC function at table offset {offset} is missing", null);

        private NvEncStatus Call(int offset, nint session, nint arg)
            => ((delegate* unmanaged[Stdcall]<nint, nint, NvEncStatus>)Fn(offset))(session, arg);

        public NvEncStatus OpenEncodeSessionEx(nint openParams, out nint session)
        {
            nint s = 0;
            var st = ((delegate* unmanaged[Stdcall]<nint, nint*, NvEncStatus>)Fn(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncOpenEncodeSessionEx))(openParams, &s);
            session = s;
            return st;
        }

        public NvEncStatus GetEncodeGuids(nint session, Span<Guid> guids, out uint count)
        {
            uint n = 0;
            NvEncStatus st;
            fixed (Guid* p = guids)
            {
                st = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, uint*, NvEncStatus>)Fn(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncGetEncodeGUIDs))(session, p, (uint)guids.Length, &n);
            }
            count = n;
            return st;
        }

        public NvEncStatus GetEncodeCaps(nint session, Guid codecGuid, nint capsParam, out int value)
        {
            int v = 0;
            var st = ((delegate* unmanaged[Stdcall]<nint, Guid, nint, int*, NvEncStatus>)Fn(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncGetEncodeCaps))(session, codecGuid, capsParam, &v);
            value = v;
            return st;
        }

        public NvEncStatus GetEncodePresetConfigEx(nint session, Guid codecGuid, Guid presetGuid, NvEncTuningInfo tuning, nint presetConfig)
            => ((delegate* unmanaged[Stdcall]<nint, Guid, Guid, NvEncTuningInfo, nint, NvEncStatus>)Fn(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncGetEncodePresetConfigEx))(session, codecGuid, presetGuid, tuning, presetConfig);

        public NvEncStatus InitializeEncoder(nint session, nint initParams) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncInitializeEncoder, session, initParams);
        public NvEncStatus CreateBitstreamBuffer(nint session, nint createParams) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncCreateBitstreamBuffer, session, createParams);
        public NvEncStatus DestroyBitstreamBuffer(nint session, nint bitstreamBuffer) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncDestroyBitstreamBuffer, session, bitstreamBuffer);
        public NvEncStatus RegisterResource(nint session, nint registerParams) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncRegisterResource, session, registerParams);
        public NvEncStatus UnregisterResource(nint session, nint registeredResource) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncUnregisterResource, session, registeredResource);
        public NvEncStatus MapInputResource(nint session, nint mapParams) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncMapInputResource, session, mapParams);
        public NvEncStatus UnmapInputResource(nint session, nint mappedResource) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncUnmapInputResource, session, mappedResource);
        public NvEncStatus EncodePicture(nint session, nint picParams) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncEncodePicture, session, picParams);
        public NvEncStatus LockBitstream(nint session, nint lockParams) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncLockBitstream, session, lockParams);
        public NvEncStatus UnlockBitstream(nint session, nint bitstreamBuffer) => Call(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncUnlockBitstream, session, bitstreamBuffer);

        public NvEncStatus DestroyEncoder(nint session)
            => ((delegate* unmanaged[Stdcall]<nint, NvEncStatus>)Fn(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncDestroyEncoder))(session);

        public string GetLastErrorString(nint session)
        {
            var p = ((delegate* unmanaged[Stdcall]<nint, nint>)Fn(NvEncLayout.NV_ENCODE_API_FUNCTION_LIST.nvEncGetLastErrorString))(session);
            return p == 0 ? string.Empty : Marshal.PtrToStringAnsi(p) ?? string.Empty;
        }
    }
}

/// <summary>What this GPU's NVENC will do for one codec (NV_ENC_CAPS queries).</summary>
internal sealed record NvencCapabilities(
    bool CodecSupported,
    int MaxBFrames,
    int MaxWidth,
    int MaxHeight,
    bool SupportsBFrameRefMiddle,
    bool SupportsLookahead,
    EncoderFeatureTier Tier)
{
    // NV_ENC_CAPS values.
    private const int CapsNumMaxBFrames = 0;
    private const int CapsWidthMax = 16;
    private const int CapsHeightMax = 17;
    private const int CapsSupportLookahead = 37;
    private const int CapsSupport10BitEncode = 39;
    private const int CapsSupportBFrameRefMode = 43;

    public static NvencCapabilities Query(INvEncApi api, nint session, Guid codecGuid, bool codecListed)
    {
        if (!codecListed)
            return new NvencCapabilities(false, 0, 0, 0, false, false, EncoderFeatureTier.Unknown);

        using var param = NvEncStruct.Create(NvEncLayout.NV_ENC_CAPS_PARAM.Size, NvEncLayout.Versions.NV_ENC_CAPS_PARAM_VER);
        int Cap(int cap)
        {
            param.Clear(NvEncLayout.Versions.NV_ENC_CAPS_PARAM_VER);
            param.Set(NvEncLayout.NV_ENC_CAPS_PARAM.capsToQuery, cap);
            var st = api.GetEncodeCaps(session, codecGuid, param.Pointer, out var value);
            return st == NvEncStatus.NV_ENC_SUCCESS ? value : 0;
        }

        var maxWidth = Cap(CapsWidthMax);
        var maxHeight = Cap(CapsHeightMax);
        // The ref-mode cap is a mask of the supported modes: bit 1 is MIDDLE.
        var refModes = Cap(CapsSupportBFrameRefMode);
        return new NvencCapabilities(
            CodecSupported: maxWidth > 0 && maxHeight > 0,
            MaxBFrames: Math.Max(0, Cap(CapsNumMaxBFrames)),
            MaxWidth: maxWidth,
            MaxHeight: maxHeight,
            SupportsBFrameRefMiddle: (refModes & (int)NvEncBframeRefMode.NV_ENC_BFRAME_REF_MODE_MIDDLE) != 0,
            SupportsLookahead: Cap(CapsSupportLookahead) != 0,
            Tier: Cap(CapsSupport10BitEncode) != 0 ? EncoderFeatureTier.HdrAndAv1 : EncoderFeatureTier.Base);
    }
}
