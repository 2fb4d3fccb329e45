/*
 * Builds the protobuf file descriptor for the audio IPC contracts once per process and exposes it
 * through Descriptor. The static constructor joins and decodes the embedded Base64 text into
 * descriptor bytes. It hands those bytes to FileDescriptor.FromGeneratedCode along with a type map
 * that ties the DeviceState and DataFlow enums and twenty-two message classes of this namespace to
 * their parsers and property names. The first access to Descriptor triggers this whole build, and
 * later reads reuse its result. The silenced warnings cover missing XML docs, obsolete members,
 * CLS-compliance attributes and lower-case type names.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {

  /// <summary>Holder for reflection information generated from velveno/v1/audio.proto</summary>
  public static class AudioReflection {

    #region Descriptor
    /// <summary>
    /// Has only a getter, so the instance built by the static constructor is the only one handed
    /// out, and every read returns that same object.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Needs no null check because C# runs the static constructor before this getter is first
      // used, so the field is already assigned. If that constructor threw, this read and every
      // later one raise TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, as the last step of the static constructor, and never reassigned afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs at most once per application domain, on the first access to a static member of this
    /// class. The runtime lets only one thread perform that first run, so callers that read
    /// Descriptor at the same moment all get the same single descriptor.
    /// </summary>
    static AudioReflection() {
      // The chunks are joined in order into one Base64 string, and that string is decoded into the
      // serialized descriptor bytes. Editing any single chunk, or reordering them, changes those
      // bytes, so FromGeneratedCode then either rejects them or describes different messages. For
      // that reason the whole block is replaced together whenever the contract changes. Text that
      // is not valid Base64 throws FormatException here, and that exception surfaces to callers as
      // the TypeInitializationException described on the getter.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVyYW5ra2QvdjEvYXVkaW8ucHJvdG8SCXJhbmtrZC52MSLhAQoLQXVkaW9E",
            "ZXZpY2USDgoCaWQYASABKAlSAmlkEiMKDWZyaWVuZGx5X25hbWUYAiABKAlS",
            "DGZyaWVuZGx5TmFtZRIgCgtkZXNjcmlwdGlvbhgDIAEoCVILZGVzY3JpcHRp",
            "b24SLAoFc3RhdGUYBCABKA4yFi5yYW5ra2QudjEuRGV2aWNlU3RhdGVSBXN0",
            "YXRlEh0KCmlzX2RlZmF1bHQYBSABKAhSCWlzRGVmYXVsdBIuCgZmb3JtYXQY",
            "BiABKAsyFi5yYW5ra2QudjEuQXVkaW9Gb3JtYXRSBmZvcm1hdCJyCgtBdWRp",
            "b0Zvcm1hdBIfCgtzYW1wbGVfcmF0ZRgBIAEoBVIKc2FtcGxlUmF0ZRIaCghj",
            "aGFubmVscxgCIAEoBVIIY2hhbm5lbHMSJgoPYml0c19wZXJfc2FtcGxlGAMg",
            "ASgFUg1iaXRzUGVyU2FtcGxlIhkKF0dldFJlbmRlckRldmljZXNSZXF1ZXN0",
            "IkwKGEdldFJlbmRlckRldmljZXNSZXNwb25zZRIwCgdkZXZpY2VzGAEgAygL",
            "MhYucmFua2tkLnYxLkF1ZGlvRGV2aWNlUgdkZXZpY2VzIhoKGEdldENhcHR1",
            "cmVEZXZpY2VzUmVxdWVzdCJNChlHZXRDYXB0dXJlRGV2aWNlc1Jlc3BvbnNl",
            "EjAKB2RldmljZXMYASADKAsyFi5yYW5ra2QudjEuQXVkaW9EZXZpY2VSB2Rl",
            "dmljZXMiHwodR2V0RGVmYXVsdFJlbmRlckRldmljZVJlcXVlc3QiUAoeR2V0",
            "RGVmYXVsdFJlbmRlckRldmljZVJlc3BvbnNlEi4KBmRldmljZRgBIAEoCzIW",
            "LnJhbmtrZC52MS5BdWRpb0RldmljZVIGZGV2aWNlIiAKHkdldERlZmF1bHRD",
            "YXB0dXJlRGV2aWNlUmVxdWVzdCJRCh9HZXREZWZhdWx0Q2FwdHVyZURldmlj",
            "ZVJlc3BvbnNlEi4KBmRldmljZRgBIAEoCzIWLnJhbmtrZC52MS5BdWRpb0Rl",
            "dmljZVIGZGV2aWNlImgKF1NldERlZmF1bHREZXZpY2VSZXF1ZXN0EhsKCWRl",
            "dmljZV9pZBgBIAEoCVIIZGV2aWNlSWQSMAoJZGF0YV9mbG93GAIgASgOMhMu",
            "cmFua2tkLnYxLkRhdGFGbG93UghkYXRhRmxvdyJZChhTZXREZWZhdWx0RGV2",
            "aWNlUmVzcG9uc2USGAoHc3VjY2VzcxgBIAEoCFIHc3VjY2VzcxIjCg1lcnJv",
            "cl9tZXNzYWdlGAIgASgJUgxlcnJvck1lc3NhZ2UiIQofU3Vic2NyaWJlVG9E",
            "ZXZpY2VDaGFuZ2VzUmVxdWVzdCKuAgoRRGV2aWNlQ2hhbmdlRXZlbnQSSgoP",
            "ZGVmYXVsdF9jaGFuZ2VkGAEgASgLMh8ucmFua2tkLnYxLkRlZmF1bHREZXZp",
            "Y2VDaGFuZ2VkSABSDmRlZmF1bHRDaGFuZ2VkEkQKDXN0YXRlX2NoYW5nZWQY",
            "AiABKAsyHS5yYW5ra2QudjEuRGV2aWNlU3RhdGVDaGFuZ2VkSABSDHN0YXRl",
            "Q2hhbmdlZBI7CgxkZXZpY2VfYWRkZWQYAyABKAsyFi5yYW5ra2QudjEuRGV2",
            "aWNlQWRkZWRIAFILZGV2aWNlQWRkZWQSQQoOZGV2aWNlX3JlbW92ZWQYBCAB",
            "KAsyGC5yYW5ra2QudjEuRGV2aWNlUmVtb3ZlZEgAUg1kZXZpY2VSZW1vdmVk",
            "QgcKBWV2ZW50IpUBChREZWZhdWx0RGV2aWNlQ2hhbmdlZBIwCglkYXRhX2Zs",
            "b3cYASABKA4yEy5yYW5ra2QudjEuRGF0YUZsb3dSCGRhdGFGbG93EhsKCWRl",
            "dmljZV9pZBgCIAEoCVIIZGV2aWNlSWQSLgoGZGV2aWNlGAMgASgLMhYucmFu",
            "a2tkLnYxLkF1ZGlvRGV2aWNlUgZkZXZpY2UimwEKEkRldmljZVN0YXRlQ2hh",
            "bmdlZBIbCglkZXZpY2VfaWQYASABKAlSCGRldmljZUlkEjMKCW9sZF9zdGF0",
            "ZRgCIAEoDjIWLnJhbmtrZC52MS5EZXZpY2VTdGF0ZVIIb2xkU3RhdGUSMwoJ",
            "bmV3X3N0YXRlGAMgASgOMhYucmFua2tkLnYxLkRldmljZVN0YXRlUghuZXdT",
            "dGF0ZSI9CgtEZXZpY2VBZGRlZBIuCgZkZXZpY2UYASABKAsyFi5yYW5ra2Qu",
            "djEuQXVkaW9EZXZpY2VSBmRldmljZSJRCg1EZXZpY2VSZW1vdmVkEhsKCWRl",
            "dmljZV9pZBgBIAEoCVIIZGV2aWNlSWQSIwoNZnJpZW5kbHlfbmFtZRgCIAEo",
            "CVIMZnJpZW5kbHlOYW1lIjQKFUdldEF1ZGlvTGV2ZWxzUmVxdWVzdBIbCglk",
            "ZXZpY2VfaWQYASABKAlSCGRldmljZUlkIpwBChZHZXRBdWRpb0xldmVsc1Jl",
            "c3BvbnNlEh0KCnBlYWtfbGV2ZWwYASABKAJSCXBlYWtMZXZlbBIjCg1hdmVy",
            "YWdlX2xldmVsGAIgASgCUgxhdmVyYWdlTGV2ZWwSGQoIaXNfbXV0ZWQYAyAB",
            "KAhSB2lzTXV0ZWQSIwoNbWFzdGVyX3ZvbHVtZRgEIAEoAlIMbWFzdGVyVm9s",
            "dW1lIlgKGFN0cmVhbUF1ZGlvTGV2ZWxzUmVxdWVzdBIbCglkZXZpY2VfaWQY",
            "ASABKAlSCGRldmljZUlkEh8KC2ludGVydmFsX21zGAIgASgFUgppbnRlcnZh",
            "bE1zIrwBChNBdWRpb0xldmVsc1Jlc3BvbnNlEh0KCnBlYWtfbGV2ZWwYASAB",
            "KAJSCXBlYWtMZXZlbBIjCg1hdmVyYWdlX2xldmVsGAIgASgCUgxhdmVyYWdl",
            "TGV2ZWwSGQoIaXNfbXV0ZWQYAyABKAhSB2lzTXV0ZWQSIwoNbWFzdGVyX3Zv",
            "bHVtZRgEIAEoAlIMbWFzdGVyVm9sdW1lEiEKDHRpbWVzdGFtcF9tcxgFIAEo",
            "A1ILdGltZXN0YW1wTXMqmQEKC0RldmljZVN0YXRlEhwKGERFVklDRV9TVEFU",
            "RV9VTlNQRUNJRklFRBAAEhcKE0RFVklDRV9TVEFURV9BQ1RJVkUQARIZChVE",
            "RVZJQ0VfU1RBVEVfRElTQUJMRUQQAhIcChhERVZJQ0VfU1RBVEVfTk9UX1BS",
            "RVNFTlQQAxIaChZERVZJQ0VfU1RBVEVfVU5QTFVHR0VEEAQqUgoIRGF0YUZs",
            "b3cSGQoVREFUQV9GTE9XX1VOU1BFQ0lGSUVEEAASFAoQREFUQV9GTE9XX1JF",
            "TkRFUhABEhUKEURBVEFfRkxPV19DQVBUVVJFEAIypAYKDEF1ZGlvU2Vydmlj",
            "ZRJbChBHZXRSZW5kZXJEZXZpY2VzEiIucmFua2tkLnYxLkdldFJlbmRlckRl",
            "dmljZXNSZXF1ZXN0GiMucmFua2tkLnYxLkdldFJlbmRlckRldmljZXNSZXNw",
            "b25zZRJeChFHZXRDYXB0dXJlRGV2aWNlcxIjLnJhbmtrZC52MS5HZXRDYXB0",
            "dXJlRGV2aWNlc1JlcXVlc3QaJC5yYW5ra2QudjEuR2V0Q2FwdHVyZURldmlj",
            "ZXNSZXNwb25zZRJtChZHZXREZWZhdWx0UmVuZGVyRGV2aWNlEigucmFua2tk",
            "LnYxLkdldERlZmF1bHRSZW5kZXJEZXZpY2VSZXF1ZXN0GikucmFua2tkLnYx",
            "LkdldERlZmF1bHRSZW5kZXJEZXZpY2VSZXNwb25zZRJwChdHZXREZWZhdWx0",
            "Q2FwdHVyZURldmljZRIpLnJhbmtrZC52MS5HZXREZWZhdWx0Q2FwdHVyZURl",
            "dmljZVJlcXVlc3QaKi5yYW5ra2QudjEuR2V0RGVmYXVsdENhcHR1cmVEZXZp",
            "Y2VSZXNwb25zZRJbChBTZXREZWZhdWx0RGV2aWNlEiIucmFua2tkLnYxLlNl",
            "dERlZmF1bHREZXZpY2VSZXF1ZXN0GiMucmFua2tkLnYxLlNldERlZmF1bHRE",
            "ZXZpY2VSZXNwb25zZRJmChhTdWJzY3JpYmVUb0RldmljZUNoYW5nZXMSKi5y",
            "YW5ra2QudjEuU3Vic2NyaWJlVG9EZXZpY2VDaGFuZ2VzUmVxdWVzdBocLnJh",
            "bmtrZC52MS5EZXZpY2VDaGFuZ2VFdmVudDABElUKDkdldEF1ZGlvTGV2ZWxz",
            "EiAucmFua2tkLnYxLkdldEF1ZGlvTGV2ZWxzUmVxdWVzdBohLnJhbmtrZC52",
            "MS5HZXRBdWRpb0xldmVsc1Jlc3BvbnNlEloKEVN0cmVhbUF1ZGlvTGV2ZWxz",
            "EiMucmFua2tkLnYxLlN0cmVhbUF1ZGlvTGV2ZWxzUmVxdWVzdBoeLnJhbmtr",
            "ZC52MS5BdWRpb0xldmVsc1Jlc3BvbnNlMAFCLKoCKVJhbmtLRC5XaW5kb3dz",
            "QXBwLkNvcmUuSG9zdC5JcGMuQ29udHJhY3RzYgZwcm90bzM="));
      // The empty array says this file depends on no other descriptor files. The outer type info
      // lists the two enums, then null for extensions, then one entry per message. Entries are
      // matched to the descriptor's messages by position, and each property-name array is matched
      // to that message's fields by position. Reordering either without regenerating the bytes
      // would therefore bind fields to the wrong properties. A null property array marks a message
      // with no fields, as with the five parameterless requests. DeviceChangeEvent is the only
      // entry that also names a oneof, Event.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceState), typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DataFlow), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AudioDevice), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AudioDevice.Parser, new[]{ "Id", "FriendlyName", "Description", "State", "IsDefault", "Format" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AudioFormat), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AudioFormat.Parser, new[]{ "SampleRate", "Channels", "BitsPerSample" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetRenderDevicesRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetRenderDevicesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetRenderDevicesResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetRenderDevicesResponse.Parser, new[]{ "Devices" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetCaptureDevicesRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetCaptureDevicesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetCaptureDevicesResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetCaptureDevicesResponse.Parser, new[]{ "Devices" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultRenderDeviceRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultRenderDeviceRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultRenderDeviceResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultRenderDeviceResponse.Parser, new[]{ "Device" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultCaptureDeviceRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultCaptureDeviceRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultCaptureDeviceResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetDefaultCaptureDeviceResponse.Parser, new[]{ "Device" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SetDefaultDeviceRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SetDefaultDeviceRequest.Parser, new[]{ "DeviceId", "DataFlow" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SetDefaultDeviceResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SetDefaultDeviceResponse.Parser, new[]{ "Success", "ErrorMessage" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SubscribeToDeviceChangesRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.SubscribeToDeviceChangesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceChangeEvent), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceChangeEvent.Parser, new[]{ "DefaultChanged", "StateChanged", "DeviceAdded", "DeviceRemoved" }, new[]{ "Event" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DefaultDeviceChanged), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DefaultDeviceChanged.Parser, new[]{ "DataFlow", "DeviceId", "Device" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceStateChanged), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceStateChanged.Parser, new[]{ "DeviceId", "OldState", "NewState" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceAdded), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceAdded.Parser, new[]{ "Device" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceRemoved), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DeviceRemoved.Parser, new[]{ "DeviceId", "FriendlyName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetAudioLevelsRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetAudioLevelsRequest.Parser, new[]{ "DeviceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetAudioLevelsResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GetAudioLevelsResponse.Parser, new[]{ "PeakLevel", "AverageLevel", "IsMuted", "MasterVolume" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.StreamAudioLevelsRequest), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.StreamAudioLevelsRequest.Parser, new[]{ "DeviceId", "IntervalMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AudioLevelsResponse), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AudioLevelsResponse.Parser, new[]{ "PeakLevel", "AverageLevel", "IsMuted", "MasterVolume", "TimestampMs" }, null, null, null, null),
          }));
    }
    #endregion

  }
}
#endregion Designer generated code
