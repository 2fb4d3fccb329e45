/*
 * Broadcasts each published item to every current subscriber, each reading its own bounded channel
 * held in a concurrent map under a fresh id. Subscribe adds a channel, Publish writes to all of
 * them, disposing a subscription removes and completes its channel, and Complete ends them all.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace VelveNo.WindowsApp.Core.Host.Ipc
{
    internal sealed class StreamFanout<T>
    {
        private readonly int _capacity;
        private readonly ConcurrentDictionary<Guid, Channel<T>> _streams = new();

        public StreamFanout(int capacity = 64)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            _capacity = capacity;
        }

        public bool HasStreams => !_streams.IsEmpty;

        public (ChannelReader<T> Reader, IDisposable Subscription) Subscribe()
        {
            var id = Guid.NewGuid();
            // DropOldest keeps Publish from waiting: with capacity 64, a 65th unread item pushes
            // out the oldest, so a slow reader skips items instead of stalling the others.
            var channel = Channel.CreateBounded<T>(new BoundedChannelOptions(_capacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
            });

            _streams[id] = channel;
            return (channel.Reader, new Unsubscriber(this, id));
        }

        public void Publish(T item)
        {
            foreach (var channel in _streams.Values)
                channel.Writer.TryWrite(item);
        }

        public void Complete()
        {
            foreach (var channel in _streams.Values)
                channel.Writer.TryComplete();

            // After Complete the map is empty, but Subscribe still works and adds a new open
            // channel.
            _streams.Clear();
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly StreamFanout<T> _owner;
            private readonly Guid _id;

            public Unsubscriber(StreamFanout<T> owner, Guid id)
            {
                _owner = owner;
                _id = id;
            }

            public void Dispose()
            {
                // TryRemove makes a second Dispose, or one after Complete, do nothing.
                if (_owner._streams.TryRemove(_id, out var channel))
                    channel.Writer.TryComplete();
            }
        }
    }
}
