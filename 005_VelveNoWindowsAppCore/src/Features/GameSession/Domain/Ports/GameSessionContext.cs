/*
 * Bundles a session's id, frame bus, session clock, game name and process id with an optional
 * IWgcCaptureManager, start mode and capture counters source.
 */
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;

/// <summary>
/// Both capture members default to null and Mode defaults to Automatic, so callers may omit them.
/// </summary>
public sealed record GameSessionContext(
    GameSessionId SessionId,
    IFrameBus FrameBus,
    ISessionClock SessionClock,
    string GameName,
    int ProcessId,
    IWgcCaptureManager? WgcCaptureManager = null,
    StartMode Mode = StartMode.Automatic,
    ICaptureCountersSource? CaptureCounters = null);
