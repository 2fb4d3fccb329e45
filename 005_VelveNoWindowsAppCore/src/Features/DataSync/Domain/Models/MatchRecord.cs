using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

/// <summary>
/// Entidade principal que representa uma partida gravada.
/// ⚠️ É uma entidade de domínio (não é DTO nem AR).
/// A persistência é gerida pelo MatchRecordingRepository via ADO.NET.
/// </summary>
public sealed class MatchRecord
{
    // Identificadores
    public Guid MatchGuid { get; private set; }
    public Guid UserGuid { get; private set; }

    // Dados principais
    public DateTime StartTime { get; private set; }

    // Novo padrão multi-jogo: Em vez de flags (IsWarzone), armazena a string do jogo
    // Ex: "warzone", "mw3", "valorant"
    public string Game { get; private set; } = string.Empty;

    // Metadados do Partida (InputType, ControllerName, etc.)
    // Em formato de record para segurança de tipo, persistido como JSON
    public MatchMetadata Metadata { get; private set; } = MatchMetadata.Default;

    // Propriedades de telemetria (delegam para Metadata)
    /// <summary>
    /// ID externo da partida (MatchID extraído do nome do ficheiro).
    /// </summary>
    public string? ExternalMatchId => Metadata.ExternalMatchId;

    public long? FirstFrameTimestampWgc => Metadata.FirstFrameTimestampWgc;

    public long? FirstFrameTimestampController => Metadata.FirstFrameTimestampController;

    /// <summary>
    /// Tipo de lobby WARZONE (Casual / Ranked / DirectConnect). Não vem na telemetria desta build —
    /// fica nulo até calibração por gold frames ou leitura de OSD.
    /// </summary>
    public string? LobbyType { get; private set; }

    /// <summary>
    /// SR inicial extraído do OSD (primeiro frame do match).
    /// </summary>
    public int? StartingSR { get; private set; }

    /// <summary>
    /// SR final extraído do OSD (último frame do match).
    /// </summary>
    public int? EndingSR { get; private set; }

    /// <summary>
    /// Mapa da partida (ex: "Urzikstan", "Rebirth").
    /// </summary>
    public string? MapName { get; private set; }

    /// <summary>
    /// Modo de jogo (ex: "Br_All", "Zm_None", "Mp_Ground_War").
    /// </summary>
    public string? GameMode { get; private set; }

    /// <summary>
    /// Identificador estável do modo vindo do launcher/telemetria quando disponível.
    /// </summary>
    public string? ModeId { get; private set; }

    /// <summary>
    /// Variante estrutural do modo (ex: "standard", "hardcore").
    /// </summary>
    public string? ModeVariant { get; private set; }

    /// <summary>
    /// Resultado da partida (ex: "victory", "defeat", "draw").
    /// </summary>
    public string? MatchResult { get; private set; }

    /// <summary>
    /// Score do time do jogador (kills do time).
    /// </summary>
    public int? TeamScore { get; private set; }

    /// <summary>
    /// Score do time adversário.
    /// </summary>
    public int? OpposingTeamScore { get; private set; }

    /// <summary>
    /// Captura do código de lobby de partida privada quando o motor do jogo puder expor isso com segurança.
    /// </summary>
    public string? PrivateGameCode { get; private set; }

    /// <summary>
    /// Captura se a partida foi encerrada pelo host quando o motor do jogo puder expor isso com segurança.
    /// </summary>
    public bool? EndedByHost { get; private set; }

    /// <summary>
    /// Captura a quantidade de players contabilizados como bots no lobby quando o motor do jogo puder expor isso com segurança.
    /// </summary>
    public int? LobbyBots { get; private set; }

    /// <summary>
    /// Settings de gravação capturados no momento do início da partida.
    /// JSON com campos: OverlayEnable, InputSource, VideoCodec, AudioEncoding, TargetFPS, TargetResolution.
    /// </summary>
    public string RecordingSettingsJson { get; private set; } = string.Empty;

    /// <summary>
    /// Última telemetria bruta capturada para esta partida.
    /// JSON livre no lado Core, normalmente derivado do DTO da Agent.
    /// </summary>
    public string? TelemetryJson { get; private set; }

    // Eventos de domínio
    private readonly List<IDomainEvent> _domainEvents = [];

    /// <summary>
    /// Estado de sincronização com cloud.
    /// </summary>
    public CloudSyncState CloudSync => SyncState;

    /// <summary>
    /// Estado de sincronização (versão legada, mantido para compatibilidade).
    /// </summary>
    public CloudSyncState SyncState { get; private set; } = CloudSyncState.NotSynced;

    /// <summary>
    /// Estatísticas da partida com análise em camadas (Basic vs Elite).
    /// Basic: KAD + Accuracy (offline, zero interferência no jogo)
    /// Elite: Losing Streak, Clutch, Rotation (requer autenticação + análise de frames)
    /// </summary>
    public MatchStats? Statistics { get; private set; }

