using System;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC adapter for the signed-in user's plan entitlements. The renderer hands the
/// signed entitlements token here so the provider can verify and cache it.
/// </summary>
/// <remarks>
/// Updates bind to the user the <see cref="IAgentGate"/> reports as authenticated,
/// never to a client-supplied user id.
/// </remarks>
public sealed class EntitlementsGrpcService : EntitlementsService.EntitlementsServiceBase
{
    private readonly IEntitlementsProvider _provider;
    private readonly IAgentGate _gate;
    private readonly ILogger<EntitlementsGrpcService> _log;

    public EntitlementsGrpcService(IEntitlementsProvider provider, IAgentGate gate,
        ILogger<EntitlementsGrpcService> log)
    {
        _provider = provider;
        _gate = gate;
        _log = log;
    }

    public override async Task<EntitlementsAck> UpdateEntitlements(
        UpdateEntitlementsRequest request,
        ServerCallContext context)
    {
        // The only identity this will vouch for is the signed-in one. A request that
        // names a different user -- or none at all -- is a forgery, not a fallback.
        string? userId = _gate.IsAuthenticated ? _gate.UserId : null;
        // IsNullOrEmpty also covers a gate that reports authenticated but has an empty user id, so
        // nothing is ever stored under an empty key.
        if (string.IsNullOrEmpty(userId))
        {
            _log.LogWarning("UpdateEntitlements refused - no authenticated user to bind the entitlements to");
            return new EntitlementsAck { Success = false, Reason = "no authenticated user", ExpiresAtUnix = 0 };
        }

        // A mismatched user id is only logged; the call continues and the token is verified
        // against the signed-in user, never against request.UserId.
        if (!string.IsNullOrEmpty(request.UserId) &&
            !string.Equals(request.UserId, userId, StringComparison.Ordinal))
        {
            _log.LogWarning("UpdateEntitlements request names a different user than the signed-in one - verifying against the signed-in user");
        }

        try
        {
            // A null token becomes an empty string, so the provider always receives a non-null
            // value and decides itself whether to reject it.
            await _provider.UpdateEntitlementsAsync(userId, request.Jws ?? string.Empty);
            // The gate's entitlement status is set to true only after the provider accepts the
            // token, and to false when it throws.
            _gate.UpdateEntitlementsStatus(true);

            // The expiry is read back after storing. If no info comes back, the ack still reports
            // success, with ExpiresAtUnix 0.
            EntitlementsInfo? info = await _provider.GetEntitlementsInfoAsync(userId);
            return new EntitlementsAck
            {
                Success = true,
                Reason = "ok",
                ExpiresAtUnix = info?.ExpiresAtUnix ?? 0L,
            };
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "UpdateEntitlements failed");
            _gate.UpdateEntitlementsStatus(false);
            // The exception message is returned to the caller as the Reason text.
            return new EntitlementsAck { Success = false, Reason = e.Message, ExpiresAtUnix = 0L };
        }
    }

    public override async Task<EntitlementsInfoReply> GetEntitlementsInfo(
        GetEntitlementsInfoRequest request,
        ServerCallContext context)
    {
        // Unlike UpdateEntitlements, this lookup uses the user id from the request, not the gate's
        // user; a missing id is passed on as an empty string.
        EntitlementsInfo? info = await _provider.GetEntitlementsInfoAsync(request.UserId ?? string.Empty);
        if (info == null)
        {
            return new EntitlementsInfoReply { HasEntitlements = false, ExpiresAtUnix = 0L };
        }

        VelveNo.Policies.EntitlementCaps c = info.Caps;
        return new EntitlementsInfoReply
        {
            HasEntitlements = true,
            ExpiresAtUnix = info.ExpiresAtUnix,
            Caps = new EntitlementsCaps
            {
                MaxResolution = c.MaxResolution ?? "1080p",
                MaxFps = c.MaxFps,
                AllowMic = c.AllowMic,
            },
        };
    }
}
