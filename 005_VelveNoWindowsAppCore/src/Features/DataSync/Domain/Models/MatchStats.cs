namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

/// <summary>
/// Estatísticas de uma partida Warzone.
/// Suporta análise em camadas: Basic (offline) e Elite (requer autenticação).
/// </summary>
public sealed record MatchStats
{
    // === Camada BASIC (KAD + ACCURACY) ===

    /// <summary>
    /// Número de eliminações do jogador.
    /// </summary>
    public int? Kills { get; init; }

    /// <summary>
    /// Número de vezes que o jogador morreu.
    /// </summary>
    public int? Deaths { get; init; }

    /// <summary>
    /// Número de assistências (danos causados em inimigos).
    /// </summary>
    public int? Assists { get; init; }

    /// <summary>
    /// Precisão de disparo (0-100).
    /// </summary>
    public decimal? AccuracyPct { get; init; }

    /// <summary>
    /// Arma principal usada.
    /// </summary>
    public string? PrimaryWeapon { get; init; }

    /// <summary>
    /// Duração da partida em milissegundos, calculada a partir do frame final do eventos
    /// e frame inicial do vídeo.
    /// </summary>
    public int? DurationMs { get; init; }

    // === Camada ELITE (REQUER AUTENTICAÇÃO) ===

    /// <summary>
    /// Nível de análise atual ("basic" ou "elite").
    /// </summary>
    public string AnalysisLevel { get; init; } = "none";

    /// <summary>
    /// Lista de insights disponíveis (elite only).
    /// Ex: ["Losing Streak: 2 mortes consecutivas", "Clutch: 1v3 vencido"]
    /// </summary>
    public List<string> AvailableInsights { get; init; } = [];

    /// <summary>
    /// Timestamp da última análise.
    /// </summary>
    public DateTime? AnalyzedAt { get; init; }

    /// <summary>
    /// Vazio (sem estatísticas).
    /// </summary>
    public static MatchStats Empty => new();

    /// <summary>
    /// Verifica se a partida tem estatísticas básicas.
    /// </summary>
    public bool HasAnalysis => AnalysisLevel != "none";

    /// <summary>
    /// Atualiza para nível basic com estatísticas.
    /// </summary>
    public MatchStats WithBasicAnalysis(
        int? kills,
        int? deaths,
        int? assists,
        decimal? accuracy,
        int? durationMs)
    {
        // Only the basic fields and level are changed. AvailableInsights from an earlier elite
        // analysis survive, while AnalysisLevel is reset to "basic".
        return this with
        {
            Kills = kills,
            Deaths = deaths,
            Assists = assists,
            AccuracyPct = accuracy,
            DurationMs = durationMs,
            AnalysisLevel = "basic",
            AnalyzedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Atualiza para nível elite com insights.
    /// </summary>
    public MatchStats WithEliteAnalysis(List<string> insights)
    {
        // The basic counters are kept, and AnalyzedAt becomes the time of this call. The insights
        // list is stored as given rather than copied, so later changes to it by the caller show up
        // here.
        return this with
        {
            AvailableInsights = insights,
            AnalysisLevel = "elite",
            AnalyzedAt = DateTime.UtcNow
        };
    }
}