    /// <summary>
    /// Lista de arquivos associados a esta partida.
    /// </summary>
    private readonly List<MatchFileInfo> _files = [];

    /// <summary>
    /// Each read wraps the live list, so a caller holding this view sees later AddFile and
    /// MarkFileAsUploaded changes but cannot modify the list itself.
    /// </summary>
    public IReadOnlyList<MatchFileInfo> Files => _files.AsReadOnly();

    // Construtor privado para Factory
    private MatchRecord() { }

    /// <summary>
    /// Factory method para criar um novo MatchRecord com todos os campos obrigatórios.
    /// </summary>
    /// <param name="matchGuid">UUID único da partida.</param>
    /// <param name="userGuid">UUID do usuário que fez a gravação.</param>
    /// <param name="startTime">Timestamp UTC de início da partida.</param>
    /// <param name="game">Identificador do jogo (ex: "warzone", "mw3").</param>
    /// <param name="recordingSettingsJson">JSON com settings de gravação capturados no start.</param>
    /// <returns>Novo MatchRecord com evento de domínio emitido.</returns>
    public static MatchRecord Create(
        Guid matchGuid,
        Guid userGuid,
        DateTime startTime,
        string game,
        string recordingSettingsJson)
    {
        var record = new MatchRecord
        {
            MatchGuid = matchGuid,
            UserGuid = userGuid,
            StartTime = startTime,
            Game = game,
            RecordingSettingsJson = recordingSettingsJson
        };

        // Emite evento de domínio
        record.AddDomainEvent(new MatchRecordedEvent(
            matchGuid,
            userGuid,
            startTime,
            game));

        return record;
    }

    /// <summary>
    /// Atualiza os detalhes da partida após processamento do ETL.
    /// Chamado pelo MatchDataPackager.PackageAsync após o match_processor terminar.
    /// </summary>
    public void SetMatchDetails(
        string? lobbyType,
        int? startingSR,
        int? endingSR,
        string? mapName,
        string? gameMode,
        string? matchResult,
        string? externalMatchId = null,
        int? teamScore = null,
        int? opposingTeamScore = null,
        string? modeId = null)
    {
        LobbyType = lobbyType;
        StartingSR = startingSR;
        EndingSR = endingSR;
        MapName = mapName;
        GameMode = gameMode;
        // ModeId, TeamScore and OpposingTeamScore keep their previous value when the argument is
        // null, unlike the other detail fields, which are overwritten even with null. A second
        // call without these arguments therefore does not clear them.
        ModeId = modeId ?? ModeId;
        MatchResult = matchResult;
        TeamScore = teamScore ?? TeamScore;
        OpposingTeamScore = opposingTeamScore ?? OpposingTeamScore;

        // ExternalMatchId vem do stem (nome do ficheiro), passado via call-site em VideoFileService
        if (externalMatchId is not null)
        {
            // The metadata record is replaced with a copy, so the other metadata fields are
            // preserved. A null externalMatchId leaves the existing ID untouched rather than
            // clearing it.
            Metadata = Metadata with { ExternalMatchId = externalMatchId };
        }
    }

    /// <summary>
    /// Atualiza os metadados (InputType, ControllerName, DurationMs, FirstFrameTimestamps).
    /// </summary>
    public void SetMetadata(MatchMetadata metadata)
    {
        // Replaces the whole metadata record, including ExternalMatchId and the first-frame
        // timestamps. Any value not carried in the argument is lost.
        Metadata = metadata;
    }


    /// <summary>
    /// Adiciona um arquivo à partida.
    /// </summary>
    public void AddFile(string role, string localPath, long? sizeBytes = null)
    {
        // Remove arquivo antigo do mesmo role (substituição)
        var existing = _files.FirstOrDefault(f => f.Role == role);
        // At most one file is kept per role. Adding a file with a role that already exists
        // replaces the earlier entry, together with any upload state it had.
        if (existing is not null)
        {
            _files.Remove(existing);
        }

        // The new entry is appended at the end, so list order reflects insertion order, not role.
        var fileInfo = MatchFileInfo.Create(role, localPath, sizeBytes);
        _files.Add(fileInfo);

        // Marca re-upload necessário
        AddDomainEvent(new MatchFileAddedEvent(MatchGuid, role, localPath));
    }

    /// <summary>
    /// Marca um arquivo como upsertado na nuvem.
    /// </summary>
    public void MarkFileAsUploaded(string role, string checksum)
    {
        // When no file has this role, nothing changes and no event is raised.
        var index = _files.FindIndex(f => f.Role == role);
        if (index >= 0)
        {
            // MarkAsUploaded returns a value that is stored in place of the old entry. The updated
            // entry is moved to the end of the list rather than kept at its old index.
            var updated = _files[index].MarkAsUploaded(checksum);
            _files.RemoveAt(index);
            _files.Add(updated);

            AddDomainEvent(new FileUploadedToCloudEvent(MatchGuid, role, checksum));
        }
    }

