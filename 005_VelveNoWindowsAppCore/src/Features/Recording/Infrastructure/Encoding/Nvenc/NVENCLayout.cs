/*
 * Gives the native NVENC structures as raw memory layouts: each nested class holds one structure's
 * total size, the byte offset of each field used and, for packed flag words, an NvEncBitField that
 * pairs the word's offset with the field's mask. Versions supplies the version words that go with
 * these layouts. Nested structures are reached by adding the outer field's offset to the inner
 * one, e.g. NV_ENC_CONFIG.encodeCodecConfig + NV_ENC_CONFIG_H264.idrPeriod = 168 + 8 = 176. All
 * sizes, offsets, masks and version words here must stay consistent with one another and with one
 * header revision, or native calls read and write the wrong bytes.
 */
using System.Buffers.Binary;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
///  Non-generic layout constants for every NVENC struct the app uses.
/// </summary>
internal static class NvEncLayout
{
    /// <summary>
    /// Names the header revision that the offsets, sizes and version words below match; changing to
    /// another revision means rechecking every value in this class together.
    /// </summary>
    public const string Header = "nv-codec-headers n12.1.14.1 nvEncodeAPI.h";
    /// <summary>
    /// Pointer-typed fields are laid out as 8-byte slots, so these offsets assume a 64-bit process;
    /// with 4-byte pointers every pointer slot, and every field after one, would move.
    /// </summary>
    public const int PointerSize = 8;

    // ── NV_ENC_RC_PARAMS (128 bytes) ──────────────────────────────────
    public static class NV_ENC_RC_PARAMS
    {
        /// <summary>
        /// NV_ENC_CONFIG.rcParams at 40 plus these 128 bytes ends exactly at
        /// NV_ENC_CONFIG.encodeCodecConfig, 168.
        /// </summary>
        public const int Size = 128;  // sizeof

        public const int version = 0;  // @0   NVENCAPI_STRUCT_VERSION(1)
        public const int rateControlMode = 4;  // @4
        public const int constQP = 8;  // @8
        public const int averageBitRate = 20;  // @20
        public const int maxBitRate = 24;  // @24
        public const int vbvBufferSize = 28;  // @28
        public const int vbvInitialDelay = 32;  // @32
        /// <summary>
        /// minQP, maxQP and initialRCQP start 12 bytes apart, each an embedded NV_ENC_QP; for
        /// example, the intra value of minQP sits at 40 + NV_ENC_QP.qpIntra = 48.
        /// </summary>
        public const int minQP = 40;  // @40
        public const int maxQP = 52;  // @52
        public const int initialRCQP = 64;  // @64
        /// <summary>
        /// targetQuality and targetQualityLSB are single bytes, since the next field starts one
        /// byte later.
        /// </summary>
        public const int targetQuality = 88;  // @88
        public const int targetQualityLSB = 89;  // @89
        public const int lookaheadDepth = 90;  // @90
        public const int multiPass = 100;  // @100

        // ── Bit fields (merged) ────────────────────────────
        public static readonly NvEncBitField enableMinQP = new(36, 1u);  // bit(0)
        public static readonly NvEncBitField enableMaxQP = new(36, 2u);  // bit(1)
        public static readonly NvEncBitField enableInitialRCQP = new(36, 4u);  // bit(2)
        public static readonly NvEncBitField enableAQ = new(36, 8u);  // bit(3)
        public static readonly NvEncBitField enableLookahead = new(36, 32u);  // bit(5)
        public static readonly NvEncBitField disableIadapt = new(36, 64u);  // bit(6)
        public static readonly NvEncBitField disableBadapt = new(36, 128u);  // bit(7)
        public static readonly NvEncBitField enableTemporalAQ = new(36, 256u);  // bit(8)
        public static readonly NvEncBitField zeroReorderDelay = new(36, 512u);  // bit(9)
        public static readonly NvEncBitField enableNonRefP = new(36, 1024u);  // bit(10)
        public static readonly NvEncBitField strictGOPTarget = new(36, 2048u);  // bit(11)
        /// <summary>
        /// Mask 61440 is 0xF000, a four-bit field holding 0–15; a strength of 8 is stored as 8
        /// &lt;&lt; 12 = 32768.
        /// </summary>
        public static readonly NvEncBitField aqStrength = new(36, 61440u);  // bit(12:15)
    }

