/*
 * Builds a new RecordingRuntime on every Create call from the dependencies injected into the
 * factory. Each runtime gets its own logger, while the encoder factory, audio capture, event bus
 * and config facade instances are passed to every runtime. Input capture, input serialization and
 * the GPU memory probe are optional and stay null when not supplied.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Wires the per-session <see cref="RecordingRuntime"/>. One is created per recording so each session
/// gets its own runtime.
/// </summary>
public sealed class RecordingRuntimeFactory : IRecordingRuntimeFactory
{
    private readonly IEncoderFactory _encoderFactory;
    private readonly IAudioCapture _audioCapture;
    private readonly IInputCapture? _inputCapture;
    private readonly IInputSerializer? _inputSerializer;
    private readonly IEventBus _eventBus;
    private readonly IConfigFacade _configFacade;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IGpuMemoryProbe? _gpuMemory;

    public RecordingRuntimeFactory(
        IEncoderFactory encoderFactory,
        IAudioCapture audioCapture,
        IEventBus eventBus,
        IConfigFacade configFacade,
        ILoggerFactory loggerFactory,
        IInputCapture? inputCapture = null,   // optional: wired when an IInputCapture is registered.
        IInputSerializer? inputSerializer = null,
        IGpuMemoryProbe? gpuMemory = null)    // optional.
    {
        _encoderFactory = encoderFactory;
        _audioCapture = audioCapture;
        _eventBus = eventBus;
        _configFacade = configFacade;
        _loggerFactory = loggerFactory;
        _inputCapture = inputCapture;
        _inputSerializer = inputSerializer;
        _gpuMemory = gpuMemory;
    }

    /// <summary>
    /// Each call creates a new typed logger before constructing the runtime. Any optional
    /// dependency that was not supplied is passed on as null, unchanged.
    /// </summary>
    public IRecordingRuntime Create()
        => new RecordingRuntime(_encoderFactory, _audioCapture, _inputCapture, _inputSerializer, _eventBus, _configFacade, _loggerFactory.CreateLogger<RecordingRuntime>(), _gpuMemory);
}
