/*
 * Captures gamepad state through SDL3 on a dedicated background thread and hands it to one reader
 * as an ordered channel of InputEvents. StartAsync resets the per-session fields, creates the
 * channel and starts PollLoop. It then waits until the loop has published the session header, plus
 * connection and pad info when a pad is open, before announcing the start on the bus. The loop
 * sleeps, polls, reports disconnects and reconnects, and publishes the rows PadRowFilter accepts
 * until StopAsync sets _stopping. It then writes any held row and the summary, and completes the
 * channel.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SDL;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Events;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// Controller input through SDL3's gamepad API (ppy.SDL3-CS): polls the first connected gamepad at
/// a fixed rate on its own thread, keeps the rows the <see cref="PadRowFilter"/> lets through, and
/// publishes them with the session header, the connection changes and the closing summary. In
/// keyboard-and-mouse mode (forced, or Auto with no gamepad) no pad rows are written.
/// </summary>
public sealed class SdlInputCapture : IInputCapture
{
    /// <summary>
    /// Each loop sleeps 1/120 s (about 8.3 ms) before polling, so with the read work on top polls
    /// come at most about 120 times a second.
    /// </summary>
    private const int PollHz = 120;
    private const string KeyboardMouse = "keyboard+mouse";
    private const string Controller = "controller";

    private readonly ILogger<SdlInputCapture> _logger;
    private readonly IEventBus _eventBus;
    private Channel<InputEvent>? _events;
    private Thread? _thread;
    /// <summary>
    /// Volatile because StopAsync sets it on another thread while the poll thread reads it every
    /// loop.
    /// </summary>
    private volatile bool _stopping;
    private InputSessionId _sessionId;
    private RecordingId _recordingId;
    private ISessionClock? _clock;
    private string _inputType = KeyboardMouse;
    private string _controllerName = string.Empty;
    private long _written;

    public SdlInputCapture(ILogger<SdlInputCapture> logger, IEventBus eventBus)
    {
        _logger = logger;
        _eventBus = eventBus;
    }

    public async Task<InputSessionId> StartAsync(RecordingId recordingId, IntPtr targetHwnd, ISessionClock clock, InputCaptureMode captureMode, CancellationToken ct)
    {
        if (_thread is not null) throw new InvalidOperationException("Input capture is already running");
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _recordingId = recordingId;
        _sessionId = InputSessionId.New();
        _stopping = false;
        _written = 0;
        // SingleWriter holds because every Publish call runs on the poll thread; SingleReader
        // promises ReadAllAsync a single consumer.
        _events = Channel.CreateUnbounded<InputEvent>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

        // Continuations run asynchronously, so completing this on the poll thread does not run the
        // rest of StartAsync, including the bus publish, on that thread.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _thread = new Thread(() => PollLoop(captureMode, ready)) { Name = "sdl-input", IsBackground = true };
        _thread.Start();
        // Throws here if the poll thread failed before signalling ready, because its catch block
        // sets the exception.
        await ready.Task.WaitAsync(ct).ConfigureAwait(false);
        await _eventBus.PublishAsync(new InputCaptureStartedEvent(_sessionId, recordingId, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        return _sessionId;
    }

    private unsafe void PollLoop(InputCaptureMode mode, TaskCompletionSource ready)
    {
        SDL_Gamepad* pad = null;
        var initialized = false;
        try
        {
            // The game owns the focus: gamepad state must update in the background.
            SDL3.SDL_SetHint(SDL3.SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS, "1");
            // In Kbm mode SDL is never initialised, and the loop below only sleeps until stop. A
            // failed init in other modes is logged and behaves the same.
            initialized = mode != InputCaptureMode.Kbm && SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_GAMEPAD);
            if (mode != InputCaptureMode.Kbm && !initialized)
                _logger.LogWarning("SDL gamepad init failed: {Error}", SDL3.SDL_GetError());
            if (initialized) pad = OpenFirstGamepad();

            _inputType = pad is not null ? Controller : KeyboardMouse;
            _controllerName = pad is not null ? SDL3.SDL_GetGamepadName(pad) ?? "gamepad" : string.Empty;
            var clock = _clock!;
            Publish(new InputEvent(InputEventKind.SessionMetadata, clock.Ticks)
            {
                InputType = _inputType,
                ControllerName = _controllerName,
                Frequency = clock.Frequency,
                SessionOriginQpc = clock.OriginQpc,
            });
            // A pad open at start is announced at poll 0, right after the header, so its
            // connection line counts in _written.
            if (pad is not null) OnConnected(pad, 0);
            // Signalled only after these first events are in the channel, so a reader sees them
            // before any pad row.
            ready.TrySetResult();

            var filter = new PadRowFilter(clock.Frequency);
            var period = TimeSpan.FromSeconds(1.0 / PollHz);
            long poll = 0;
            while (!_stopping)
            {
                Thread.Sleep(period);
                if (!initialized) continue;
                poll++;
                SDL3.SDL_UpdateGamepads();
                if (pad is not null && !SDL3.SDL_GamepadConnected(pad))
                {
                    Publish(new InputEvent(InputEventKind.Connection, clock.Ticks) { Poll = poll, Connection = ConnectionEventType.Disconnected, ControllerName = _controllerName });
                    _ = _eventBus.PublishAsync(new ControllerDisconnectedEvent(_sessionId, _controllerName, DateTimeOffset.UtcNow));
                    SDL3.SDL_CloseGamepad(pad);
                    pad = null;
                    // Reset so the next pad's rows are not judged against the last pad's.
                    filter.Reset();
                }
                // While no pad is open, every poll tries to open the first gamepad unless the mode
                // is Kbm. A pad plugged in later therefore gets its own connection and pad info
                // lines.
                if (pad is null && mode != InputCaptureMode.Kbm && (pad = OpenFirstGamepad()) is not null)
                {
                    OnConnected(pad, poll);
                }
                if (pad is null) continue;

                var state = Read(pad);
                // Ticks are read once, so the filter and the written row carry the same time.
                var ticks = clock.Ticks;
                if (filter.Next(PadSample.From(state), ticks, poll))
                    Publish(new InputEvent(InputEventKind.PadSample, ticks) { Poll = poll, State = state });
            }

            // A row the filter still holds is written only while a pad is open. It keeps its own
            // ticks and poll but carries the pad's state as read now.
            if (filter.Close() is { } held && pad is not null)
                Publish(new InputEvent(InputEventKind.PadSample, held.Ticks) { Poll = held.Poll, State = Read(pad) });
            // TotalEvents counts the pad samples and connections published so far; the header, pad
            // info and this summary are not included.
            Publish(new InputEvent(InputEventKind.SessionSummary, clock.Ticks) { TotalEvents = Interlocked.Read(ref _written) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SDL input capture failed");
            // Has no effect once ready was already set, so a failure mid-session only logs and
            // publishes the degraded event.
            ready.TrySetException(ex);
            _ = _eventBus.PublishAsync(new ControllerCaptureDegradedEvent(_sessionId, _recordingId, ex.Message, DateTimeOffset.UtcNow));
        }
        finally
        {
            if (pad is not null) SDL3.SDL_CloseGamepad(pad);
            if (initialized) SDL3.SDL_QuitSubSystem(SDL_InitFlags.SDL_INIT_GAMEPAD);
            // Completing the channel here ends ReadAllAsync even when the loop failed; StopAsync
            // completes it again, which TryComplete tolerates.
            _events?.Writer.TryComplete();
        }
    }

    private unsafe void OnConnected(SDL_Gamepad* pad, long poll)
    {
        _controllerName = SDL3.SDL_GetGamepadName(pad) ?? "gamepad";
        _inputType = Controller;
        var type = SDL3.SDL_GetGamepadStringForType(SDL3.SDL_GetGamepadType(pad));
        // The connection line goes before the pad info line, and both are stamped with the current
        // ticks.
        Publish(new InputEvent(InputEventKind.Connection, _clock!.Ticks) { Poll = poll, Connection = ConnectionEventType.Connected, ControllerName = _controllerName });
        Publish(new InputEvent(InputEventKind.PadInfo, _clock.Ticks) { ControllerName = _controllerName, ControllerType = type });
        _ = _eventBus.PublishAsync(new ControllerConnectedEvent(_sessionId, _controllerName, DateTimeOffset.UtcNow));
    }

    private static unsafe SDL_Gamepad* OpenFirstGamepad()
    {
        // The id array from SDL is disposed on return. Only the first id is opened, and null is
        // returned when there are none.
        using var pads = SDL3.SDL_GetGamepads();
        if (pads is null || pads.Count == 0) return null;
        return SDL3.SDL_OpenGamepad(pads[0]);
    }

    private static unsafe ControllerState Read(SDL_Gamepad* pad)
    {
        // Divides by 32767, so a stick at 32767 gives 1.0 and at -32768 about -1.00003; triggers,
        // which SDL reports from 0 to 32767, give 0 to 1.
        static float Axis(short v) => v / 32767f;
        var pressed = new List<int>();
        for (var b = 0; b < (int)SDL_GamepadButton.SDL_GAMEPAD_BUTTON_COUNT; b++)
        {
            if (SDL3.SDL_GetGamepadButton(pad, (SDL_GamepadButton)b)) pressed.Add(b);
        }
        return new ControllerState(
            Axis(SDL3.SDL_GetGamepadAxis(pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTX)),
            Axis(SDL3.SDL_GetGamepadAxis(pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFTY)),
            Axis(SDL3.SDL_GetGamepadAxis(pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHTX)),
            Axis(SDL3.SDL_GetGamepadAxis(pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHTY)),
            Axis(SDL3.SDL_GetGamepadAxis(pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_LEFT_TRIGGER)),
            Axis(SDL3.SDL_GetGamepadAxis(pad, SDL_GamepadAxis.SDL_GAMEPAD_AXIS_RIGHT_TRIGGER)),
            pressed);
    }

    private void Publish(InputEvent evt)
    {
        // TryWrite fails only once the channel is completed, and such events are dropped
        // uncounted; only pad samples and connections raise _written.
        if (_events?.Writer.TryWrite(evt) == true && evt.Kind is InputEventKind.PadSample or InputEventKind.Connection)
            Interlocked.Increment(ref _written);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        var thread = _thread;
        if (thread is null) return;
        _stopping = true;
        // Joins on the thread pool with a 2 second limit, so the caller is not blocked, and the
        // stop goes on even if the loop is still running.
        await Task.Run(() => thread.Join(TimeSpan.FromSeconds(2)), ct).ConfigureAwait(false);
        _thread = null;
        _events?.Writer.TryComplete();
        await _eventBus.PublishAsync(new InputCaptureStoppedEvent(_sessionId, _recordingId, Interlocked.Read(ref _written), DateTimeOffset.UtcNow), ct)
            .ConfigureAwait(false);
    }

    public IAsyncEnumerable<InputEvent> ReadAllAsync(CancellationToken ct)
        => (_events ?? throw new InvalidOperationException("Input capture has not started")).Reader.ReadAllAsync(ct);

    public Task<string> GetInputTypeAsync() => Task.FromResult(_inputType);

    public Task<string> GetControllerNameAsync() => Task.FromResult(_controllerName);

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
