using System;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// Guid literals for NVENC codec, profile and preset selection, transcribed from
/// <c>nvEncodeAPI.h</c>.
/// </summary>
internal static class NvEncGuids
{
    // --- Codec ------------------------------------------------------------------
    // {6BC82762-4E63-4CA4-AA85-1E50F321F6BF}
    public static readonly Guid NV_ENC_CODEC_H264_GUID = new(
        0x6BC82762,
        0x4E63,
        0x4CA4,
        0xAA,
        0x85,
        0x1E,
        0x50,
        0xF3,
        0x21,
        0xF6,
        0xBF);

    // {790CDC88-4522-4D7B-9425-BDA9975F7603}
    public static readonly Guid NV_ENC_CODEC_HEVC_GUID = new(
        0x790CDC88,
        0x4522,
        0x4D7B,
        0x94,
        0x25,
        0xBD,
        0xA9,
        0x97,
        0x5F,
        0x76,
        0x03);

    // {0A352289-0AA7-4759-862D-5D15CD16D254}
    public static readonly Guid NV_ENC_CODEC_AV1_GUID = new(
        0x0A352289,
        0x0AA7,
        0x4759,
        0x86,
        0x2D,
        0x5D,
        0x15,
        0xCD,
        0x16,
        0xD2,
        0x54);

    // --- Codec profile ------------------------------------------------------------
    // {BFD6F8E7-233C-4341-8B3E-4818523803F4}
    public static readonly Guid NV_ENC_CODEC_PROFILE_AUTOSELECT_GUID = new(
        0xBFD6F8E7,
        0x233C,
        0x4341,
        0x8B,
        0x3E,
        0x48,
        0x18,
        0x52,
        0x38,
        0x03,
        0xF4);

    // {0727BCAA-78C4-4C83-8C2F-EF3DFF267C6A}
    public static readonly Guid NV_ENC_H264_PROFILE_BASELINE_GUID = new(
        0x0727BCAA,
        0x78C4,
        0x4C83,
        0x8C,
        0x2F,
        0xEF,
        0x3D,
        0xFF,
        0x26,
        0x7C,
        0x6A);

    // {60B5C1D4-67FE-4790-94D5-C4726D7B6E6D}
    public static readonly Guid NV_ENC_H264_PROFILE_MAIN_GUID = new(
        0x60B5C1D4,
        0x67FE,
        0x4790,
        0x94,
        0xD5,
        0xC4,
        0x72,
        0x6D,
        0x7B,
        0x6E,
        0x6D);

    // {E7CBC309-4F7A-4B89-AF2A-D537C92BE310}
    public static readonly Guid NV_ENC_H264_PROFILE_HIGH_GUID = new(
        0xE7CBC309,
        0x4F7A,
        0x4B89,
        0xAF,
        0x2A,
        0xD5,
        0x37,
        0xC9,
        0x2B,
        0xE3,
        0x10);

    // {7AC663CB-A598-4960-B844-339B261A7D52}
    public static readonly Guid NV_ENC_H264_PROFILE_HIGH_444_GUID = new(
        0x7AC663CB,
        0xA598,
        0x4960,
        0xB8,
        0x44,
        0x33,
        0x9B,
        0x26,
        0x1A,
        0x7D,
        0x52);

    // {40847BF5-33F7-4601-9084-E8FE3C1DB8B7}
    public static readonly Guid NV_ENC_H264_PROFILE_STEREO_GUID = new(
        0x40847BF5,
        0x33F7,
        0x4601,
        0x90,
        0x84,
        0xE8,
        0xFE,
        0x3C,
        0x1D,
        0xB8,
        0xB7);

    // {B405AFAC-F32B-417B-89C4-9ABEED3E5978}
    public static readonly Guid NV_ENC_H264_PROFILE_PROGRESSIVE_HIGH_GUID = new(
        0xB405AFAC,
        0xF32B,
        0x417B,
        0x89,
        0xC4,
        0x9A,
        0xBE,
        0xED,
        0x3E,
        0x59,
        0x78);

    // {AEC1BD87-E85B-48F2-84C3-98BCA6285072}
    public static readonly Guid NV_ENC_H264_PROFILE_CONSTRAINED_HIGH_GUID = new(
        0xAEC1BD87,
        0xE85B,
        0x48F2,
        0x84,
        0xC3,
        0x98,
        0xBC,
        0xA6,
        0x28,
        0x50,
        0x72);

