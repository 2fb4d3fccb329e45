namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;

/// <summary>
/// Evento disparado quando uma partida é gravada e termina no recording controller.
/// Usado para disparar processamento posterior (análise, sync, etc.).
/// </summary>
/// <param name="MatchGuid">UUID da partida.</param>
/// <param name="UserGuid">UUID do usuário que fez a gravação.</param>
/// <param name="StartTime">Timestamp de início da partida.</param>
/// <param name="Game">Identificador do jogo (warzone, mw3, etc).</param>
public sealed record MatchRecordedEvent(
    Guid MatchGuid,
    Guid UserGuid,
    DateTime StartTime,
    string Game) : IDomainEvent
{
    /// <summary>
    /// Timestamp do evento.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