    /// <summary>
    /// Data da última atualização do estado de sincronização.
    /// </summary>
    public DateTime UpdatedAtUtc => SyncState.UpdatedAt;

    /// <summary>
    /// Atualiza as estatísticas da partida.
    /// </summary>
    public void UpdateStatistics(MatchStats stats)
    {
        // Replaces the statistics wholesale. Metadata.DurationMs is not touched, and ToDto prefers
        // it over Statistics.DurationMs when both are set.
        Statistics = stats;
    }

    /// <summary>
    /// Adiciona evento de domínio.
    /// </summary>
    private void AddDomainEvent(IDomainEvent domainEvent)
    {
        _domainEvents.Add(domainEvent);
    }

    /// <summary>
    /// Factory method para reconstruir MatchRecord do banco de dados.
    /// Usado pelo MatchRecordingRepository para desserializar dados do SQLite.
    /// </summary>
    /// <param name="matchGuid">UUID da partida.</param>
    /// <param name="userGuid">UUID do usuário.</param>
    /// <param name="startTime">Timestamp de início.</param>
    /// <param name="game">Identificador do jogo.</param>
    /// <param name="recordingSettingsJson">JSON com settings de gravação.</param>
    /// <param name="syncState">Estado de sincronização.</param>
    /// <param name="statistics">Estatísticas da partida (opcional).</param>
    /// <param name="files">Lista de arquivos já desserializados.</param>
    /// <param name="lobbyType">Tipo de lobby WARZONE (Casual/Ranked/DirectConnect), quando conhecido.</param>
    /// <param name="startingSR">SR inicial (opcional).</param>
    /// <param name="endingSR">SR final (opcional).</param>
    /// <param name="mapName">Mapa da partida (opcional).</param>
    /// <param name="gameMode">Modo de jogo (opcional).</param>
    /// <param name="matchResult">Resultado da partida (opcional).</param>
    /// <param name="externalMatchId">ID externo da partida.</param>
    /// <param name="firstFrameWgc">Timestamp do primeiro frame WGC.</param>
    /// <param name="firstFrameController">Timestamp do primeiro frame Controller.</param>
    /// <param name="teamScore">Score do time.</param>
    /// <param name="opposingTeamScore">Score do time adversário.</param>
    /// <param name="metadata">Metadados do jogo (Warzone, hardware, etc).</param>
    /// <param name="telemetryJson">Snapshot bruto de telemetria.</param>
    /// <returns>MatchRecord reconstituído.</returns>
    public static MatchRecord Reconstitute(
        Guid matchGuid,
        Guid userGuid,
        DateTime startTime,
        string game,
        string recordingSettingsJson,
        CloudSyncState syncState,
        MatchStats? statistics,
        List<MatchFileInfo> files,
        string? lobbyType = null,
        int? startingSR = null,
        int? endingSR = null,
        string? mapName = null,
        string? gameMode = null,
        string? matchResult = null,
        string? externalMatchId = null,
        long? firstFrameWgc = null,
        long? firstFrameController = null,
        int? teamScore = null,
        int? opposingTeamScore = null,
        MatchMetadata? metadata = null,
        string? modeId = null,
        string? telemetryJson = null,
        string? modeVariant = null,
        string? privateGameCode = null,
        bool? endedByHost = null,
        int? lobbyBots = null)
    {
        // An explicit metadata argument takes precedence over the loose parameters. When it is
        // given, externalMatchId, firstFrameWgc, firstFrameController and the statistics duration
        // are ignored.
        var matchMeta = metadata ?? new MatchMetadata
        {
            ExternalMatchId = externalMatchId,
            FirstFrameTimestampWgc = firstFrameWgc,
            FirstFrameTimestampController = firstFrameController,
            DurationMs = statistics?.DurationMs
        };

        // Built without going through Create, so rebuilding an existing match does not emit a
        // MatchRecordedEvent.
        var record = new MatchRecord
        {
            MatchGuid = matchGuid,
            UserGuid = userGuid,
            StartTime = startTime,
            Game = game,
            RecordingSettingsJson = recordingSettingsJson,
            Metadata = matchMeta,
            SyncState = syncState,
            Statistics = statistics,
            LobbyType = lobbyType,
            StartingSR = startingSR,
            EndingSR = endingSR,
            MapName = mapName,
            GameMode = gameMode,
            ModeId = modeId,
            ModeVariant = modeVariant,
            PrivateGameCode = privateGameCode,
            EndedByHost = endedByHost,
            LobbyBots = lobbyBots,
            MatchResult = matchResult,
            TeamScore = teamScore,
            OpposingTeamScore = opposingTeamScore,
            TelemetryJson = telemetryJson
        };

        // The given list's items are copied into the record's own list, so later changes to the
        // caller's list do not affect the record.
        record._files.AddRange(files);

        return record;
    }