    // ── NV_ENC_CONFIG_H264 (1792 bytes) ───────────────────────────────
    public static class NV_ENC_CONFIG_H264
    {
        /// <summary>
        /// Equal to NV_ENC_CODEC_CONFIG.Size, so the H.264 config fills the whole codec-specific
        /// block at NV_ENC_CONFIG.encodeCodecConfig.
        /// </summary>
        public const int Size = 1792;  // sizeof

        public const int level = 4;  // @4
        public const int idrPeriod = 8;  // @8
        public const int maxNumRefFrames = 60;  // @60
        public const int sliceMode = 64;  // @64
        public const int sliceModeData = 68;  // @68
        public const int chromaFormatIDC = 192;  // @192
        public const int useBFramesAsRef = 200;  // @200
        public const int numRefL0 = 204;  // @204
        public const int numRefL1 = 208;  // @208
        /// <summary>
        /// The listing is not in memory order: entropyCodingMode, adaptiveTransformMode and
        /// bdirectMode fall between idrPeriod at 8 and maxNumRefFrames at 60.
        /// </summary>
        public const int entropyCodingMode = 44;  // @44
        public const int adaptiveTransformMode = 32;  // @32
        public const int bdirectMode = 40;  // @40
        /// <summary>
        /// The VUI block is embedded here: 72 + its Size of 112 ends at 184, before chromaFormatIDC
        /// at 192.
        /// </summary>
        public const int h264VUIParameters = 72;  // @72

        // ── Bit fields (merged) ────────────────────────────
        public static readonly NvEncBitField repeatSPSPPS = new(0, 4096u);  // bit(12)
        public static readonly NvEncBitField outputAUD = new(0, 64u);  // bit(6)
        public static readonly NvEncBitField disableSPSPPS = new(0, 128u);  // bit(7)
        public static readonly NvEncBitField enableIntraRefresh = new(0, 1024u);  // bit(10)
        public static readonly NvEncBitField enableFillerDataInsertion = new(0, 131072u);  // bit(17)
        public static readonly NvEncBitField enableTimeCode = new(0, 2097152u);  // bit(21)
        public static readonly NvEncBitField hierarchicalBFrames = new(0, 8u);  // bit(3)
        public static readonly NvEncBitField enableVFR = new(0, 8192u);  // bit(13)
    }

    // ── NV_ENC_CONFIG_H264_VUI_PARAMETERS (112 bytes) ─────────────────
    public static class NV_ENC_CONFIG_H264_VUI_PARAMETERS
    {
        public const int Size = 112;  // sizeof

        public const int videoFormat = 12;  // @12
        public const int colourPrimaries = 24;  // @24
        public const int transferCharacteristics = 28;  // @28
        public const int colourMatrix = 32;  // @32
        public const int chromaSampleLocationTop = 40;  // @40
        public const int chromaSampleLocationBot = 44;  // @44

        // ── Bit fields (merged) ────────────────────────────
        public static readonly NvEncBitField overscanInfoPresentFlag = new(0, 4294967295u);  // @0
        public static readonly NvEncBitField overscanInfo = new(4, 4294967295u);  // @4
        public static readonly NvEncBitField videoSignalTypePresentFlag = new(8, 4294967295u);  // @8
        public static readonly NvEncBitField videoFullRangeFlag = new(16, 4294967295u);  // @16
        public static readonly NvEncBitField colourDescriptionPresentFlag = new(20, 4294967295u);  // @20
        public static readonly NvEncBitField chromaSampleLocationFlag = new(36, 4294967295u);  // @36
        public static readonly NvEncBitField bitstreamRestrictionFlag = new(48, 4294967295u);  // @48
        public static readonly NvEncBitField timingInfoPresentFlag = new(52, 4294967295u);  // @52
    }

    // ── NV_ENC_CONFIG_AV1 (1552 bytes) ────────────────────────────────
    public static class NV_ENC_CONFIG_AV1
    {
        /// <summary>
        /// Smaller than NV_ENC_CODEC_CONFIG.Size (1792), so the AV1 config covers only the first
        /// 1552 bytes of the codec-specific block.
        /// </summary>
        public const int Size = 1552;  // sizeof

