#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {

  /// <summary>Holder for reflection information generated from velveno/v1/clip.proto</summary>
  public static partial class ClipReflection {

    #region Descriptor
    /// <summary>File descriptor for velveno/v1/clip.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property first makes the runtime run the static constructor if it has not yet
      // run, so callers get the built descriptor rather than null. If that constructor threw,
      // every access raises TypeInitializationException instead.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor assigns this field, and the property has no setter. After type
    /// initialization it therefore holds one FileDescriptor instance that every reader shares.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once, before the first use of any static member, and guards it against
    /// concurrent first access. The work is two steps in order: decode the text to bytes, then
    /// build the descriptor from them. A malformed string makes FromBase64String throw
    /// FormatException, and the class then stays unusable for the rest of the process.
    /// </summary>
    static ClipReflection() {
      // The concatenated Base64 text is the serialized file descriptor for velveno/v1/clip.proto:
      // the message, field and service definitions that reflection and the gRPC method bindings
      // read. The pieces only make sense joined, and no single chunk can be edited on its own. Any
      // schema change has to replace the whole string together with the type info list below, so
      // that both describe the same fields and messages.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChRyYW5ra2QvdjEvY2xpcC5wcm90bxIScmFua2tkLmhvc3QuaXBjLnYxIvAH",
            "ChFDcmVhdGVDbGlwUmVxdWVzdBIdCgptYXRjaF9ndWlkGAEgASgJUgltYXRj",
            "aEd1aWQSGQoIc3RhcnRfbXMYAiABKAVSB3N0YXJ0TXMSFQoGZW5kX21zGAMg",
            "ASgFUgVlbmRNcxIWCgZhc3BlY3QYBCABKAlSBmFzcGVjdBISCgRraW5kGAUg",
            "ASgJUgRraW5kEiAKCW1vbWVudF9pZBgGIAEoCUgAUghtb21lbnRJZIgBARIS",
            "CgRnYW1lGAcgASgJUgRnYW1lEhkKBWxhYmVsGAggASgJSAFSBWxhYmVsiAEB",
            "Eh8KCGNhcHRpb25zGAkgASgISAJSCGNhcHRpb25ziAEBEiAKCWNyb3BfbW9k",
            "ZRgKIAEoCUgDUghjcm9wTW9kZYgBARInCg1jcm9wX2NlbnRlcl94GAsgASgB",
            "SARSC2Nyb3BDZW50ZXJYiAEBEiYKDHByZXNlcnZlX2h1ZBgMIAEoCEgFUgtw",
            "cmVzZXJ2ZUh1ZIgBARIqCg5zaG93X3dhdGVybWFyaxgNIAEoCEgGUg1zaG93",
            "V2F0ZXJtYXJriAEBEigKDXBsYXllcl9oYW5kbGUYDiABKAlIB1IMcGxheWVy",
            "SGFuZGxliAEBEi0KEHNvdXJjZV9jbGlwX3BhdGgYDyABKAlICFIOc291cmNl",
            "Q2xpcFBhdGiIAQESLwoRaW5wdXRfb3ZlcmxheV9kaXIYECABKAlICVIPaW5w",
            "dXRPdmVybGF5RGlyiAEBEi8KEWlucHV0X292ZXJsYXlfZnBzGBEgASgFSApS",
            "D2lucHV0T3ZlcmxheUZwc4gBARIxChJpbnB1dF9vdmVybGF5X2tpbmQYEiAB",
            "KAlIC1IQaW5wdXRPdmVybGF5S2luZIgBARIyCgVzaG90cxgTIAMoCzIcLnJh",
            "bmtrZC5ob3N0LmlwYy52MS5SZWVsU2hvdFIFc2hvdHMSFwoHa2lsbF9tcxgU",
            "IAMoBVIGa2lsbE1zEisKD3Nob3dfa2lsbF9jb3VudBgVIAEoCEgMUg1zaG93",
            "S2lsbENvdW50iAEBQgwKCl9tb21lbnRfaWRCCAoGX2xhYmVsQgsKCV9jYXB0",
            "aW9uc0IMCgpfY3JvcF9tb2RlQhAKDl9jcm9wX2NlbnRlcl94Qg8KDV9wcmVz",
            "ZXJ2ZV9odWRCEQoPX3Nob3dfd2F0ZXJtYXJrQhAKDl9wbGF5ZXJfaGFuZGxl",
            "QhMKEV9zb3VyY2VfY2xpcF9wYXRoQhQKEl9pbnB1dF9vdmVybGF5X2RpckIU",
            "ChJfaW5wdXRfb3ZlcmxheV9mcHNCFQoTX2lucHV0X292ZXJsYXlfa2luZEIS",
            "ChBfc2hvd19raWxsX2NvdW50IocCChJDcmVhdGVDbGlwUmVzcG9uc2USGwoJ",
            "Y2xpcF9wYXRoGAEgASgJUghjbGlwUGF0aBIkCgtwb3N0ZXJfcGF0aBgCIAEo",
            "CUgAUgpwb3N0ZXJQYXRoiAEBEh8KC2R1cmF0aW9uX21zGAMgASgFUgpkdXJh",
            "dGlvbk1zEh0KCnNpemVfYnl0ZXMYBCABKANSCXNpemVCeXRlcxIfCgt2aWRl",
            "b19jb2RlYxgFIAEoCVIKdmlkZW9Db2RlYxIqCg5zaG93X3dhdGVybWFyaxgG",
            "IAEoCEgBUg1zaG93V2F0ZXJtYXJriAEBQg4KDF9wb3N0ZXJfcGF0aEIRCg9f",
            "c2hvd193YXRlcm1hcmsiHgocR2V0UmVlbFJlbmRlclByb2dyZXNzUmVxdWVz",
            "dCJ9ChJSZWVsUmVuZGVyUHJvZ3Jlc3MSFgoGYWN0aXZlGAEgASgIUgZhY3Rp",
            "dmUSFAoFc3RhZ2UYAiABKAlSBXN0YWdlEhoKCGZyYWN0aW9uGAMgASgBUghm",
            "cmFjdGlvbhIdCgplbGFwc2VkX21zGAQgASgDUgllbGFwc2VkTXMi+gYKEUNy",
            "ZWF0ZVJlZWxSZXF1ZXN0Eh0KCmNsaXBfcGF0aHMYASADKAlSCWNsaXBQYXRo",
            "cxISCgRnYW1lGAIgASgJUgRnYW1lEhYKBmFzcGVjdBgDIAEoCVIGYXNwZWN0",
            "EhQKBWxhYmVsGAQgASgJUgVsYWJlbBIaCghjYXB0aW9ucxgFIAEoCFIIY2Fw",
            "dGlvbnMSIAoJY3JvcF9tb2RlGAYgASgJSABSCGNyb3BNb2RliAEBEicKDWNy",
            "b3BfY2VudGVyX3gYByABKAFIAVILY3JvcENlbnRlcliIAQESJgoMcHJlc2Vy",
            "dmVfaHVkGAggASgISAJSC3ByZXNlcnZlSHVkiAEBEioKDnNob3dfd2F0ZXJt",
            "YXJrGAkgASgISANSDXNob3dXYXRlcm1hcmuIAQESKAoNcGxheWVyX2hhbmRs",
            "ZRgKIAEoCUgEUgxwbGF5ZXJIYW5kbGWIAQESSwoOaW5wdXRfb3ZlcmxheXMY",
            "CyADKAsyJC5yYW5ra2QuaG9zdC5pcGMudjEuUmVlbElucHV0T3ZlcmxheVIN",
            "aW5wdXRPdmVybGF5cxI7CghzZWdtZW50cxgMIAMoCzIfLnJhbmtrZC5ob3N0",
            "LmlwYy52MS5SZWVsU2VnbWVudFIIc2VnbWVudHMSKwoPc2hvd19raWxsX2Nv",
            "dW50GA0gASgISAVSDXNob3dLaWxsQ291bnSIAQESJgoMY2FwdGlvbl9tb2Rl",
            "GA4gASgJSAZSC2NhcHRpb25Nb2RliAEBEiYKDHJlZWxfY2FwdGlvbhgPIAEo",
            "CUgHUgtyZWVsQ2FwdGlvbogBARJLCg5waWVjZV9jYXB0aW9ucxgQIAMoCzIk",
            "LnJhbmtrZC5ob3N0LmlwYy52MS5SZWVsUGllY2VDYXB0aW9uUg1waWVjZUNh",
            "cHRpb25zEj8KCmNsaXBfcGxhbnMYESADKAsyIC5yYW5ra2QuaG9zdC5pcGMu",
            "djEuUmVlbENsaXBQbGFuUgljbGlwUGxhbnNCDAoKX2Nyb3BfbW9kZUIQCg5f",
            "Y3JvcF9jZW50ZXJfeEIPCg1fcHJlc2VydmVfaHVkQhEKD19zaG93X3dhdGVy",
            "bWFya0IQCg5fcGxheWVyX2hhbmRsZUISChBfc2hvd19raWxsX2NvdW50Qg8K",
            "DV9jYXB0aW9uX21vZGVCDwoNX3JlZWxfY2FwdGlvbiJxCgxSZWVsQ2xpcFBs",
            "YW4SFAoFaW5kZXgYASABKAVSBWluZGV4EjIKBXNob3RzGAIgAygLMhwucmFu",
            "a2tkLmhvc3QuaXBjLnYxLlJlZWxTaG90UgVzaG90cxIXCgdraWxsX21zGAMg",
            "AygFUgZraWxsTXMiXgoQUmVlbFBpZWNlQ2FwdGlvbhIUCgVpbmRleBgBIAEo",
            "BVIFaW5kZXgSEgoEc2hvdxgCIAEoCFIEc2hvdxIXCgR0ZXh0GAMgASgJSABS",
            "BHRleHSIAQFCBwoFX3RleHQi0AEKC1JlZWxTZWdtZW50Eh0KCm1hdGNoX2d1",
            "aWQYASABKAlSCW1hdGNoR3VpZBIZCghzdGFydF9tcxgCIAEoBVIHc3RhcnRN",
            "cxIVCgZlbmRfbXMYAyABKAVSBWVuZE1zEhkKBWxhYmVsGAQgASgJSABSBWxh",
            "YmVsiAEBEjIKBXNob3RzGAUgAygLMhwucmFua2tkLmhvc3QuaXBjLnYxLlJl",
            "ZWxTaG90UgVzaG90cxIXCgdraWxsX21zGAYgAygFUgZraWxsTXNCCAoGX2xh",
            "YmVsIm8KCFJlZWxTaG90EhkKCHN0YXJ0X21zGAEgASgFUgdzdGFydE1zEhUK",
            "BmVuZF9tcxgCIAEoBVIFZW5kTXMSEgoEcmF0ZRgDIAEoAVIEcmF0ZRIdCgpj",
            "dXRfYmVmb3JlGAQgASgIUgljdXRCZWZvcmUidgoQUmVlbElucHV0T3Zlcmxh",
            "eRIdCgpjbGlwX2luZGV4GAEgASgFUgljbGlwSW5kZXgSHQoKZnJhbWVzX2Rp",
            "chgCIAEoCVIJZnJhbWVzRGlyEhAKA2ZwcxgDIAEoBVIDZnBzEhIKBGtpbmQY",
            "BCABKAlSBGtpbmQiOAoZUmVzb2x2ZVNoYXJlU291cmNlUmVxdWVzdBIbCglj",
            "bGlwX3BhdGgYASABKAlSCGNsaXBQYXRoIlgKGlJlc29sdmVTaGFyZVNvdXJj",
            "ZVJlc3BvbnNlEhsKCWNsaXBfcGF0aBgBIAEoCVIIY2xpcFBhdGgSHQoKc2l6",
            "ZV9ieXRlcxgCIAEoA1IJc2l6ZUJ5dGVzIpkBChdTZXRDbGlwV2F0ZXJtYXJr",
            "UmVxdWVzdBIbCgljbGlwX3BhdGgYASABKAlSCGNsaXBQYXRoEiUKDnNob3df",
            "d2F0ZXJtYXJrGAIgASgIUg1zaG93V2F0ZXJtYXJrEigKDXBsYXllcl9oYW5k",
            "bGUYAyABKAlIAFIMcGxheWVySGFuZGxliAEBQhAKDl9wbGF5ZXJfaGFuZGxl",
            "IjUKFkRlbGV0ZUxvY2FsQ2xpcFJlcXVlc3QSGwoJY2xpcF9wYXRoGAEgASgJ",
            "UghjbGlwUGF0aCIzChdEZWxldGVMb2NhbENsaXBSZXNwb25zZRIYCgdkZWxl",
            "dGVkGAEgASgIUgdkZWxldGVkIhcKFUxpc3RMb2NhbENsaXBzUmVxdWVzdCJR",
            "ChZMaXN0TG9jYWxDbGlwc1Jlc3BvbnNlEjcKBWNsaXBzGAEgAygLMiEucmFu",
            "a2tkLmhvc3QuaXBjLnYxLkxvY2FsQ2xpcEluZm9SBWNsaXBzIoAGCg1Mb2Nh",
            "bENsaXBJbmZvEhsKCWNsaXBfcGF0aBgBIAEoCVIIY2xpcFBhdGgSJAoLcG9z",
            "dGVyX3BhdGgYAiABKAlIAFIKcG9zdGVyUGF0aIgBARIdCgpzaXplX2J5dGVz",
            "GAMgASgDUglzaXplQnl0ZXMSHQoKY3JlYXRlZF9hdBgEIAEoCVIJY3JlYXRl",
            "ZEF0EiIKCm1hdGNoX2d1aWQYBSABKAlIAVIJbWF0Y2hHdWlkiAEBEhkKBWxh",
            "YmVsGAYgASgJSAJSBWxhYmVsiAEBEh4KCHN0YXJ0X21zGAcgASgFSANSB3N0",
            "YXJ0TXOIAQESGgoGZW5kX21zGAggASgFSARSBWVuZE1ziAEBEiQKC2R1cmF0",
            "aW9uX21zGAkgASgFSAVSCmR1cmF0aW9uTXOIAQESFwoEZ2FtZRgKIAEoCUgG",
            "UgRnYW1liAEBEiAKCW1vbWVudF9pZBgLIAEoCUgHUghtb21lbnRJZIgBARIk",
            "Cgt2aWRlb19jb2RlYxgMIAEoCUgIUgp2aWRlb0NvZGVjiAEBEhcKBGtpbmQY",
            "DSABKAlICVIEa2luZIgBARIbCgZhc3BlY3QYDiABKAlIClIGYXNwZWN0iAEB",
            "EioKDnNob3dfd2F0ZXJtYXJrGA8gASgISAtSDXNob3dXYXRlcm1hcmuIAQES",
            "MgoFc2hvdHMYECADKAsyHC5yYW5ra2QuaG9zdC5pcGMudjEuUmVlbFNob3RS",
            "BXNob3RzEiYKDGtpbGxfY291bnRlchgRIAEoCEgMUgtraWxsQ291bnRlcogB",
            "AUIOCgxfcG9zdGVyX3BhdGhCDQoLX21hdGNoX2d1aWRCCAoGX2xhYmVsQgsK",
            "CV9zdGFydF9tc0IJCgdfZW5kX21zQg4KDF9kdXJhdGlvbl9tc0IHCgVfZ2Ft",
            "ZUIMCgpfbW9tZW50X2lkQg4KDF92aWRlb19jb2RlY0IHCgVfa2luZEIJCgdf",
            "YXNwZWN0QhEKD19zaG93X3dhdGVybWFya0IPCg1fa2lsbF9jb3VudGVyMu0F",
            "CgtDbGlwU2VydmljZRJbCgpDcmVhdGVDbGlwEiUucmFua2tkLmhvc3QuaXBj",
            "LnYxLkNyZWF0ZUNsaXBSZXF1ZXN0GiYucmFua2tkLmhvc3QuaXBjLnYxLkNy",
            "ZWF0ZUNsaXBSZXNwb25zZRJbCgpDcmVhdGVSZWVsEiUucmFua2tkLmhvc3Qu",
            "aXBjLnYxLkNyZWF0ZVJlZWxSZXF1ZXN0GiYucmFua2tkLmhvc3QuaXBjLnYx",
            "LkNyZWF0ZUNsaXBSZXNwb25zZRJxChVHZXRSZWVsUmVuZGVyUHJvZ3Jlc3MS",
            "MC5yYW5ra2QuaG9zdC5pcGMudjEuR2V0UmVlbFJlbmRlclByb2dyZXNzUmVx",
            "dWVzdBomLnJhbmtrZC5ob3N0LmlwYy52MS5SZWVsUmVuZGVyUHJvZ3Jlc3MS",
            "cwoSUmVzb2x2ZVNoYXJlU291cmNlEi0ucmFua2tkLmhvc3QuaXBjLnYxLlJl",
            "c29sdmVTaGFyZVNvdXJjZVJlcXVlc3QaLi5yYW5ra2QuaG9zdC5pcGMudjEu",
            "UmVzb2x2ZVNoYXJlU291cmNlUmVzcG9uc2USZwoQU2V0Q2xpcFdhdGVybWFy",
            "axIrLnJhbmtrZC5ob3N0LmlwYy52MS5TZXRDbGlwV2F0ZXJtYXJrUmVxdWVz",
            "dBomLnJhbmtrZC5ob3N0LmlwYy52MS5DcmVhdGVDbGlwUmVzcG9uc2USZwoO",
            "TGlzdExvY2FsQ2xpcHMSKS5yYW5ra2QuaG9zdC5pcGMudjEuTGlzdExvY2Fs",
            "Q2xpcHNSZXF1ZXN0GioucmFua2tkLmhvc3QuaXBjLnYxLkxpc3RMb2NhbENs",
            "aXBzUmVzcG9uc2USagoPRGVsZXRlTG9jYWxDbGlwEioucmFua2tkLmhvc3Qu",
            "aXBjLnYxLkRlbGV0ZUxvY2FsQ2xpcFJlcXVlc3QaKy5yYW5ra2QuaG9zdC5p",
            "cGMudjEuRGVsZXRlTG9jYWxDbGlwUmVzcG9uc2VCLKoCKVJhbmtLRC5XaW5k",
            "b3dzQXBwLkNvcmUuSG9zdC5JcGMuQ29udHJhY3RzYgZwcm90bzM="));
      // FromGeneratedCode pairs the type-info entries with the descriptor's messages by position,
      // and pairs each property-name array with that message's fields by position. Reordering,
      // adding or dropping an entry without new descriptor bytes can bind the wrong type or fail.
      // The empty dependency array supplies no other descriptor files, so field types such as
      // ReelShot in Shots must be among the messages listed here. The second array names oneofs,
      // one per optional field such as MomentId, and that is how those fields record whether they
      // were set. Empty messages like ListLocalClipsRequest pass null for both arrays. The outer
      // nulls mean there are no file-level enums or extensions.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CreateClipRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CreateClipRequest.Parser, new[]{ "MatchGuid", "StartMs", "EndMs", "Aspect", "Kind", "MomentId", "Game", "Label", "Captions", "CropMode", "CropCenterX", "PreserveHud", "ShowWatermark", "PlayerHandle", "SourceClipPath", "InputOverlayDir", "InputOverlayFps", "InputOverlayKind", "Shots", "KillMs", "ShowKillCount" }, new[]{ "MomentId", "Label", "Captions", "CropMode", "CropCenterX", "PreserveHud", "ShowWatermark", "PlayerHandle", "SourceClipPath", "InputOverlayDir", "InputOverlayFps", "InputOverlayKind", "ShowKillCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CreateClipResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CreateClipResponse.Parser, new[]{ "ClipPath", "PosterPath", "DurationMs", "SizeBytes", "VideoCodec", "ShowWatermark" }, new[]{ "PosterPath", "ShowWatermark" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetReelRenderProgressRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetReelRenderProgressRequest.Parser, null, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelRenderProgress), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelRenderProgress.Parser, new[]{ "Active", "Stage", "Fraction", "ElapsedMs" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CreateReelRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CreateReelRequest.Parser, new[]{ "ClipPaths", "Game", "Aspect", "Label", "Captions", "CropMode", "CropCenterX", "PreserveHud", "ShowWatermark", "PlayerHandle", "InputOverlays", "Segments", "ShowKillCount", "CaptionMode", "ReelCaption", "PieceCaptions", "ClipPlans" }, new[]{ "CropMode", "CropCenterX", "PreserveHud", "ShowWatermark", "PlayerHandle", "ShowKillCount", "CaptionMode", "ReelCaption" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelClipPlan), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelClipPlan.Parser, new[]{ "Index", "Shots", "KillMs" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelPieceCaption), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelPieceCaption.Parser, new[]{ "Index", "Show", "Text" }, new[]{ "Text" }, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelSegment), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelSegment.Parser, new[]{ "MatchGuid", "StartMs", "EndMs", "Label", "Shots", "KillMs" }, new[]{ "Label" }, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelShot), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelShot.Parser, new[]{ "StartMs", "EndMs", "Rate", "CutBefore" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelInputOverlay), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ReelInputOverlay.Parser, new[]{ "ClipIndex", "FramesDir", "Fps", "Kind" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ResolveShareSourceRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ResolveShareSourceRequest.Parser, new[]{ "ClipPath" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ResolveShareSourceResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ResolveShareSourceResponse.Parser, new[]{ "ClipPath", "SizeBytes" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SetClipWatermarkRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SetClipWatermarkRequest.Parser, new[]{ "ClipPath", "ShowWatermark", "PlayerHandle" }, new[]{ "PlayerHandle" }, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeleteLocalClipRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeleteLocalClipRequest.Parser, new[]{ "ClipPath" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeleteLocalClipResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeleteLocalClipResponse.Parser, new[]{ "Deleted" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ListLocalClipsRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ListLocalClipsRequest.Parser, null, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ListLocalClipsResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ListLocalClipsResponse.Parser, new[]{ "Clips" }, null, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.LocalClipInfo), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.LocalClipInfo.Parser, new[]{ "ClipPath", "PosterPath", "SizeBytes", "CreatedAt", "MatchGuid", "Label", "StartMs", "EndMs", "DurationMs", "Game", "MomentId", "VideoCodec", "Kind", "Aspect", "ShowWatermark", "Shots", "KillCounter" }, new[]{ "PosterPath", "MatchGuid", "Label", "StartMs", "EndMs", "DurationMs", "Game", "MomentId", "VideoCodec", "Kind", "Aspect", "ShowWatermark", "KillCounter" }, null, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
