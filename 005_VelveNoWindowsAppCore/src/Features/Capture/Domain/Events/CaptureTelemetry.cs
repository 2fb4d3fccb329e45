namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;

using VelveNo.WindowsApp.Core.Shared.Domain;

/// <summary>
/// Evento de telemetría del apartado Captura.
/// El dominio **no** guarda referencias a aggregates externos; sólo lleva
/// un snapshot mínimo de la sesión y de los contadores de captura.
/// </summary>
/// <param name="SessionId">Sesión logica del juego bajo captura.</param>
/// <param name="Kind">Tipo de evento.</param>
/// <param name="GameName">Nombre del juego.</param>
/// <param name="At">Timestamp del evento.</param>
public sealed record CaptureTelemetry(
    Guid SessionId,
    CaptureTelemetryKind Kind,
    string? GameName,
    DateTimeOffset At) : DomainEvent
{
    /// <summary>Tiempo desde el último frame recibido.</summary>
    public TimeSpan? FrameGap { get; init; }

    /// <summary>Índice del intento de restart actual.</summary>
    public int? RestartAttempt { get; init; }

    /// <summary>Duración del restart en curso.</summary>
    public TimeSpan? RestartDuration { get; init; }

    /// <summary>Texto breve suplementario. Null cuando no aplica.</summary>
    public string? Detail { get; init; }

    /// <summary>Ancho del último frame conocido.</summary>
    public int? Width { get; init; }

    /// <summary>Alto del último frame conocido.</summary>
    public int? Height { get; init; }

    /// <summary>Total de frames capturados en la sesión.</summary>
    public long? FramesCaptured { get; init; }

    /// <summary>Total de frames copiados al ring buffer.</summary>
    public long? RingFramesCopied { get; init; }

    /// <summary>Frames dropados por ring sin slots libres.</summary>
    public long? RingDroppedNoFreeSlot { get; init; }

    /// <summary>Frames dropados por size mismatch en el ring.</summary>
    public long? RingDroppedSizeMismatch { get; init; }
}
