using System;
using System.Linq;
using VelveNo.WindowsApp.Core.Features.Recording.Domain;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// Negotiates the session settings against the GPU's OWN caps (preflight) and fills the two SDK
/// structs the C API consumes: NV_ENC_CONFIG and NV_ENC_INITIALIZE_PARAMS.
///
/// Apply() checks the size of each blob before it writes a single field, then writes every
/// value at its fixed offset in the SDK layout.
/// </summary>
internal static class NvencSessionConfig
{
    // No lookahead: it would hold its input frames for the whole lookahead window. The RC
    // lookahead flag stays off at this depth.
    public const int LookaheadFrames = 0;
    // Ring and render slack at 60 fps; SlackFor scales them up with the frame rate.
    public const int RingSlackAt60Fps = 12;
    /// <summary>
    /// Scaled by SlackFor like the ring slack; a change here also moves InputRingSize and
    /// OutputDelay.
    /// </summary>
    public const int RenderSlackAt60Fps = 4;
    /// <summary>
    /// Caps Decide's B-frame count and is also the threshold for MIDDLE reference mode.
    /// </summary>
    public const int PreferredBFrames = 2;

    /// <summary>Scales with the frame rate: the ring must still cover the same wall-clock span
    /// of frames at 120/240 fps as at 60 fps. Never less than the 60 fps value.</summary>
    public static int SlackFor(int slackAt60Fps, int fps) =>
        Math.Max(slackAt60Fps, (int)Math.Ceiling(slackAt60Fps * fps / 60.0));

    /// <summary>
    /// Negotiates the session settings for the requested codec against the GPU's caps. Throws
    /// <see cref="NvencUnavailableException"/> when the GPU cannot encode the codec or the size.
    /// </summary>
    public static NvencEncodeSettings Decide(
        string codecFamily,
        int width,
        int height,
        int fps,
        string? qualityPreset,
        NvencCapabilities caps,
        int? entitlementMaxBitrateMbps)
    {
        // Rejected up front: a zero fps would make SlackFor give the 60 fps floor and a zero size
        // would break buffer sizing.
        if (width <= 0 || height <= 0 || fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "width/height/fps must be positive");

        // Preflight hard limits from the GPU's own capability report.
        if (!caps.CodecSupported)
            throw new NvencUnavailableException($"NVENC on this GPU does not support {codecFamily}", null);
        // A zero cap from the report is treated as no limit, so only reported limits reject a
        // size.
        if (caps.MaxWidth > 0 && width > caps.MaxWidth || caps.MaxHeight > 0 && height > caps.MaxHeight)
            throw new NvencUnavailableException(
                $"{width}x{height} exceeds this GPU's NVENC limit of {caps.MaxWidth}x{caps.MaxHeight}", null);

        // Any family other than "av1" falls back to H.264, so an unknown name never fails here.
        var isAv1 = codecFamily.Equals("av1", StringComparison.OrdinalIgnoreCase);
        var codec = isAv1 ? "av1" : "h264";

        // B-frames up to the preferred count, capped by the GPU's own report. B-frames are used
        // as references (MIDDLE) only when the full count is available and the GPU supports it.
        var desiredBFrames = Math.Min(NvencSessionConfig.PreferredBFrames, caps.MaxBFrames);
        // With fewer than two B-frames there is no middle frame to use as a reference, so the mode
        // is disabled.
        var bframeRefMode = desiredBFrames >= NvencSessionConfig.PreferredBFrames && caps.SupportsBFrameRefMiddle
            ? NvEncBframeRefMode.NV_ENC_BFRAME_REF_MODE_MIDDLE
            : NvEncBframeRefMode.NV_ENC_BFRAME_REF_MODE_DISABLED;

        // Only set when the GPU reports lookahead; with LookaheadFrames at 0 both branches give 0.
        var lookahead = caps.SupportsLookahead ? LookaheadFrames : 0;

        var tier = caps.Tier;
        // Rate and quality come from the same preset tables as the other encoders, keyed by the
        // normalised codec name.
        var maxBitrateKbps = EncoderArgSets.MaxRateKbpsFor(width, height, fps, qualityPreset, codec);
        var targetQuality = EncoderArgSets.ConstantQualityFor(qualityPreset, codec);
        // An entitlement's bitrate ceiling caps the preset's max rate.
        maxBitrateKbps = EncoderArgSets.CapMaxRateKbps(maxBitrateKbps, entitlementMaxBitrateMbps);

        // VBV buffer: twice the max rate.
        var vbvBufferKbits = maxBitrateKbps * 2;

        // All ring and buffer sizes derive from this record, so nothing else should recompute
        // them.
        return new NvencEncodeSettings(
            CodecFamily: codec,
            CodecGuid: isAv1 ? NvEncGuids.NV_ENC_CODEC_AV1_GUID : NvEncGuids.NV_ENC_CODEC_H264_GUID,
            // Main for AV1, High for H.264.
            ProfileGuid: isAv1 ? NvEncGuids.NV_ENC_AV1_PROFILE_MAIN_GUID : NvEncGuids.NV_ENC_H264_PROFILE_HIGH_GUID,
            PresetGuid: NvEncGuids.NV_ENC_PRESET_P5_GUID,
            Tuning: NvEncTuningInfo.NV_ENC_TUNING_INFO_HIGH_QUALITY,
            Width: width,
            Height: height,
            Fps: fps,
            GopLength: EncoderArgSets.GopFor(fps),
            BFrames: desiredBFrames,
            BFrameRefMode: bframeRefMode,
            LookaheadDepth: lookahead,
            // Spatial AQ for H.264 only.
            SpatialAq: !isAv1,
            TemporalAq: false,
            TargetQuality: targetQuality,
            MaxBitrateKbps: maxBitrateKbps,
            VbvBufferKbits: vbvBufferKbits,
            Tier: tier);
    }

