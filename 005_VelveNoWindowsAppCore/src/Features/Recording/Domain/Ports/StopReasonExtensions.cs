/*
 * True only for UserCancelledAndDiscard and FalseStartDiscarded; every other stop reason returns
 * false.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

public static class StopReasonExtensions
{
    public static bool Discards(this StopReason reason) =>
        reason is StopReason.UserCancelledAndDiscard or StopReason.FalseStartDiscarded;
}
