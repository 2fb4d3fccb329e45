/*
 * Fans each game event out to every subscriber's own bounded channel, kept in a concurrent map
 * under a fresh id. Subscribe returns a reader plus an action that removes and completes that
 * channel. EnqueueAsync writes to all channels and prunes finished ones, and Dispose completes
 * every channel.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Host.Ipc
{
    /// <summary>
    /// In-process fan-out hub: one sink, many subscribers (e.g., multiple UI subscribers).
    /// Each subscriber has its own bounded channel.
    /// </summary>
    public sealed class UiEventHub : IUiEventSink, IDisposable
    {
        private readonly ILogger<UiEventHub> _logger;
        private const int ChannelCapacity = 512;
        private readonly ConcurrentDictionary<Guid, Channel<Contracts.GameEvent>> _subscribers = new();

        public UiEventHub(ILogger<UiEventHub> logger)
        {
            _logger = logger;
        }

        public (ChannelReader<Contracts.GameEvent> Reader, Action Unsubscribe) Subscribe()
        {
            // With 512 slots and DropOldest, a lagging subscriber loses its oldest events rather
            // than slowing the sink.
            var ch = Channel.CreateBounded<Contracts.GameEvent>(new BoundedChannelOptions(ChannelCapacity)
            {
                SingleReader = false,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
            });

            var id = Guid.NewGuid();
            _subscribers[id] = ch;

            // Only the first call finds the id, so calling this twice is harmless; completing the
            // writer lets the reader drain what is left and then finish.
            return (ch.Reader, () =>
            {
                if (_subscribers.TryRemove(id, out var chan))
                {
                    try { chan.Writer.TryComplete(); } catch { }
                }
            });
        }

        public ValueTask EnqueueAsync(Contracts.GameEvent evt, CancellationToken ct = default)
        {
            foreach (var kvp in _subscribers)
            {
                var ch = kvp.Value;
                // In DropOldest mode a write fails only after the writer is completed, and
                // Reader.Completion finishes only once the last item is read, so a channel is
                // pruned only when closed and drained.
                if (!ch.Writer.TryWrite(evt))
                {
                    if (ch.Reader.Completion.IsCompleted)
                    {
                        _subscribers.TryRemove(kvp.Key, out _);
                        if (_logger.IsEnabled(LogLevel.Debug))
                            _logger.LogDebug("Pruned completed UI subscriber {SubscriberId}", kvp.Key);
                    }
                }
            }
            // TryWrite never waits, so the work is done synchronously.
            return ValueTask.CompletedTask;
        }

        public void Dispose()
        {
            foreach (var ch in _subscribers.Values)
            {
                try { ch.Writer.TryComplete(); } catch { }
            }
            _subscribers.Clear();
        }
    }
}