        public const int level = 0;  // @0
        public const int tier = 4;  // @4
        public const int minPartSize = 8;  // @8
        public const int maxPartSize = 12;  // @12
        public const int idrPeriod = 20;  // @20
        public const int maxNumRefFramesInDPB = 32;  // @32
        public const int numTileColumns = 36;  // @36
        public const int numTileRows = 40;  // @40
        public const int colorPrimaries = 68;  // @68
        public const int transferCharacteristics = 72;  // @72
        public const int matrixCoefficients = 76;  // @76
        public const int colorRange = 80;  // @80
        public const int chromaSamplePosition = 84;  // @84
        public const int useBFramesAsRef = 88;  // @88
        public const int numFwdRefs = 104;  // @104
        public const int numBwdRefs = 108;  // @108

        // ── Bit fields (merged) ────────────────────────────
        public static readonly NvEncBitField outputAnnexBFormat = new(16, 1u);  // bit(0)
        public static readonly NvEncBitField enableTimingInfo = new(16, 2u);  // bit(1)
        public static readonly NvEncBitField disableSeqHdr = new(16, 16u);  // bit(4)
        public static readonly NvEncBitField repeatSeqHdr = new(16, 32u);  // bit(5)
        /// <summary>
        /// Mask 384 is 0x180, a two-bit field at bits 7–8; a value of 1 is stored as 1 &lt;&lt; 7 =
        /// 128.
        /// </summary>
        public static readonly NvEncBitField chromaFormatIDC = new(16, 384u);  // bit(7:8)
        public static readonly NvEncBitField enableBitstreamPadding = new(16, 512u);  // bit(9)
        /// <summary>
        /// Mask 28672 is 0x7000 (bits 12–14) and the next mask, 229376, is 0x38000 (bits 15–17); a
        /// value of 2 in the latter is stored as 2 &lt;&lt; 15 = 65536.
        /// </summary>
        public static readonly NvEncBitField inputPixelBitDepthMinus8 = new(16, 28672u);  // bit(12:14)
        public static readonly NvEncBitField pixelBitDepthMinus8 = new(16, 229376u);  // bit(15:17)
    }

    // ── NV_ENC_INITIALIZE_PARAMS (1808 bytes) ─────────────────────────
    public static class NV_ENC_INITIALIZE_PARAMS
    {
        public const int Size = 1808;  // sizeof

        public const int version = 0;  // @0
        /// <summary>
        /// encodeGUID and presetGUID are 16-byte GUIDs: 4 + 16 = 20 and 20 + 16 = 36, where
        /// encodeWidth starts.
        /// </summary>
        public const int encodeGUID = 4;  // @4
        public const int presetGUID = 20;  // @20
        public const int encodeWidth = 36;  // @36
        public const int encodeHeight = 40;  // @40
        public const int darWidth = 44;  // @44
        public const int darHeight = 48;  // @48
        public const int frameRateNum = 52;  // @52
        public const int frameRateDen = 56;  // @56
        public const int enableEncodeAsync = 60;  // @60
        public const int enablePTD = 64;  // @64
        public const int privDataSize = 72;  // @72
        public const int privData = 80;  // @80
        /// <summary>
        /// privData and encodeConfig are PointerSize slots (80, 88, then 96), so encodeConfig holds
        /// the address of a separate NV_ENC_CONFIG buffer rather than an embedded copy.
        /// </summary>
        public const int encodeConfig = 88;  // @88
        public const int maxEncodeWidth = 96;  // @96
        public const int maxEncodeHeight = 100;  // @100
        public const int tuningInfo = 136;  // @136
        public const int bufferFormat = 140;  // @140
        public const int numStateBuffers = 144;  // @144
        public const int outputStatsLevel = 148;  // @148

        // ── Bit fields (merged @68) ────────────────────────────
        public static readonly NvEncBitField reportSliceOffsets = new(68, 1u);  // bit(0)
        public static readonly NvEncBitField enableSubFrameWrite = new(68, 2u);  // bit(1)
        public static readonly NvEncBitField enableWeightedPrediction = new(68, 16u);  // bit(4)
        public static readonly NvEncBitField enableOutputInVidmem = new(68, 512u);  // bit(9)
    }

    // ── NV_ENC_RECONFIGURE_PARAMS (1824 bytes) ────────────────────────
    public static class NV_ENC_RECONFIGURE_PARAMS
    {
        public const int Size = 1824;  // sizeof

