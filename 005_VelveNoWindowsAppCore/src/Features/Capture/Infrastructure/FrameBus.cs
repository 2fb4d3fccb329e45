/*
 * Fans captured frames out to any number of subscribers, each of which reads from its own bounded
 * channel. PublishAsync wraps a frame in a RefCountedFrame and offers it first to non-blocking
 * subscribers with TryWrite, then awaits the blocking ones, and releases its own reference last.
 * The subscriber array is copy-on-write: it is replaced under _subsLock and read without a lock
 * through Volatile.Read. Each subscribe or unsubscribe recomputes the highest frame rate any
 * subscriber asked for and raises an event when that value changes. CompleteAsync stops publishing
 * and completes every writer, and Dispose then drains each subscription and releases its queued
 * frames.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

using Microsoft.Extensions.Logging;

using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// Multi-consumer frame distribution service with per-kind independent queues.
/// Uses reference counting so each CapturedFrame is disposed exactly once, after all consumers are done.
/// </summary>
public sealed class FrameBus : IFrameBus
{
	private readonly ILogger<FrameBus> _logger;
	private readonly Action<CapturedFrame>? _frameDisposer;
	/// <summary>
	/// Counts frames that at least one subscriber accepted.
	/// </summary>
	private long _published;
	/// <summary>
	/// Counts frames that no subscriber accepted, including frames published while nobody was
	/// subscribed.
	/// </summary>
	private long _droppedGlobal;
	/// <summary>
	/// Holds the highest FramesPerSecond among current subscribers, or 0 when none set one.
	/// </summary>
	private int _requiredFramesPerSecond;
	private volatile bool _completed;

	private FrameSubscription[] _subs = [];
	private readonly object _subsLock = new();
	/// <summary>
	/// MinValue ticks mean that nothing has been published since construction or since the last
	/// ResetMetrics.
	/// </summary>
	private long _lastPublishAtTicks = DateTimeOffset.MinValue.UtcTicks;

	public int RequiredFramesPerSecond => Volatile.Read(ref _requiredFramesPerSecond);

	public event Action<int>? RequiredFramesPerSecondChanged;

	private readonly object _demandLock = new();

	public FrameBus(ILogger<FrameBus> logger, Action<CapturedFrame>? frameDisposer = null)
	{
		_logger = logger;
		_frameDisposer = frameDisposer;
	}

	public async ValueTask<bool> PublishAsync(CapturedFrame frame, CancellationToken ct = default)
	{
		if (_completed)
		{
			// After completion the bus still takes ownership of the frame and hands it to the
			// disposer, so callers never dispose it themselves.
			_frameDisposer?.Invoke(frame);
			return false;
		}

		FrameSubscription[] subs = Volatile.Read(ref _subs);
		if (subs.Length == 0)
		{
			Interlocked.Increment(ref _droppedGlobal);
			_frameDisposer?.Invoke(frame);
			return false;
		}

		// The publisher holds one reference while handing the frame out; each queued copy adds its own
		var rc = new RefCountedFrame(frame, initialRefCount: 1, releaseCallback: _frameDisposer);

		bool anySuccess = false;

		// Non-blocking subscribers first (TryWrite)
		foreach (FrameSubscription sub in subs)
		{
			if (sub.IsDisposed || sub.Options.BlockOnFull)
			{
				continue;
			}

			// The count is raised before the write because a reader could otherwise release its
			// copy first and drop the count to zero while other subscribers still need the frame.
			// For example, with two accepting subscribers the count goes 1, 2, 3, then 2 after the
			// publisher's release, and the disposer runs once both readers have released.
			rc.AddRef();
			// TryWrite succeeds on a full DropOldest or DropNewest channel because the channel
			// evicts an item through the eviction callback. It fails only in Wait mode or once the
			// writer has completed.
			if (sub.Channel.Writer.TryWrite(rc))
			{
				sub.IncrementEnqueued(frame.Timestamp100ns);
				anySuccess = true;
			}
			else
			{
				// Channel is full and cannot accept; release our ref immediately.
				rc.Release();
				sub.IncrementDropped();
			}
		}

		// Blocking subscribers: WriteAsync may throw ChannelClosedException.
		// Catch it so the publisher (capture thread) stays alive.
		// This means Dispose/CompleteAsync can proceed without hanging on a full blocking channel.
		for (int i = 0; i < subs.Length; i++)
		{
			FrameSubscription sub = subs[i];
			// A completed reader means the channel was closed and fully drained, so a write there
			// could only fail.
			if (sub.IsDisposed || !sub.Options.BlockOnFull || sub.Channel.Reader.Completion.IsCompleted)
			{
				continue;
			}

			rc.AddRef();
			try
			{
				// In Wait mode this waits for free space, so a slow blocking subscriber holds back
				// this publish call and every later frame. A cancelled ct is caught by the general
				// handler below and is logged as a failed write.
				await sub.Channel.Writer.WriteAsync(rc, ct).ConfigureAwait(false);
				sub.IncrementEnqueued(frame.Timestamp100ns);
				anySuccess = true;
			}
			catch (ChannelClosedException)
			{
				// Channel was closed (e.g., subscription disposed or bus completing).
				rc.Release();
				sub.IncrementDropped();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to write frame to {Kind} stream", sub.Kind);
				rc.Release();
				sub.IncrementDropped();
			}
		}

		// Release the factory-created initial count; remaining refs belong to queued copies
		rc.Release();

		if (anySuccess)
		{
			Interlocked.Increment(ref _published);
			// Only successful publishes move the timestamp, so it shows when some subscriber last
			// received a frame.
			Interlocked.Exchange(ref _lastPublishAtTicks, DateTimeOffset.UtcNow.UtcTicks);
		}
		else
		{
			Interlocked.Increment(ref _droppedGlobal);
		}

		return anySuccess;
	}

	public bool TryPublish(CapturedFrame frame)
	{
		if (_completed)
		{
			_frameDisposer?.Invoke(frame);
			return false;
		}

		// The task is discarded, so true only means that the bus had not completed. Exceptions and
		// the delivery result never reach the caller.
		_ = PublishAsync(frame);
		return true;
	}

	public IFrameSubscription Subscribe(FrameStreamKind kind, FrameStreamOptions? options = null)
	{
		if (_completed)
		{
			throw new ObjectDisposedException(nameof(FrameBus));
		}

		options ??= GetDefaultOptions(kind);

		FrameSubscription? created = null;
		// The closure reads created when an item is evicted, which can only happen after the
		// assignment below. Each evicted item gives back the reference that its queued copy held.
		Channel<RefCountedFrame> channel = CreateChannel(options, evicted =>
		{
			evicted.Release();
			created?.IncrementDropped();
		});

		FrameSubscription subscription = new(kind, channel, options, UnsubscribeCallback);
		created = subscription;

		lock (_subsLock)
		{
			// A new array is built instead of changing the old one, so a PublishAsync loop already
			// iterating the previous snapshot is not disturbed.
			FrameSubscription[] newSubs = new FrameSubscription[_subs.Length + 1];
			Array.Copy(_subs, newSubs, _subs.Length);
			newSubs[newSubs.Length - 1] = subscription;
			_subs = newSubs;
		}

		_logger.LogInformation("Created {Kind} subscription with capacity {Capacity}{Rate}",
					kind, options.Capacity, options.FramesPerSecond is { } fps ? $", {fps} frames/s" : string.Empty);
		PublishDemand();
		return subscription;
	}

	/// <summary>The frame rate this bus needs right now: the highest cap its subscribers impose.</summary>
	private static int DemandOf(FrameSubscription[] subs)
	{
		int required = 0;
		foreach (FrameSubscription sub in subs)
		{
			// Subscribers without a rate count as 0. For example, caps of 10, none and 30 give a
			// demand of 30.
			required = Math.Max(required, sub.Options.FramesPerSecond ?? 0);
		}
		return required;
	}

	/// <summary>
	/// Recomputes the demand from the current subscription snapshot and raises
	/// <see cref="RequiredFramesPerSecondChanged"/> only on an actual change. Serialized so two
	/// concurrent subscribe/dispose calls cannot publish the demand out of order.
	/// </summary>
	private void PublishDemand()
	{
		lock (_demandLock)
		{
			int required = DemandOf(Volatile.Read(ref _subs));
			// Exchange returns the previous value, so the event fires only when the demand
			// actually changes.
			if (Interlocked.Exchange(ref _requiredFramesPerSecond, required) == required)
			{
				return;
			}

			try
			{
				RequiredFramesPerSecondChanged?.Invoke(required);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "A frame-rate demand handler failed");
			}
		}
	}

	public async Task CompleteAsync(bool waitForDrain = true, TimeSpan? timeout = null)
	{
		if (_completed)
		{
			return;
		}

		_completed = true;

		_logger.LogInformation("Completing frame bus (waitForDrain: {Wait})", waitForDrain);

		FrameSubscription[] subs = Volatile.Read(ref _subs);
		foreach (FrameSubscription sub in subs)
		{
			// Completing the writers still lets readers consume what is queued. Reader.Completion
			// finishes only after the queue is empty.
			sub.Channel.Writer.TryComplete();
		}

		if (!waitForDrain || subs.Length == 0)
		{
			return;
		}

		Task[] readerCompletions = new Task[subs.Length];
		for (int i = 0; i < subs.Length; i++)
		{
			readerCompletions[i] = subs[i].Channel.Reader.Completion;
		}

		if (timeout.HasValue)
		{
			TimeSpan t = timeout.Value;
			// When the timeout wins, this returns without cancelling or waiting any longer for
			// slow readers.
			await Task.WhenAny(Task.WhenAll(readerCompletions), Task.Delay(t)).ConfigureAwait(false);
		}
		else
		{
			await Task.WhenAll(readerCompletions).ConfigureAwait(false);
		}
	}

	public FrameBusMetrics GetMetrics()
	{
		Dictionary<FrameStreamKind, FrameStreamMetrics> byKind = [];

		FrameSubscription[] subs = Volatile.Read(ref _subs);
		foreach (FrameSubscription sub in subs)
		{
			// Only the first subscription of each kind is reported, so further subscriptions of
			// the same kind add nothing to the result.
			if (!byKind.ContainsKey(sub.Kind))
			{
				byKind[sub.Kind] = sub.GetMetrics();
			}
		}

		long publishedTotal = Interlocked.Read(ref _published);
		long droppedTotal = Interlocked.Read(ref _droppedGlobal);
		long lastPublishAtTicks = Interlocked.Read(ref _lastPublishAtTicks);
		// With the MinValue sentinel this yields DateTimeOffset.MinValue, which stands for no
		// publish yet.
		DateTimeOffset lastPublishAt = new(lastPublishAtTicks, TimeSpan.Zero);

		return new FrameBusMetrics(
					(ulong)publishedTotal,
					(ulong)droppedTotal,
					lastPublishAt,
					byKind);
	}

	public void ResetMetrics()
	{
		Interlocked.Exchange(ref _published, 0L);
		Interlocked.Exchange(ref _droppedGlobal, 0L);
		Interlocked.Exchange(ref _lastPublishAtTicks, DateTimeOffset.MinValue.UtcTicks);

		foreach (FrameSubscription sub in Volatile.Read(ref _subs))
		{
			sub.ResetMetrics();
		}

		_logger.LogInformation("Frame bus metrics reset");
	}

	public void Dispose()
	{
		if (!_completed)
		{
			// With waitForDrain false, CompleteAsync never awaits anything, so blocking on it here
			// returns at once.
			CompleteAsync(waitForDrain: false).GetAwaiter().GetResult();
		}

		FrameSubscription[] snapshot;
		lock (_subsLock)
		{
			snapshot = _subs;
			// The array is emptied first, so each subscription's unsubscribe callback finds no
			// entry and returns without logging or recomputing demand.
			_subs = [];
		}

		foreach (FrameSubscription? sub in snapshot)
		{
			sub.Dispose();
		}
	}

	private void UnsubscribeCallback(Guid id)
	{
		FrameSubscription? removed = null;

		lock (_subsLock)
		{
			// Subscriptions are matched by Id, so a second unsubscribe of the same subscription
			// finds nothing.
			int idx = Array.FindIndex(_subs, s => s.Id == id);
			if (idx < 0)
			{
				return;
			}

			removed = _subs[idx];
			// Copies the entries before and after idx, leaving out the removed subscription.
			FrameSubscription[] newSubs = new FrameSubscription[_subs.Length - 1];
			Array.Copy(_subs, 0, newSubs, 0, idx);
			Array.Copy(_subs, idx + 1, newSubs, idx, _subs.Length - idx - 1);
			_subs = newSubs;
		}

		_logger.LogInformation("Removed {Kind} subscription", removed.Kind);
		PublishDemand();
	}

	/// <summary>
	/// Encoder streams wait when full, OCR keeps the two newest frames, and Preview keeps one
	/// frame, which each incoming frame replaces. Other kinds combine DropOldest with BlockOnFull,
	/// so their WriteAsync never waits because the channel evicts instead.
	/// </summary>
	private static FrameStreamOptions GetDefaultOptions(FrameStreamKind kind) => kind switch
	{
		FrameStreamKind.Encoder => new(
				Capacity: 8,
				DropPolicy: DropPolicy.Reject,
				BlockOnFull: true),

		FrameStreamKind.Ocr => new(
				Capacity: 2,
				DropPolicy: DropPolicy.DropOldest,
				BlockOnFull: false),

		FrameStreamKind.Preview => new(
				Capacity: 1,
				DropPolicy: DropPolicy.DropNewest,
				BlockOnFull: false),

		_ => new(
				Capacity: 8,
				DropPolicy: DropPolicy.DropOldest,
				BlockOnFull: true)
	};

	private static Channel<RefCountedFrame> CreateChannel(FrameStreamOptions options, Action<RefCountedFrame>? onEvicted)
	{
		// Each subscription has a single consumer. Several publishers can overlap, for example
		// through fire-and-forget TryPublish calls, so writes are not single-threaded.
		BoundedChannelOptions channelOptions = new(options.Capacity)
		{
			SingleReader = true,
			SingleWriter = false,
			FullMode = options.DropPolicy switch
			{
				DropPolicy.DropOldest => BoundedChannelFullMode.DropOldest,
				DropPolicy.DropNewest => BoundedChannelFullMode.DropNewest,
				_ => BoundedChannelFullMode.Wait
			}
		};

		// The channel calls onEvicted only for items dropped in DropOldest or DropNewest mode.
		return Channel.CreateBounded(channelOptions, onEvicted);
	}

	/// <summary>
	/// Holds one consumer's channel, options and counters, and its Dispose removes it from the bus
	/// through the unsubscribe callback.
	/// </summary>
	internal sealed class FrameSubscription : IFrameSubscription
	{
		private readonly Action<Guid> _unsubscribe;
		private ulong _enqueued;
		private ulong _dequeued;
		private ulong _dropped;
		private readonly System.Diagnostics.Stopwatch _fpsStopwatch = System.Diagnostics.Stopwatch.StartNew();
		private long _frameCount;
		/// <summary>
		/// -1 marks that no frame has been enqueued since creation or reset.
		/// </summary>
		private long _oldestTimestamp = -1;
		private long _newestTimestamp = -1;
		private volatile bool _disposed;

		public FrameSubscription(
						FrameStreamKind kind,
						Channel<RefCountedFrame> channel,
						FrameStreamOptions options,
						Action<Guid> unsubscribe)
		{
			Id = Guid.NewGuid();
			Kind = kind;
			Channel = channel;
			Options = options;
			_unsubscribe = unsubscribe;
		}

		public Guid Id { get; }

		public FrameStreamKind Kind { get; }

		public Channel<RefCountedFrame> Channel { get; }

		public FrameStreamOptions Options { get; }

		public bool IsDisposed => _disposed;

		public ChannelReader<RefCountedFrame> Reader => Channel.Reader;

		public void IncrementEnqueued(long timestamp)
		{
			Interlocked.Increment(ref _enqueued);
			Interlocked.Increment(ref _frameCount);

			if (Interlocked.Read(ref _oldestTimestamp) == -1)
			{
				// CompareExchange sets the oldest timestamp only while it is still -1, so a
				// concurrent first write cannot overwrite an earlier value.
				Interlocked.CompareExchange(ref _oldestTimestamp, timestamp, -1);
			}

			Interlocked.Exchange(ref _newestTimestamp, timestamp);
		}

		/// <summary>
		/// ReadAll calls this for each frame it yields, so frames read directly from Reader are not
		/// counted.
		/// </summary>
		internal void IncrementDequeued() => Interlocked.Increment(ref _dequeued);

		public void IncrementDropped() => Interlocked.Increment(ref _dropped);

		public void ResetMetrics()
		{
			// These plain writes can interleave with concurrent increments, so counts taken during
			// a reset are approximate.
			_enqueued = 0;
			_dequeued = 0;
			_dropped = 0;
			_frameCount = 0;

			Interlocked.Exchange(ref _oldestTimestamp, -1);
			Interlocked.Exchange(ref _newestTimestamp, -1);

			_fpsStopwatch.Restart();
		}

		public FrameStreamMetrics GetMetrics()
		{
			double fps = 0.0;
			double elapsed = _fpsStopwatch.Elapsed.TotalSeconds;
			// The rate covers everything since creation or reset. For example, 300 frames in 10
			// seconds gives 30.
			if (elapsed > 0 && _frameCount > 0)
			{
				fps = (double)_frameCount / elapsed;
			}

			// The depth is estimated from the counters. Evicted frames count as enqueued but never
			// as dequeued, so the estimate is clamped at zero and capped at int.MaxValue.
			long queueDepth = (long)_enqueued - (long)_dequeued;
			queueDepth = queueDepth < 0 ? 0 : queueDepth;

			long oldestRaw = Interlocked.Read(ref _oldestTimestamp);
			long newestRaw = Interlocked.Read(ref _newestTimestamp);

			return new FrameStreamMetrics(
							Capacity: Options.Capacity,
							Depth: (int)Math.Min(int.MaxValue, queueDepth),
							Enqueued: _enqueued,
							Dequeued: _dequeued,
							Dropped: _dropped,
							OldestTimestamp100ns: oldestRaw < 0 ? null : oldestRaw,
							NewestTimestamp100ns: newestRaw < 0 ? null : newestRaw,
							ApproxFps: fps);
		}

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;

			// Completing the writer first stops new frames from arriving while the queue is
			// drained.
			Channel.Writer.TryComplete();

			// drain and release all queued frames
			while (Channel.Reader.TryRead(out RefCountedFrame? rc))
			{
				rc.Release();
			}

			// Removes this subscription from the bus and recomputes demand, unless the bus has
			// already emptied its list.
			_unsubscribe(Id);
		}

		public ValueTask DisposeAsync()
		{
			Dispose();
			return ValueTask.CompletedTask;
		}
	}
}
