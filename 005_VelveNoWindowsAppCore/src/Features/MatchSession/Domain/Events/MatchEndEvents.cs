using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events
{
    /// <summary>
    /// Match集約で発生した成功イベント：Finalize処理が正常終了。
    /// </summary>
    public sealed record MatchFinalized(
        GameSessionId SessionId,
        MatchId MatchId,
        RecordingId RecordingId,
        string VideoPath,
        long FileSizeBytes,
        long VideoDuration100ns,
        VideoContainer Container,
        VideoCodec VideoCodec,
        AudioCodec AudioCodec,
        int Width,
        int Height,
        double AvgFps,
        DateTimeOffset Timestamp,
        Guid EventId,
        int Version = 1,
        Guid? CorrelationId = null,
        Guid? CausationId = null,
        IReadOnlyDictionary<string, string>? Meta = null
    ) : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta)
    {
        /// <summary>イベントの不変条件を検査。</summary>
        public bool IsValid() =>
            !string.IsNullOrWhiteSpace(VideoPath) &&
            FileSizeBytes > 0 &&
            VideoDuration100ns > 0 &&
            Width > 0 &&
            Height > 0 &&
            AvgFps > 0;
    }

    /// <summary>
    /// Match集約で発生した失敗イベント：Finalize処理が異常終了。
    /// </summary>
    public sealed record MatchFailed(
        GameSessionId SessionId,
        MatchId MatchId,
        MatchFailureCode Code,
        string Reason,
        string? ErrorMessage,
        string? ErrorDetailsHash,
        DateTimeOffset Timestamp,
        Guid EventId,
        int Version = 1,
        Guid? CorrelationId = null,
        Guid? CausationId = null,
        IReadOnlyDictionary<string, string>? Meta = null
    ) : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);

    /// <summary>
    /// Match集約で発生した中止イベント：ユーザーキャンセル等で処理を終了。
    /// </summary>
    public sealed record MatchAbandoned(
        GameSessionId SessionId,
        MatchId MatchId,
        MatchAbandonReason Reason,
        TimeSpan ElapsedTime,
        bool PartialRecordingSaved,
        DateTimeOffset Timestamp,
        Guid EventId,
        int Version = 1,
        Guid? CorrelationId = null,
        Guid? CausationId = null,
        IReadOnlyDictionary<string, string>? Meta = null
    ) : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
}
