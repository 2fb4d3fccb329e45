/*
 * Builds the protobuf file descriptor for the settings IPC contract once and exposes it through a
 * read-only static property. The static constructor turns a base64 text into serialized descriptor
 * bytes. It then passes those bytes to the protobuf runtime, along with the descriptors of the
 * files they import and a table. That table ties each described enum and message to its C# class,
 * parser, property names and oneof names. C# runs the static constructor before the first access
 * to any static member, so every caller of Descriptor sees the finished object. A failure during
 * construction surfaces on each later access as a TypeInitializationException.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts
{
  /// <summary>Holder for reflection information generated from velveno/v1/settings.proto</summary>
  public static class SettingsReflection {
    #region Descriptor
    /// <summary>
    /// Holds the one descriptor for this type, shared by every caller for as long as the type stays
    /// loaded. Only the static constructor writes it, once, so it is never reassigned afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The first read of this property triggers the static constructor. The getter therefore never
    /// hands back the field's default null: if construction threw, the read itself throws a
    /// TypeInitializationException instead.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the same object on every call. No lock is needed because the runtime runs the
      // static constructor exactly once and makes other threads wait until it finishes.
      get { return descriptor; }
    }
    /// <summary>
    /// Decodes the bytes first and builds the descriptor from them second, since the build needs
    /// the decoded data. The constructor has no try/catch, so malformed text, or a descriptor that
    /// fails validation, leaves the type unusable for the rest of the process.
    /// </summary>
    static SettingsReflection() {
      // Joins the constant pieces into one base64 string and decodes it into the serialized
      // descriptor. The split points carry no meaning and could move freely, as long as the
      // characters and their order stay the same. Convert.FromBase64String throws a
      // FormatException if the joined text is not valid base64, for example if its non-whitespace
      // length is not a multiple of four.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChhyYW5ra2QvdjEvc2V0dGluZ3MucHJvdG8SEnJhbmtrZC5ob3N0LmlwYy52",
            "MRobZ29vZ2xlL3Byb3RvYnVmL2VtcHR5LnByb3RvGhxnb29nbGUvcHJvdG9i",
            "dWYvc3RydWN0LnByb3RvGhxyYW5ra2QvdjEvZW50aXRsZW1lbnRzLnByb3Rv",
            "IjQKGUVuc3VyZVVzZXJTZXR0aW5nc1JlcXVlc3QSFwoHdXNlcl9pZBgBIAEo",
            "CVIGdXNlcklkIjAKFUdldEFsbFNldHRpbmdzUmVxdWVzdBIXCgd1c2VyX2lk",
            "GAEgASgJUgZ1c2VySWQiOgoTQWxsU2V0dGluZ3NSZXNwb25zZRIjCg1zZXR0",
            "aW5nc19qc29uGAEgASgJUgxzZXR0aW5nc0pzb24ikgEKD1NldHRpbmdzUGF0",
            "Y2hPcBISCgRwYXRoGAEgASgJUgRwYXRoEi4KBXZhbHVlGAIgASgLMhYuZ29v",
            "Z2xlLnByb3RvYnVmLlZhbHVlSABSBXZhbHVlEjAKBnJlbW92ZRgDIAEoCzIW",
            "Lmdvb2dsZS5wcm90b2J1Zi5FbXB0eUgAUgZyZW1vdmVCCQoHcGF5bG9hZCJs",
            "ChpVcGRhdGVTZXR0aW5nc1BhdGNoUmVxdWVzdBIXCgd1c2VyX2lkGAEgASgJ",
            "UgZ1c2VySWQSNQoDb3BzGAIgAygLMiMucmFua2tkLmhvc3QuaXBjLnYxLlNl",
            "dHRpbmdzUGF0Y2hPcFIDb3BzIuIDChtVcGRhdGVTZXR0aW5nc1BhdGNoUmVz",
            "cG9uc2USGAoHc3VjY2VzcxgBIAEoCFIHc3VjY2VzcxIjCg1jbGFtcGVkX3Bh",
            "dGhzGAIgAygJUgxjbGFtcGVkUGF0aHMSbwoQZWZmZWN0aXZlX3ZhbHVlcxgD",
            "IAMoCzJELnJhbmtrZC5ob3N0LmlwYy52MS5VcGRhdGVTZXR0aW5nc1BhdGNo",
            "UmVzcG9uc2UuRWZmZWN0aXZlVmFsdWVzRW50cnlSD2VmZmVjdGl2ZVZhbHVl",
            "cxIWCgZyZWFzb24YBCABKAlSBnJlYXNvbhJgCgtwYXRoX2Vycm9ycxgFIAMo",
            "CzI/LnJhbmtrZC5ob3N0LmlwYy52MS5VcGRhdGVTZXR0aW5nc1BhdGNoUmVz",
            "cG9uc2UuUGF0aEVycm9yc0VudHJ5UgpwYXRoRXJyb3JzGloKFEVmZmVjdGl2",
            "ZVZhbHVlc0VudHJ5EhAKA2tleRgBIAEoCVIDa2V5EiwKBXZhbHVlGAIgASgL",
            "MhYuZ29vZ2xlLnByb3RvYnVmLlZhbHVlUgV2YWx1ZToCOAEaPQoPUGF0aEVy",
            "cm9yc0VudHJ5EhAKA2tleRgBIAEoCVIDa2V5EhQKBXZhbHVlGAIgASgJUgV2",
            "YWx1ZToCOAEiUQoXRWZmZWN0aXZlQ29uZmlnUmVzcG9uc2USNgoXZWZmZWN0",
            "aXZlX3NldHRpbmdzX2pzb24YASABKAlSFWVmZmVjdGl2ZVNldHRpbmdzSnNv",
            "biKGAgoOQ29uZmlnU25hcHNob3QSLAoSdXNlcl9zZXR0aW5nc19qc29uGAEg",
            "ASgJUhB1c2VyU2V0dGluZ3NKc29uEjYKF2VmZmVjdGl2ZV9zZXR0aW5nc19q",
            "c29uGAIgASgJUhVlZmZlY3RpdmVTZXR0aW5nc0pzb24SLwoEY2FwcxgDIAEo",
            "CzIbLnJhbmtrZC52MS5FbnRpdGxlbWVudHNDYXBzUgRjYXBzEiUKDmNsYW1w",
            "ZWRfZmllbGRzGAQgAygJUg1jbGFtcGVkRmllbGRzEjYKF2VudGl0bGVtZW50",
            "c19leHBpcmVzX2F0GAUgASgDUhVlbnRpdGxlbWVudHNFeHBpcmVzQXQilQEK",
            "DlNldHRpbmdzU2NoZW1hEiUKDnNjaGVtYV92ZXJzaW9uGAEgASgNUg1zY2hl",
            "bWFWZXJzaW9uEjkKBmZpZWxkcxgCIAMoCzIhLnJhbmtrZC5ob3N0LmlwYy52",
            "MS5TZXR0aW5nc0ZpZWxkUgZmaWVsZHMSIQoMZ2VuZXJhdGVkX2F0GAMgASgD",
            "UgtnZW5lcmF0ZWRBdCIyCgxOdW1iZXJCb3VuZHMSEAoDbWluGAEgASgBUgNt",
            "aW4SEAoDbWF4GAIgASgBUgNtYXgiawoRU3RyaW5nQ29uc3RyYWludHMSHQoK",
            "bWluX2xlbmd0aBgBIAEoDVIJbWluTGVuZ3RoEh0KCm1heF9sZW5ndGgYAiAB",
            "KA1SCW1heExlbmd0aBIYCgdwYXR0ZXJuGAMgASgJUgdwYXR0ZXJuIkkKCkVu",
            "dW1WYWx1ZXMSFgoGdmFsdWVzGAEgAygJUgZ2YWx1ZXMSIwoNZGVmYXVsdF92",
            "YWx1ZRgCIAEoCVIMZGVmYXVsdFZhbHVlItYGCg1TZXR0aW5nc0ZpZWxkEhIK",
            "BHBhdGgYASABKAlSBHBhdGgSMQoEa2luZBgCIAEoDjIdLnJhbmtrZC5ob3N0",
            "LmlwYy52MS5GaWVsZEtpbmRSBGtpbmQSKwoRZW50aXRsZW1lbnRfZ2F0ZWQY",
            "BCABKAhSEGVudGl0bGVtZW50R2F0ZWQSIwoNaXNfZGVwcmVjYXRlZBgFIAEo",
            "CFIMaXNEZXByZWNhdGVkEhoKCG9wdGlvbmFsGAYgASgIUghvcHRpb25hbBIc",
            "CglyZW1vdmFibGUYByABKAhSCXJlbW92YWJsZRIoChB3aG9sZV92YWx1ZV9v",
            "bmx5GAggASgIUg53aG9sZVZhbHVlT25seRJFCg1udW1iZXJfYm91bmRzGAog",
            "ASgLMiAucmFua2tkLmhvc3QuaXBjLnYxLk51bWJlckJvdW5kc1IMbnVtYmVy",
            "Qm91bmRzEj8KC2VudW1fdmFsdWVzGAsgASgLMh4ucmFua2tkLmhvc3QuaXBj",
            "LnYxLkVudW1WYWx1ZXNSCmVudW1WYWx1ZXMSVAoSc3RyaW5nX2NvbnN0cmFp",
            "bnRzGAwgASgLMiUucmFua2tkLmhvc3QuaXBjLnYxLlN0cmluZ0NvbnN0cmFp",
            "bnRzUhFzdHJpbmdDb25zdHJhaW50cxISCgR1bml0GA0gASgJUgR1bml0EiEK",
            "DGRpc3BsYXlfbmFtZRgOIAEoCVILZGlzcGxheU5hbWUSIAoLZGVzY3JpcHRp",
            "b24YDyABKAlSC2Rlc2NyaXB0aW9uEikKEGVudGl0bGVtZW50X3R5cGUYFSAB",
            "KAlSD2VudGl0bGVtZW50VHlwZRIvChNkZXByZWNhdGlvbl9tZXNzYWdlGBYg",
            "ASgJUhJkZXByZWNhdGlvbk1lc3NhZ2USJwoPcmVtb3ZhbF92ZXJzaW9uGBcg",
            "ASgJUg5yZW1vdmFsVmVyc2lvbhIjCg1zaW5jZV92ZXJzaW9uGBggASgJUgxz",
            "aW5jZVZlcnNpb24SKwoRZW50aXRsZW1lbnRfdHlwZXMYGSADKAlSEGVudGl0",
            "bGVtZW50VHlwZXMSOgoZdmFsaWRhdGlvbl9lcnJvcl90ZW1wbGF0ZRgaIAEo",
            "CVIXdmFsaWRhdGlvbkVycm9yVGVtcGxhdGUi5gMKF0dwdUNhcGFiaWxpdGll",
            "c1Jlc3BvbnNlEhkKCGdwdV9uYW1lGAEgASgJUgdncHVOYW1lEh0KCmdwdV92",
            "ZW5kb3IYAiABKAlSCWdwdVZlbmRvchIlCg5ncHVfZ2VuZXJhdGlvbhgDIAEo",
            "CVINZ3B1R2VuZXJhdGlvbhIqChFzdXBwb3J0c19hdjFfaGludBgEIAEoCFIP",
            "c3VwcG9ydHNBdjFIaW50EjIKFXN1cHBvcnRzX2F2MV92ZXJpZmllZBgFIAEo",
            "CFITc3VwcG9ydHNBdjFWZXJpZmllZBIoChBhdjFfZW5jb2Rlcl9uYW1lGAYg",
            "ASgJUg5hdjFFbmNvZGVyTmFtZRIXCgd2cmFtX21iGAcgASgDUgZ2cmFtTWIS",
            "KgoRYmVzdF9oMjY0X2VuY29kZXIYCCABKAlSD2Jlc3RIMjY0RW5jb2RlchI6",
            "ChloYXJkd2FyZV9lbmNvZGVfYXZhaWxhYmxlGAkgASgIUhdoYXJkd2FyZUVu",
            "Y29kZUF2YWlsYWJsZRI2ChdncmFwaGljc19kZXZpY2VfbWlzc2luZxgKIAEo",
            "CFIVZ3JhcGhpY3NEZXZpY2VNaXNzaW5nEicKD2VuY29kZXJfYmxvY2tlZBgL",
            "IAEoCFIOZW5jb2RlckJsb2NrZWQivwEKG0NhcHR1cmVDYXBhYmlsaXRpZXNS",
            "ZXNwb25zZRIjCg13Z2Nfc3VwcG9ydGVkGAEgASgIUgx3Z2NTdXBwb3J0ZWQS",
            "GQoIb3NfYnVpbGQYAiABKAlSB29zQnVpbGQSNgoXcHJvY2Vzc19hdWRpb19p",
            "c29sYXRpb24YAyABKAhSFXByb2Nlc3NBdWRpb0lzb2xhdGlvbhIoChBtaW5p",
            "bXVtX29zX2J1aWxkGAQgASgFUg5taW5pbXVtT3NCdWlsZCqvAQoJRmllbGRL",
            "aW5kEhoKFkZJRUxEX0tJTkRfVU5TUEVDSUZJRUQQABIVChFGSUVMRF9LSU5E",
            "X1NUUklORxABEhUKEUZJRUxEX0tJTkRfTlVNQkVSEAISFgoSRklFTERfS0lO",
            "RF9CT09MRUFOEAMSFQoRRklFTERfS0lORF9PQkpFQ1QQBBITCg9GSUVMRF9L",
            "SU5EX0VOVU0QBRIUChBGSUVMRF9LSU5EX0FSUkFZEAYyvgYKD1NldHRpbmdz",
            "U2VydmljZRJsChJFbnN1cmVVc2VyU2V0dGluZ3MSLS5yYW5ra2QuaG9zdC5p",
            "cGMudjEuRW5zdXJlVXNlclNldHRpbmdzUmVxdWVzdBonLnJhbmtrZC5ob3N0",
            "LmlwYy52MS5BbGxTZXR0aW5nc1Jlc3BvbnNlEmQKDkdldEFsbFNldHRpbmdz",
            "EikucmFua2tkLmhvc3QuaXBjLnYxLkdldEFsbFNldHRpbmdzUmVxdWVzdBon",
            "LnJhbmtrZC5ob3N0LmlwYy52MS5BbGxTZXR0aW5nc1Jlc3BvbnNlEnYKE1Vw",
            "ZGF0ZVNldHRpbmdzUGF0Y2gSLi5yYW5ra2QuaG9zdC5pcGMudjEuVXBkYXRl",
            "U2V0dGluZ3NQYXRjaFJlcXVlc3QaLy5yYW5ra2QuaG9zdC5pcGMudjEuVXBk",
            "YXRlU2V0dGluZ3NQYXRjaFJlc3BvbnNlEmwKEkdldEVmZmVjdGl2ZUNvbmZp",
            "ZxIpLnJhbmtrZC5ob3N0LmlwYy52MS5HZXRBbGxTZXR0aW5nc1JlcXVlc3Qa",
            "Ky5yYW5ra2QuaG9zdC5pcGMudjEuRWZmZWN0aXZlQ29uZmlnUmVzcG9uc2US",
            "YgoRR2V0Q29uZmlnU25hcHNob3QSKS5yYW5ra2QuaG9zdC5pcGMudjEuR2V0",
            "QWxsU2V0dGluZ3NSZXF1ZXN0GiIucmFua2tkLmhvc3QuaXBjLnYxLkNvbmZp",
            "Z1NuYXBzaG90Ek8KEUdldFNldHRpbmdzU2NoZW1hEhYuZ29vZ2xlLnByb3Rv",
            "YnVmLkVtcHR5GiIucmFua2tkLmhvc3QuaXBjLnYxLlNldHRpbmdzU2NoZW1h",
            "ElkKEkdldEdwdUNhcGFiaWxpdGllcxIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0",
            "eRorLnJhbmtrZC5ob3N0LmlwYy52MS5HcHVDYXBhYmlsaXRpZXNSZXNwb25z",
            "ZRJhChZHZXRDYXB0dXJlQ2FwYWJpbGl0aWVzEhYuZ29vZ2xlLnByb3RvYnVm",
            "LkVtcHR5Gi8ucmFua2tkLmhvc3QuaXBjLnYxLkNhcHR1cmVDYXBhYmlsaXRp",
            "ZXNSZXNwb25zZUIsqgIpUmFua0tELldpbmRvd3NBcHAuQ29yZS5Ib3N0Lklw",
            "Yy5Db250cmFjdHNiBnByb3RvMw=="));
      // Parses the bytes and links them to three dependency descriptors: Empty, Struct and the one
      // from EntitlementsReflection. The runtime checks this array against the import list stored
      // in the bytes, by count and by name in order, so an import added or reordered in one place
      // but not the other throws. Reading EntitlementsReflection.Descriptor here also runs that
      // class's static constructor first, so its descriptor is complete before this one is linked
      // to it.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.StructReflection.Descriptor, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.FieldKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EnsureUserSettingsRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EnsureUserSettingsRequest.Parser, new[]{ "UserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetAllSettingsRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetAllSettingsRequest.Parser, new[]{ "UserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AllSettingsResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AllSettingsResponse.Parser, new[]{ "SettingsJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SettingsPatchOp), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SettingsPatchOp.Parser, new[]{ "Path", "Value", "Remove" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.UpdateSettingsPatchRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.UpdateSettingsPatchRequest.Parser, new[]{ "UserId", "Ops" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.UpdateSettingsPatchResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.UpdateSettingsPatchResponse.Parser, new[]{ "Success", "ClampedPaths", "EffectiveValues", "Reason", "PathErrors" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, null, }),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EffectiveConfigResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EffectiveConfigResponse.Parser, new[]{ "EffectiveSettingsJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ConfigSnapshot), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.ConfigSnapshot.Parser, new[]{ "UserSettingsJson", "EffectiveSettingsJson", "Caps", "ClampedFields", "EntitlementsExpiresAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SettingsSchema), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SettingsSchema.Parser, new[]{ "SchemaVersion", "Fields", "GeneratedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.NumberBounds), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.NumberBounds.Parser, new[]{ "Min", "Max" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.StringConstraints), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.StringConstraints.Parser, new[]{ "MinLength", "MaxLength", "Pattern" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EnumValues), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EnumValues.Parser, new[]{ "Values", "DefaultValue" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SettingsField), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SettingsField.Parser, new[]{ "Path", "Kind", "EntitlementGated", "IsDeprecated", "Optional", "Removable", "WholeValueOnly", "NumberBounds", "EnumValues", "StringConstraints", "Unit", "DisplayName", "Description", "EntitlementType", "DeprecationMessage", "RemovalVersion", "SinceVersion", "EntitlementTypes", "ValidationErrorTemplate" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GpuCapabilitiesResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GpuCapabilitiesResponse.Parser, new[]{ "GpuName", "GpuVendor", "GpuGeneration", "SupportsAv1Hint", "SupportsAv1Verified", "Av1EncoderName", "VramMb", "BestH264Encoder", "HardwareEncodeAvailable", "GraphicsDeviceMissing", "EncoderBlocked" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CaptureCapabilitiesResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CaptureCapabilitiesResponse.Parser, new[]{ "WgcSupported", "OsBuild", "ProcessAudioIsolation", "MinimumOsBuild" }, null, null, null, null)
          }));
    }
    #endregion
  }
}
#endregion Designer generated code