    /// <summary>
    /// Writes the negotiated settings into the two oversized blobs at their SDK layout offsets.
    /// </summary>
    public static void Apply(NvencEncodeSettings s, NvEncStruct config, NvEncStruct init)
    {
        // The sizes are the blob sizes this layout expects; any other size means the offsets below
        // would land in the wrong fields.
        if (config.Size != NvEncLayout.NV_ENC_CONFIG.Size)
            throw new ArgumentException("config must be an NV_ENC_CONFIG", nameof(config));
        // Checked before any write, so a wrong blob is never partly filled.
        if (init.Size != NvEncLayout.NV_ENC_INITIALIZE_PARAMS.Size)
            throw new ArgumentException("init must be an NV_ENC_INITIALIZE_PARAMS", nameof(init));

        // ─── NV_ENC_CONFIG ──────────────────────────────────────────────────────────────────
        config.Set(NvEncLayout.NV_ENC_CONFIG.version, NvEncLayout.Versions.NV_ENC_CONFIG_VER);                 // version
        // A GUID takes 16 bytes, so the next field starts at offset 20.
        config.SetGuid(NvEncLayout.NV_ENC_CONFIG.profileGUID, s.ProfileGuid);           // profileGUID
        config.Set(NvEncLayout.NV_ENC_CONFIG.gopLength, (uint)s.GopLength);          // gopLength
        // frameIntervalP counts the P frame plus the B-frames before it: 2 B-frames give 3.
        config.Set(NvEncLayout.NV_ENC_CONFIG.frameIntervalP, s.BFrames + 1);              // frameIntervalP
        config.Set(NvEncLayout.NV_ENC_CONFIG.frameFieldMode, 1);                          // frameFieldMode = FRAME
        config.Set(NvEncLayout.NV_ENC_CONFIG.mvPrecision, 3);                          // mvPrecision = QUARTER_PEL

        // ─── NV_ENC_RC_PARAMS (offset 40) ───────────────────────────────────────────────────
        // VBR with a target quality and a MaxBitRate cap: quality follows the CQ value, and the
        // rate is an output bounded by the cap.
        const int rc = NvEncLayout.NV_ENC_CONFIG.rcParams;
        // The nested struct carries its own version word, separate from the outer one.
        config.Set(rc, NvEncLayout.Versions.NV_ENC_RC_PARAMS_VER);                            // version
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.rateControlMode, 1);                                  // rateControlMode = VBR
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.averageBitRate, 0u);                                // averageBitRate
        // Kbps times 1000 gives bits per second; 50000 kbps becomes 50,000,000 and stays inside a
        // uint.
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.maxBitRate, (uint)(s.MaxBitrateKbps * 1000));   // maxBitRate
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.vbvBufferSize, (uint)(s.VbvBufferKbits * 1000));   // vbvBufferSize
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.vbvInitialDelay, 0u);                                // vbvInitialDelay
        // A byte write: quality values above 255 would wrap.
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.targetQuality, (byte)s.TargetQuality);             // targetQuality
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.targetQualityLSB, (byte)0);                           // targetQualityLSB
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.multiPass, 0);                                // multiPass = disabled
        // A ushort at offset 90 sits just after the two byte-sized quality fields.
        config.Set(rc + NvEncLayout.NV_ENC_RC_PARAMS.lookaheadDepth, (ushort)s.LookaheadDepth);          // lookaheadDepth
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.enableAQ, s.SpatialAq ? 1u : 0u);
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.enableTemporalAQ, s.TemporalAq ? 1u : 0u);
        // Follows the depth, so the flag can never claim lookahead without a window.
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.enableLookahead, s.LookaheadDepth > 0 ? 1u : 0u);
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.disableIadapt, 0u);
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.disableBadapt, 0u);
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.zeroReorderDelay, 0u);
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.strictGOPTarget, 0u);
        // No explicit QP bounds: the driver's own rule stays in charge.
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.enableMinQP, 0u);
        SetBits(config, rc, NvEncLayout.NV_ENC_RC_PARAMS.enableMaxQP, 0u);

        // ─── Codec config union (offset 168) ────────────────────────────────────────────────
        const int codecConfig = NvEncLayout.NV_ENC_CONFIG.encodeCodecConfig;
        // The two codec structs share offset 168 but lay out fields differently, so only one
        // branch is written.
        if (s.IsAv1)
        {
            // NV_ENC_CONFIG_AV1
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_AV1.idrPeriod, (uint)s.GopLength);        // idrPeriod
            // The same enum value is written for both codecs, at each codec struct's own offset.
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_AV1.useBFramesAsRef, (int)s.BFrameRefMode);     // useBFramesAsRef
            // Limited-range BT.709 colour description.
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_AV1.colorPrimaries, 1);                        // colorPrimaries = BT709
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_AV1.transferCharacteristics, 1);                        // transferCharacteristics = BT709
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_AV1.matrixCoefficients, 1);                        // matrixCoefficients = BT709
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_AV1.colorRange, 0u);                       // colorRange = limited
            // 1 selects 4:2:0, matching the NV12 input format set in the init params.
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_AV1.chromaFormatIDC, 1u);
            // Sequence headers are repeated so a clip cut from the middle still decodes.
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_AV1.repeatSeqHdr, 1u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_AV1.outputAnnexBFormat, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_AV1.enableTimingInfo, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_AV1.disableSeqHdr, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_AV1.enableBitstreamPadding, 0u);
        }
        else
        {
            // NV_ENC_CONFIG_H264
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_H264.idrPeriod, (uint)s.GopLength);         // idrPeriod
            // 1 selects CABAC, which the High profile chosen in Decide permits.
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_H264.entropyCodingMode, 1);                        // entropyCodingMode = CABAC
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_H264.useBFramesAsRef, (int)s.BFrameRefMode);    // useBFramesAsRef
            // Matches the NV12 buffer format written into the init params.
            config.Set(codecConfig + NvEncLayout.NV_ENC_CONFIG_H264.chromaFormatIDC, 1u);                      // chromaFormatIDC = 4:2:0
            // Repeating SPS/PPS on each IDR lets a clip start decoding from any keyframe.
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_H264.repeatSPSPPS, 1u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_H264.disableSPSPPS, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_H264.outputAUD, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_H264.enableIntraRefresh, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_H264.enableFillerDataInsertion, 0u);
            SetBits(config, codecConfig, NvEncLayout.NV_ENC_CONFIG_H264.enableVFR, 0u);

            // VUI tells players the bytes are limited-range Rec.709 instead of leaving them to guess.
            const int vui = codecConfig + NvEncLayout.NV_ENC_CONFIG_H264.h264VUIParameters;
            // The VUI flags are bits in a shared word at the VUI's base offset.
            SetBits(config, vui, NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.bitstreamRestrictionFlag, 1u);
            SetBits(config, vui, NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.videoSignalTypePresentFlag, 1u);
            SetBits(config, vui, NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.videoFullRangeFlag, 0u);
            SetBits(config, vui, NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.colourDescriptionPresentFlag, 1u);
            // 5 is the videoFormat code for unspecified.
            config.Set(vui + NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.videoFormat, 5);                                // videoFormat = unspecified
            config.Set(vui + NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.colourPrimaries, 1);                                // colourPrimaries = BT709
            config.Set(vui + NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.transferCharacteristics, 1);                                // transferCharacteristics = BT709
            config.Set(vui + NvEncLayout.NV_ENC_CONFIG_H264_VUI_PARAMETERS.colourMatrix, 1);                                // colourMatrix = BT709
        }

        // ─── NV_ENC_INITIALIZE_PARAMS ───────────────────────────────────────────────────────
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.version, NvEncLayout.Versions.NV_ENC_INITIALIZE_PARAMS_VER);                   // version
        // The encode GUID must match the codec whose union branch was written above.
        init.SetGuid(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.encodeGUID, s.CodecGuid);               // encodeGUID
        init.SetGuid(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.presetGUID, s.PresetGuid);             // presetGUID
        // tuningInfo sits past the dimension and pointer fields at offset 136.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.tuningInfo, (int)s.Tuning);               // tuningInfo
        // Encode dims, display aspect dims and max dims all set to the frame size.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.encodeWidth, (uint)s.Width);                // encodeWidth
        // Max dims equal the encode dims, so the session cannot be reconfigured to a larger size
        // later.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.encodeHeight, (uint)s.Height);               // encodeHeight
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.darWidth, (uint)s.Width);                // darWidth
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.darHeight, (uint)s.Height);               // darHeight
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.maxEncodeWidth, (uint)s.Width);                // maxEncodeWidth
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.maxEncodeHeight, (uint)s.Height);              // maxEncodeHeight
        // Frame rate as fps over 1, so only whole frame rates are expressible.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.frameRateNum, (uint)s.Fps);                  // frameRateNum
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.frameRateDen, 1u);                           // frameRateDen
        // Synchronous mode: output is collected by the caller, not by completion events.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.enableEncodeAsync, 0u);                           // enableEncodeAsync
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.enablePTD, 1u);                           // enablePTD
        // Stores the config blob's address, so config must stay alive and unmoved for as long as
        // init is used.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.encodeConfig, config.Pointer);               // encodeConfig
        // 1 selects NV12 input.
        init.Set(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.bufferFormat, 1);                           // bufferFormat = NV12
        init.SetBits(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.enableOutputInVidmem, 0u);
        init.SetBits(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.enableSubFrameWrite, 0u);
        init.SetBits(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.reportSliceOffsets, 0u);
    }

    /// <summary>
    /// Shifts a field's word offset from its struct base to the nested struct's position in the
    /// outer blob.
    /// </summary>
    static void SetBits(NvEncStruct s, int baseOffset, NvEncBitField field, uint value) =>
        s.SetBits(new NvEncBitField(baseOffset + field.WordOffset, field.Mask), value);
}