    // {B514C39A-B55B-40FA-878F-F1253B4DFDEC}
    public static readonly Guid NV_ENC_HEVC_PROFILE_MAIN_GUID = new(
        0xB514C39A,
        0xB55B,
        0x40FA,
        0x87,
        0x8F,
        0xF1,
        0x25,
        0x3B,
        0x4D,
        0xFD,
        0xEC);

    // {FA4D2B6C-3A5B-411A-8018-0A3F5E3C9BE5}
    public static readonly Guid NV_ENC_HEVC_PROFILE_MAIN10_GUID = new(
        0xFA4D2B6C,
        0x3A5B,
        0x411A,
        0x80,
        0x18,
        0x0A,
        0x3F,
        0x5E,
        0x3C,
        0x9B,
        0xE5);

    // {51EC32B5-1B4C-453C-9CBD-B616BD621341}
    public static readonly Guid NV_ENC_HEVC_PROFILE_FREXT_GUID = new(
        0x51EC32B5,
        0x1B4C,
        0x453C,
        0x9C,
        0xBD,
        0xB6,
        0x16,
        0xBD,
        0x62,
        0x13,
        0x41);

    // {5F2A39F5-F14E-4F95-9A9E-B76D568FCF97}
    public static readonly Guid NV_ENC_AV1_PROFILE_MAIN_GUID = new(
        0x5F2A39F5,
        0xF14E,
        0x4F95,
        0x9A,
        0x9E,
        0xB7,
        0x6D,
        0x56,
        0x8F,
        0xCF,
        0x97);

    // --- Presets --------------------------------------------------------------------

    // {FC0A8D3E-45F8-4CF8-80C7-298871590EBF}
    public static readonly Guid NV_ENC_PRESET_P1_GUID = new(
        0xFC0A8D3E,
        0x45F8,
        0x4CF8,
        0x80,
        0xC7,
        0x29,
        0x88,
        0x71,
        0x59,
        0x0E,
        0xBF);

    // {F581CFB8-88D6-4381-93F0-DF13F9C27DAB}
    public static readonly Guid NV_ENC_PRESET_P2_GUID = new(
        0xF581CFB8,
        0x88D6,
        0x4381,
        0x93,
        0xF0,
        0xDF,
        0x13,
        0xF9,
        0xC2,
        0x7D,
        0xAB);

    // {36850110-3A07-441F-94D5-3670631F91F6}
    public static readonly Guid NV_ENC_PRESET_P3_GUID = new(
        0x36850110,
        0x3A07,
        0x441F,
        0x94,
        0xD5,
        0x36,
        0x70,
        0x63,
        0x1F,
        0x91,
        0xF6);

    // {90A7B826-DF06-4862-B9D2-CD6D73A08681}
    public static readonly Guid NV_ENC_PRESET_P4_GUID = new(
        0x90A7B826,
        0xDF06,
        0x4862,
        0xB9,
        0xD2,
        0xCD,
        0x6D,
        0x73,
        0xA0,
        0x86,
        0x81);

    // {21C6E6B4-297A-4CBA-998F-B6CBDE72ADE3}
    public static readonly Guid NV_ENC_PRESET_P5_GUID = new(
        0x21C6E6B4,
        0x297A,
        0x4CBA,
        0x99,
        0x8F,
        0xB6,
        0xCB,
        0xDE,
        0x72,
        0xAD,
        0xE3);

    // {8E75C279-6299-4AB6-8302-0B215A335CF5}
    public static readonly Guid NV_ENC_PRESET_P6_GUID = new(
        0x8E75C279,
        0x6299,
        0x4AB6,
        0x83,
        0x02,
        0x0B,
        0x21,
        0x5A,
        0x33,
        0x5C,
        0xF5);

    // {84848C12-6F71-4C13-931B-53E283F57974}
    public static readonly Guid NV_ENC_PRESET_P7_GUID = new(
        0x84848C12,
        0x6F71,
        0x4C13,
        0x93,
        0x1B,
        0x53,
        0xE2,
        0x83,
        0xF5,
        0x79,
        0x74);
}