        public const int version = 0;  // @0
        /// <summary>
        /// An NV_ENC_INITIALIZE_PARAMS is embedded at 8: 8 + 1808 = 1816, where the resetEncoder
        /// and forceIDR word sits, and the struct ends at 1824.
        /// </summary>
        public const int reInitEncodeParams = 8;  // @8

        // ── Bit fields (merged @1816) ────────────────────────────
        public static readonly NvEncBitField resetEncoder = new(1816, 1u);  // bit(0)
        public static readonly NvEncBitField forceIDR = new(1816, 2u);  // bit(1)
    }

    // ── NV_ENC_LOCK_BITSTREAM (1552 bytes) ────────────────────────────
    public static class NV_ENC_LOCK_BITSTREAM
    {
        public const int Size = 1552;  // sizeof

        public const int version = 0;  // @0
        public const int outputBitstream = 8;  // @8
        public const int sliceOffsets = 16;  // @16
        public const int frameIdx = 24;  // @24
        public const int hwEncodeStatus = 28;  // @28
        public const int numSlices = 32;  // @32
        public const int bitstreamSizeInBytes = 36;  // @36
        /// <summary>
        /// outputTimeStamp and outputDuration are 8-byte values (40, 48, then 56), and
        /// bitstreamBufferPtr at 56 is a PointerSize slot.
        /// </summary>
        public const int outputTimeStamp = 40;  // @40
        public const int outputDuration = 48;  // @48
        public const int bitstreamBufferPtr = 56;  // @56
        public const int pictureType = 64;  // @64
        public const int pictureStruct = 68;  // @68
        public const int frameAvgQP = 72;  // @72
        public const int frameIdxDisplay = 128;  // @128

        // ── Bit fields (merged @4) ────────────────────────────
        public static readonly NvEncBitField doNotWait = new(4, 1u);  // bit(0)
        public static readonly NvEncBitField ltrFrame = new(4, 2u);  // bit(1)
        public static readonly NvEncBitField getRCStats = new(4, 4u);  // bit(2)
    }

    // ── NV_ENCODE_API_FUNCTION_LIST (2552 bytes) ──────────────────────
    public static class NV_ENCODE_API_FUNCTION_LIST
    {
        public const int Size = 2552;  // sizeof

        /// <summary>
        /// Each entry after version is an 8-byte function-pointer slot, so entry k sits at 8 + 8 *
        /// k; nvEncEncodePicture at 136 is 8 + 8 * 16.
        /// </summary>
        public const int version = 0;  // @0
        public const int nvEncOpenEncodeSession = 8;  // @8
        public const int nvEncGetEncodeGUIDCount = 16;  // @16
        public const int nvEncGetEncodeProfileGUIDCount = 24;  // @24
        public const int nvEncGetEncodeProfileGUIDs = 32;  // @32
        public const int nvEncGetEncodeGUIDs = 40;  // @40
        public const int nvEncGetInputFormatCount = 48;  // @48
        public const int nvEncGetInputFormats = 56;  // @56
        public const int nvEncGetEncodeCaps = 64;  // @64
        public const int nvEncGetEncodePresetCount = 72;  // @72
        public const int nvEncGetEncodePresetGUIDs = 80;  // @80
        public const int nvEncGetEncodePresetConfig = 88;  // @88
        public const int nvEncInitializeEncoder = 96;  // @96
        public const int nvEncCreateInputBuffer = 104;  // @104
        public const int nvEncDestroyInputBuffer = 112;  // @112
        public const int nvEncCreateBitstreamBuffer = 120;  // @120
        public const int nvEncDestroyBitstreamBuffer = 128;  // @128
        public const int nvEncEncodePicture = 136;  // @136
        public const int nvEncLockBitstream = 144;  // @144
        public const int nvEncUnlockBitstream = 152;  // @152
        public const int nvEncLockInputBuffer = 160;  // @160
        public const int nvEncUnlockInputBuffer = 168;  // @168
        public const int nvEncGetEncodeStats = 176;  // @176
        public const int nvEncGetSequenceParams = 184;  // @184
        public const int nvEncRegisterAsyncEvent = 192;  // @192
        public const int nvEncUnregisterAsyncEvent = 200;  // @200
        public const int nvEncMapInputResource = 208;  // @208
        public const int nvEncUnmapInputResource = 216;  // @216
        public const int nvEncDestroyEncoder = 224;  // @224
        public const int nvEncInvalidateRefFrames = 232;  // @232
        public const int nvEncOpenEncodeSessionEx = 240;  // @240
        public const int nvEncRegisterResource = 248;  // @248
        public const int nvEncUnregisterResource = 256;  // @256
        public const int nvEncReconfigureEncoder = 264;  // @264
        /// <summary>
        /// Offset 272 is skipped between nvEncReconfigureEncoder at 264 and this entry at 280, so
        /// the 8 + 8 * k rule holds only up to 264, and later entries must use their listed
        /// offsets.
        /// </summary>
        public const int nvEncCreateMVBuffer = 280;  // @280
        public const int nvEncDestroyMVBuffer = 288;  // @288
        public const int nvEncRunMotionEstimationOnly = 296;  // @296
        public const int nvEncGetLastErrorString = 304;  // @304
        public const int nvEncSetIOCudaStreams = 312;  // @312
        public const int nvEncGetEncodePresetConfigEx = 320;  // @320
        public const int nvEncGetSequenceParamEx = 328;  // @328
        public const int nvEncRestoreEncoderState = 336;  // @336
        public const int nvEncLookaheadPicture = 344;  // @344
    }

