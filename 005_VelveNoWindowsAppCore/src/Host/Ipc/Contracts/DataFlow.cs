using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Windows data-flow direction of an audio endpoint.
/// Mirrors <c>audio_device_snapshot.proto::DataFlow</c>.
/// </summary>
public enum DataFlow
{
    /// <summary>
    /// OriginalName holds the proto enum name, so it must match the .proto file, just as the
    /// numbers must.
    /// </summary>
    [OriginalName("DATA_FLOW_UNSPECIFIED")]
    Unspecified = 0,
    /// <summary>A render (output) endpoint — speakers, game audio.</summary>
    [OriginalName("DATA_FLOW_RENDER")]
    Render = 1,
    /// <summary>A capture (input) endpoint — microphones.</summary>
    [OriginalName("DATA_FLOW_CAPTURE")]
    Capture = 2,
}
