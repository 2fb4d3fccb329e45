namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Configuración compartida entre los dos coordinadores del pipeline de sesiones.
/// Pocos parámetros, todos con defaults sensatos para producción.
/// </summary>
public sealed record SessionDetectionCoordinatorOptions
{
    /// <summary>
    /// Cuántos candidatos start se necesitan antes de disparar MatchStarted.
    /// 2 = doble confirmación (reduce falsos positivos por overlay flotante, etc).
    /// </summary>
    public int MinStartConfirmations { get; init; } = 2;

    /// <summary>
    /// Cuántos candidatos end se necesitan antes de disparar MatchEnded.
    /// </summary>
    public int MinEndConfirmations { get; init; } = 2;

    /// <summary>
    /// Ventana dentro de la cual deben llegar los candidatos del mismo kind.
    /// Si uno viene antes y el otro después de la ventana, no se confirman juntos.
    /// </summary>
    public TimeSpan AggregationWindow { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Tiempo de enfriamiento entre transiciones del mismo kind (start-start,
    /// end-end). Evita el "ping-pong" cuando el detector está inestable en el
    /// borde de la pantalla de VS.
    /// </summary>
    public TimeSpan ConfirmationCooldown { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Cada cuánto se buscan sesiones huérfanas (creadas por StartLifecycle pero
    /// nunca cerradas, típico cuando el "end" nunca llega).
    /// </summary>
    public TimeSpan ContextCleanupInterval { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Una sesión sin actividad observable se cierra automáticamente después de este tiempo.
    /// Evita sesiones colgadas indefinidamente.
    /// </summary>
    public TimeSpan ContextCleanupGracePeriod { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Si true: el coordinador de cierre descarta candidates end mientras no exista
    /// sesión activa (no puede haber "end" sin "start" previo). El coordinador
    /// de start ignora end de todos modos.
    /// </summary>
    public bool RequireStartedBeforeEnd { get; init; } = true;

    /// <summary>
    /// Límite defensivo de la cola en memoria del coordinador. Si el productor
    /// (detectors) genera más rápido de lo que el consumer alcanza, los
    /// candidatos más viejos se descartan (sustituidos por los nuevos).
    /// </summary>
    public int MaxCandidateQueue { get; init; } = 50;

    /// <summary>
    /// Antes de disparar un evento, el coordinador calcula un ID estable del
    /// candidato ganador. Si el último fue emitido recientemente, no se vuelve
    /// a emitir (idempotencia soft, complementa la idempotencia DB-level).
    /// </summary>
    public TimeSpan IdempotencyWindow { get; init; } = TimeSpan.FromSeconds(3);
}

/// <summary>
/// Métricas observables del coordinador.
/// </summary>
public sealed class SessionDetectionCoordinatorMetrics
{
    /// <summary>
    /// Each counter is fixed at creation through init, so this object reads as a snapshot, and a
    /// newer count means building a new instance. Received counts sit next to confirmed and
    /// cooldown-dropped counts for the same kind.
    /// </summary>
    public long StartCandidatesReceived { get; init; }
    public long StartsConfirmed { get; init; }
    public long StartCandidatesDroppedByCooldown { get; init; }
    /// <summary>
    /// End candidates are counted separately from start candidates because each kind has its own
    /// confirmation threshold and its own cooldown.
    /// </summary>
    public long EndCandidatesReceived { get; init; }
    public long EndsConfirmed { get; init; }
    /// <summary>
    /// Drops caused by the cooldown between two transitions of the same kind are counted here apart
    /// from confirmations, so a detector flickering at the edge of the screen shows up as a growing
    /// number.
    /// </summary>
    public long EndCandidatesDroppedByCooldown { get; init; }
    public long PhaseTransitionsPublished { get; init; }
    /// <summary>
    /// This is an int, unlike the cumulative long counters above it, because it holds the number of
    /// sessions active at snapshot time rather than a running total.
    /// </summary>
    public int SessionsActive { get; init; }
}