    /// <summary>
    /// Converte MatchRecord para MatchDto para sincronização com a API cloud.
    /// Usado pelo MatchCloudApiService.UploadMatchAsync.
    /// </summary>
    /// <returns>MatchDto pronto para serialização JSON.</returns>
    public MatchDto ToDto()
    {
        // A local match that has never been synced sends Id 0, because ServerId is null until the
        // server has assigned one.
        return new MatchDto
        {
            // Se o SyncState tem ServerId, é um DTO de retorno da API (Id > 0).
            Id = SyncState.ServerId ?? 0,
            MatchGuid = MatchGuid,
            StartTime = StartTime,
            UserId = 0, // Será preenchido pelo servidor baseado no device token
            Game = Game,

            // Match detail fields (populated by match_processor post-recording)
            LobbyType = LobbyType,
            StartingSr = StartingSR,
            EndingSr = EndingSR,
            MapName = MapName,
            GameMode = GameMode,
            ModeId = ModeId,
            ModeVariant = ModeVariant,
            IsHardcore = string.Equals(ModeVariant, "hardcore", StringComparison.Ordinal),
            PrivateGameCode = PrivateGameCode,
            EndedByHost = EndedByHost,
            LobbyBots = LobbyBots,
            MatchResult = MatchResult,

            // Telemetry metadata (v2)
            ExternalMatchId = Metadata.ExternalMatchId,
            FirstFrameTimestampWgc = Metadata.FirstFrameTimestampWgc,
            FirstFrameTimestampController = Metadata.FirstFrameTimestampController,
            InputType = Metadata.InputType,
            ControllerName = Metadata.ControllerName,
            DurationMs = Metadata.DurationMs ?? Statistics?.DurationMs,
            TeamScore = TeamScore,
            OpposingTeamScore = OpposingTeamScore,
            RecordingSettingsJson = RecordingSettingsJson,
            TelemetryJson = TelemetryJson,
            UpdatedAtUtc = UpdatedAtUtc
        };
    }

    /// <summary>
    /// Cria MatchRecord a partir de MatchDto recebido da API cloud.
    /// Útil para sincronização bidirecional ou re-download.
    /// </summary>
    /// <param name="dto">MatchDto da API.</param>
    /// <returns>Novo MatchRecord.</returns>
    public static MatchRecord FromDto(MatchDto dto)
    {
        // Constrói Metadata a partir dos campos top-level do DTO
        var metadata = new MatchMetadata
        {
            InputType = dto.InputType,
            ControllerName = dto.ControllerName,
            DurationMs = dto.DurationMs,
            ExternalMatchId = dto.ExternalMatchId,
            FirstFrameTimestampWgc = dto.FirstFrameTimestampWgc,
            FirstFrameTimestampController = dto.FirstFrameTimestampController
        };

        // An Id of zero or below is read as not yet on the server. In that case ServerId stays
        // null and the metadata is marked unsynced.
        var syncState = new CloudSyncState
        {
            ServerId = dto.Id > 0 ? dto.Id : null,
            IsMetadataSynced = dto.Id > 0, // Se tem ID, já foi sincronizado
            AreFilesSynced = false,
            LastSyncedAt = dto.UpdatedAtUtc,
            UpdatedAt = dto.UpdatedAtUtc ?? DateTime.UtcNow
        };

        // Arquivos precisam ser adicionados separadamente após criação
        var files = new List<MatchFileInfo>();

        // UserGuid is Guid.Empty, statistics are null and the file list is empty.
        return Reconstitute(
            dto.MatchGuid,
            Guid.Empty, // Será preenchido pelo caller
            dto.StartTime,
            dto.Game ?? string.Empty,
            dto.RecordingSettingsJson,
            syncState,
            null, // Estatísticas não vêm no DTO
            files,
            dto.LobbyType,
            dto.StartingSr,
            dto.EndingSr,
            dto.MapName,
            dto.GameMode,
            dto.MatchResult,
            null,       // ExternalMatchId: populado via metadata
            null,       // FirstFrameWgc: populado via metadata
            null,       // FirstFrameController: populado via metadata
            dto.TeamScore,
            dto.OpposingTeamScore,
            metadata,
            dto.ModeId,
            dto.TelemetryJson,
            MatchModeVariants.FromDto(dto.ModeVariant, dto.IsHardcore),
            dto.PrivateGameCode,
            dto.EndedByHost,
            dto.LobbyBots
        );
    }
}
