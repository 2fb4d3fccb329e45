namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Optional contract for participants whose <c>StartAsync</c> only commits to
/// background work and returns before that work is operational — the upload
/// worker's recovery scan is the case that motivated it: starting accepted new
/// uploads while stale <c>uploading</c> rows were still unrequeued.
///
/// <para>
/// The lifecycle keeps the downstream stage's barrier closed until every
/// upstream participant whose concrete type implements this interface has
/// completed <see cref="WaitForReadyAsync"/>. Plain participants are unaffected;
/// a readiness timeout is observable and fails the stage rather than hanging it.
/// </para>
/// </summary>
public interface IStartupParticipantWithReadiness : IStartupParticipant
{
    /// <summary>
    /// Should complete once background work is operational; the lifecycle bounds this wait with a
    /// timeout and marks the participant TimedOut.
    /// </summary>
    Task WaitForReadyAsync(CancellationToken ct);
}
