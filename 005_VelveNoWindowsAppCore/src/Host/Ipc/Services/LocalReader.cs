using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>Tells which uploader a read or delete targets, and who owns it. When signed in, an online session names the signed-in account,
/// otherwise the gate's user stands in; with no sign-in at all but an offline session on record, that session stands in on both counts so anything recorded stays readable.
///<para>While signed in, an offline session on record is not used.
/// Binding it anyway would hand the read to a different uploader whenever the signed-in account differs from the offline one.</para></summary>
internal static class LocalReadAccess
{
    public static async Task<LocalReader> RequireAsync(IServiceProvider services, IAgentGate gate,
        CancellationToken ct)
    {
        // With no ISyncOwner registered there is no session, and only the gate can decide.
        var session = services.GetService<ISyncOwner>() is { } owner
            ? await owner.GetCurrentAsync(ct)
            : null;

        if (gate.IsAuthenticated && !string.IsNullOrEmpty(gate.UserId))
        {
            // Only an online session is bound while signed in; otherwise the user id is mapped and
            // no local user id is known.
            return session is { IsOfflineSession: false }
                ? new LocalReader(session.UserGuid, session.LocalUserId, IsOfflineSession: false)
                : new LocalReader(UserGuidOf(gate.UserId), LocalUserId: null, IsOfflineSession: false);
        }

        // With nobody signed in, only an offline session on record gives access; anything else is
        // refused.
        return session is { IsOfflineSession: true }
            ? new LocalReader(session.UserGuid, session.LocalUserId, IsOfflineSession: true)
            : throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
    }

    /// <summary>
    /// User ids that are already GUIDs are used as they are; any other string goes through
    /// FirebaseUidConverter.
    /// </summary>
    public static Guid UserGuidOf(string userId) =>
        Guid.TryParse(userId, out var guid) ? guid : FirebaseUidConverter.ToGuid(userId);
}

internal sealed record LocalReader(Guid UserGuid, int? LocalUserId, bool IsOfflineSession);