    // ── NV_ENC_CAPS_PARAM (256 bytes) ─────────────────────────────────
    public static class NV_ENC_CAPS_PARAM
    {
        /// <summary>
        /// Only version and capsToQuery are named, but a buffer for this struct still needs the
        /// full 256 bytes.
        /// </summary>
        public const int Size = 256;  // sizeof

        public const int version = 0;  // @0
        public const int capsToQuery = 4;  // @4
    }

    // ── NV_ENC_CODEC_CONFIG (1792 bytes) ──────────────────────────────
    public static class NV_ENC_CODEC_CONFIG
    {
        /// <summary>
        /// Size of the codec-specific block in NV_ENC_CONFIG; it equals the H.264 config size,
        /// which is the larger of the two codec configs listed.
        /// </summary>
        public const int Size = 1792;  // sizeof
    }

    // ── NV_ENC_CODEC_PIC_PARAMS (1552 bytes) ──────────────────────────
    public static class NV_ENC_CODEC_PIC_PARAMS
    {
        /// <summary>
        /// Size of the block embedded at NV_ENC_PIC_PARAMS.codecPicParams.
        /// </summary>
        public const int Size = 1552;  // sizeof
    }

    // ── NV_ENC_CONFIG (3584 bytes) ────────────────────────────────────
    public static class NV_ENC_CONFIG
    {
        public const int Size = 3584;  // sizeof

        public const int version = 0;  // @0   NVENCAPI_STRUCT_VERSION(8)
        public const int profileGUID = 4;  // @4
        /// <summary>
        /// Versions.NVENC_INFINITE_GOPLENGTH is the all-ones value for this field.
        /// </summary>
        public const int gopLength = 20;  // @20
        public const int frameIntervalP = 24;  // @24
        public const int monoChromeEncoding = 28;  // @28
        public const int frameFieldMode = 32;  // @32
        public const int mvPrecision = 36;  // @36
        /// <summary>
        /// Rate-control fields are found at rcParams plus their NV_ENC_RC_PARAMS offset, e.g.
        /// averageBitRate at 40 + 20 = 60.
        /// </summary>
        public const int rcParams = 40;  // @40
        /// <summary>
        /// 168 plus NV_ENC_CODEC_CONFIG.Size (1792) ends at 1960, inside the 3584-byte total.
        /// </summary>
        public const int encodeCodecConfig = 168;  // @168
    }

    // ── NV_ENC_CREATE_BITSTREAM_BUFFER (776 bytes) ────────────────────
    public static class NV_ENC_CREATE_BITSTREAM_BUFFER
    {
        public const int Size = 776;  // sizeof

        public const int version = 0;  // @0
        public const int size = 4;  // @4
        public const int memoryHeap = 8;  // @8
        /// <summary>
        /// bitstreamBuffer and bitstreamBufferPtr are consecutive PointerSize slots at 16 and 24.
        /// </summary>
        public const int bitstreamBuffer = 16;  // @16
        public const int bitstreamBufferPtr = 24;  // @24
    }

