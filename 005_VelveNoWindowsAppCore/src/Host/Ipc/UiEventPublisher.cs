/*
 * Builds a GameEvent from a type, game name, match id and optional metadata, stamps it with the
 * current UTC time in Unix milliseconds and hands it to the sink. Failures never reach the caller;
 * they are logged as warnings.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc
{
    /// <summary>
    /// Wrapper that publishes UI events through the IUiEventSink interface.
    /// </summary>
    public sealed class UiEventPublisher : IUiEventPublisher
    {
        private readonly IUiEventSink _sink;
        private readonly ILogger<UiEventPublisher> _logger;

        public UiEventPublisher(IUiEventSink sink, ILogger<UiEventPublisher> logger)
        {
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async ValueTask PublishAsync(
            GameEventType type,
            string gameName,
            string matchId,
            IReadOnlyDictionary<string, string>? metadata = null,
            CancellationToken ct = default)
        {
            try
            {
                // SessionId carries the game name, or empty text when it is null, not the match
                // id.
                var evt = new GameEvent
                {
                    Type = type,
                    SessionId = gameName ?? string.Empty,
                    TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };

                // Caller metadata is copied first, so its "game" or "match_id" keys win over the
                // defaults added below: metadata {game: "A"} with gameName "B" keeps "A".
                if (metadata != null)
                {
                    foreach (var kvp in metadata)
                        evt.Metadata[kvp.Key] = kvp.Value;
                }

                // A null or empty game name or match id adds no key.
                if (!string.IsNullOrEmpty(gameName) && !evt.Metadata.ContainsKey("game"))
                {
                    evt.Metadata["game"] = gameName;
                }

                if (!string.IsNullOrEmpty(matchId) && !evt.Metadata.ContainsKey("match_id"))
                {
                    evt.Metadata["match_id"] = matchId;
                }

                await _sink.EnqueueAsync(evt, ct);

                _logger.LogDebug(
                    "Published UI event: {EventType} for game {GameName}",
                    type,
                    gameName);
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation through ct, is caught here, so a failed
                // publish only shows in the log.
                _logger.LogWarning(ex,
                    "Failed to publish UI event: {EventType}",
                    type);
            }
        }
    }
}
