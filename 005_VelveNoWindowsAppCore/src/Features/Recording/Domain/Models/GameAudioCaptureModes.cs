using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

/// <summary>
/// The game-audio capture modes. One stream per <see cref="IAudioCapture"/>. A new source is a new
/// <see cref="IAudioCapture"/>.
/// </summary>
public static class GameAudioCaptureModes
{
    /// <summary>Capture the game process itself.</summary>
    public const string Process = "process";

    /// <summary>Capture the render endpoint.</summary>
    public const string Endpoint = "endpoint";
}
