using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// Video codec for recording.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VideoCodec
{
    H264,
    H265,
    AV1,
    VP9,
}

/// <summary>
/// Audio codec for recording; None is set when there is no audio track.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AudioCodec
{
    /// <summary>
    /// Same members as the AudioCodec in Recording.Domain.Ports, but a separate type; converting
    /// between the two needs an explicit mapping.
    /// </summary>
    None,
    Aac,
    Opus,
    Mp3,
}

/// <summary>
/// Video container format for recording.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VideoContainer
{
    Mp4,
    Mkv,
    WebM,
}
