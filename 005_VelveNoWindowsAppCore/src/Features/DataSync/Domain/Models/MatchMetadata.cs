using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

/// <summary>
/// Metadados de um partida para pareamento e associação.
/// Estrutura flexível para suportar múltiplos jogos/aplicativos no futuro.
/// </summary>
public sealed record MatchMetadata
{
    /// <summary>
    /// Tipo de entrada usada na partida (mouse, controller, hybrid, unknown).
    /// </summary>
    public string? InputType { get; init; }

    /// <summary>
    /// Nome do controle se InputType for controller ou hybrid.
    /// </summary>
    public string? ControllerName { get; init; }

    /// <summary>
    /// Duração da partida em milissegundos, calculada a partir do frame final do eventos
    /// e frame inicial do vídeo. Máximo ~24.8 dias (int32).
    /// </summary>
    public int? DurationMs { get; init; }

    /// <summary>
    /// ID externo da partida (MatchID extraído do nome do ficheiro, ex: CA170334).
    /// Usado para match entre vídeo e eventos.
    /// </summary>
    public string? ExternalMatchId { get; init; }

    /// <summary>
    /// Timestamp do primeiro frame do vídeo (WGC) do MP4.
    /// </summary>
    public long? FirstFrameTimestampWgc { get; init; }

    /// <summary>
    /// Timestamp do primeiro frame do vídeo (Controller) vindo do telemetria do MKV.
    /// </summary>
    public long? FirstFrameTimestampController { get; init; }

    /// <summary>
    /// Vazio de metadados (nenhum metadado conhecido).
    /// </summary>
    public static MatchMetadata Default => new();

    /// <summary>
    /// Converte para JSON para persistência.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Cria a partir de JSON.
    /// </summary>
    public static MatchMetadata FromJson(string json) =>
        JsonSerializer.Deserialize<MatchMetadata>(json) ?? Default;
}