    // ── NV_ENC_MAP_INPUT_RESOURCE (1544 bytes) ────────────────────────
    public static class NV_ENC_MAP_INPUT_RESOURCE
    {
        public const int Size = 1544;  // sizeof

        public const int version = 0;  // @0
        public const int subResourceIndex = 4;  // @4
        /// <summary>
        /// inputResource, registeredResource and mappedResource are PointerSize slots at 8, 16 and
        /// 24; mappedBufferFmt follows at 32.
        /// </summary>
        public const int inputResource = 8;  // @8
        public const int registeredResource = 16;  // @16
        public const int mappedResource = 24;  // @24
        public const int mappedBufferFmt = 32;  // @32
    }

    // ── NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS (1552 bytes) ─────────────
    public static class NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS
    {
        public const int Size = 1552;  // sizeof

        public const int version = 0;  // @0   NVENCAPI_STRUCT_VERSION(1)
        public const int deviceType = 4;  // @4
        public const int device = 8;  // @8
        public const int apiVersion = 24;  // @24
    }

    // ── NV_ENC_PIC_PARAMS (3360 bytes) ────────────────────────────────
    public static class NV_ENC_PIC_PARAMS
    {
        public const int Size = 3360;  // sizeof

        public const int version = 0;  // @0   NVENCAPI_STRUCT_VERSION(6)
        public const int inputWidth = 4;  // @4
        public const int inputHeight = 8;  // @8
        public const int inputPitch = 12;  // @12
        public const int encodePicFlags = 16;  // @16
        public const int frameIdx = 20;  // @20
        /// <summary>
        /// inputTimeStamp and inputDuration are 8-byte values; inputBuffer, outputBitstream and
        /// completionEvent are PointerSize slots at 40, 48 and 56.
        /// </summary>
        public const int inputTimeStamp = 24;  // @24
        public const int inputDuration = 32;  // @32
        public const int inputBuffer = 40;  // @40
        public const int outputBitstream = 48;  // @48
        public const int completionEvent = 56;  // @56
        public const int bufferFmt = 64;  // @64
        public const int pictureStruct = 68;  // @68
        public const int pictureType = 72;  // @72
        /// <summary>
        /// The 1552-byte NV_ENC_CODEC_PIC_PARAMS block is embedded here and ends at 80 + 1552 =
        /// 1632.
        /// </summary>
        public const int codecPicParams = 80;  // @80
    }

    // ── NV_ENC_PRESET_CONFIG (5128 bytes) ─────────────────────────────
    public static class NV_ENC_PRESET_CONFIG
    {
        public const int Size = 5128;  // sizeof

        public const int version = 0;  // @0   NVENCAPI_STRUCT_VERSION(4)
        /// <summary>
        /// An NV_ENC_CONFIG is embedded at 8: 8 + 3584 ends at 3592, inside the 5128-byte total.
        /// </summary>
        public const int presetCfg = 8;  // @8
    }

    // ── NV_ENC_QP (12 bytes) ──────────────────────────────────────────
    public static class NV_ENC_QP
    {
        public const int Size = 12;  // sizeof

        /// <summary>
        /// Three 4-byte values; this 12-byte block is what NV_ENC_RC_PARAMS embeds at minQP, maxQP
        /// and initialRCQP.
        /// </summary>
        public const int qpInterP = 0;  // @0
        public const int qpInterB = 4;  // @4
        public const int qpIntra = 8;  // @8
    }

    // ── NV_ENC_REGISTER_RESOURCE (1536 bytes) ─────────────────────────
    public static class NV_ENC_REGISTER_RESOURCE
    {
        public const int Size = 1536;  // sizeof

        public const int version = 0;  // @0
        public const int resourceType = 4;  // @4
        public const int width = 8;  // @8
        public const int height = 12;  // @12
        public const int pitch = 16;  // @16
        public const int subResourceIndex = 20;  // @20
        /// <summary>
        /// resourceToRegister and registeredResource are PointerSize slots at 24 and 32.
        /// </summary>
        public const int resourceToRegister = 24;  // @24
        public const int registeredResource = 32;  // @32
        public const int bufferFormat = 40;  // @40
        public const int bufferUsage = 44;  // @44
        public const int pInputFencePoint = 48;  // @48
        public const int chromaOffset = 56;  // @56
    }

