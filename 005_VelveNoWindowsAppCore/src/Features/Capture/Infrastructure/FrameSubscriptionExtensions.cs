using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// Async read helpers for <see cref="IFrameSubscription"/>.
/// </summary>
public static class FrameSubscriptionExtensions
{
	/// <summary>
	/// Reads all frames as an async enumerable until the subscription completes or is disposed.
	/// </summary>
	public static async IAsyncEnumerable<RefCountedFrame> ReadAll(
				this IFrameSubscription sub,
				[System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct = default)
	{
		while (true)
		{
			// Frames are handed out without releasing them; the caller owns each reference and
			// must release it.
			while (sub.Reader.TryRead(out RefCountedFrame? rc))
			{
				(sub as FrameBus.FrameSubscription)?.IncrementDequeued();
				yield return rc;
			}

			// Returns false once the writer is complete and the queue is empty, which ends the
			// enumeration.
			bool hasMore = await sub.Reader.WaitToReadAsync(ct).ConfigureAwait(false);
			if (!hasMore)
			{
				break;
			}
		}
	}
}