    // ── NV_ENC_SEQUENCE_PARAM_PAYLOAD (1544 bytes) ────────────────────
    public static class NV_ENC_SEQUENCE_PARAM_PAYLOAD
    {
        public const int Size = 1544;  // sizeof

        public const int version = 0;  // @0
        public const int inBufferSize = 4;  // @4
        public const int spsId = 8;  // @8
        public const int ppsId = 12;  // @12
        /// <summary>
        /// spsppsBuffer is an 8-byte slot, ending where outSPSPPSPayloadSize begins.
        /// </summary>
        public const int spsppsBuffer = 16;  // @16
        public const int outSPSPPSPayloadSize = 24;  // @24
    }

    /// <summary>
    /// Each struct-version word is NVENCAPI_VERSION | (n &lt;&lt; 16) | (7 &lt;&lt; 28); for n = 1
    /// this is 16777228 + 65536 + 1879048192 = 1895890956.
    /// </summary>
    public static class Versions
    {
        public const uint NVENCAPI_VERSION = 16777228u;  // (12) | (1 << 24)
        /// <summary>
        /// Changing major or minor means recomputing NVENCAPI_VERSION and every *_VER word below,
        /// since each of them includes it.
        /// </summary>
        public const uint NVENCAPI_MAJOR_VERSION = 12u;
        public const uint NVENCAPI_MINOR_VERSION = 1u;
        public const uint NV_ENCODE_API_FUNCTION_LIST_VER = 1895956492u;  // NVENCAPI_STRUCT_VERSION(2)
        public const uint NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS_VER = 1895890956u;  // NVENCAPI_STRUCT_VERSION(1)
        /// <summary>
        /// Several structs share the identical value 1895890956, so a version word written into the
        /// wrong struct cannot be told apart by its value.
        /// </summary>
        public const uint NV_ENC_CAPS_PARAM_VER = 1895890956u;  // NVENCAPI_STRUCT_VERSION(1)
        public const uint NV_ENC_CREATE_BITSTREAM_BUFFER_VER = 1895890956u;  // NVENCAPI_STRUCT_VERSION(1)
        public const uint NV_ENC_RC_PARAMS_VER = 1895890956u;  // NVENCAPI_STRUCT_VERSION(1)
        /// <summary>
        /// The (1u &lt;&lt; 31) forms add 2147483648 to the plain value: struct version 8 is
        /// 1896349708, and adding 2^31 gives 4043833356.
        /// </summary>
        public const uint NV_ENC_CONFIG_VER = 4043833356u;  // NVENCAPI_STRUCT_VERSION(8) | (1u << 31)
        public const uint NV_ENC_INITIALIZE_PARAMS_VER = 4043702284u;  // NVENCAPI_STRUCT_VERSION(6) | (1u << 31)
        public const uint NV_ENC_RECONFIGURE_PARAMS_VER = 4043374604u;  // NVENCAPI_STRUCT_VERSION(1) | (1u << 31)
        public const uint NV_ENC_PRESET_CONFIG_VER = 4043571212u;  // NVENCAPI_STRUCT_VERSION(4) | (1u << 31)
        public const uint NV_ENC_PIC_PARAMS_VER = 4043702284u;  // NVENCAPI_STRUCT_VERSION(6) | (1u << 31)
        public const uint NV_ENC_LOCK_BITSTREAM_VER = 4043374604u;  // NVENCAPI_STRUCT_VERSION(1) | (1u << 31)
        public const uint NV_ENC_MAP_INPUT_RESOURCE_VER = 1896087564u;  // NVENCAPI_STRUCT_VERSION(4)
        public const uint NV_ENC_REGISTER_RESOURCE_VER = 1896087564u;  // NVENCAPI_STRUCT_VERSION(4)
        public const uint NV_ENC_SEQUENCE_PARAM_PAYLOAD_VER = 1895890956u;  // NVENCAPI_STRUCT_VERSION(1)
        /// <summary>
        /// All-ones uint32, the same value as the 32-bit masks in
        /// NV_ENC_CONFIG_H264_VUI_PARAMETERS.
        /// </summary>
        public const uint NVENC_INFINITE_GOPLENGTH = 4294967295u;
    }
}
