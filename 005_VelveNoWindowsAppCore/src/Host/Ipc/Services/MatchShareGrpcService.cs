/*
 * Serves gRPC calls that create, look up and revoke a match's share link by handing each request
 * to the match-share application service. Every call opens its own dependency-injection scope,
 * resolves the agent gate from it to turn away callers without an authenticated user id, then
 * resolves the application service from the same scope and copies its result into the response
 * message. An RpcException raised inside a call passes through unchanged, while any other
 * exception is logged with the match and user id and surfaces as a generic Internal status.
 * ShareMatch also maps two share-specific exceptions to FailedPrecondition and may ask for the
 * match's raw upload before replying.
 */
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.MatchShare.Application;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC service for Match Share operations (Create, Get, Revoke share links)
/// </summary>
public sealed class MatchShareGrpcService : MatchShareService.MatchShareServiceBase
{
    /// <summary>
    /// Services are resolved from a fresh scope per call, so scoped dependencies live exactly as
    /// long as one request.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MatchShareGrpcService> _logger;

    public MatchShareGrpcService(
        IServiceScopeFactory scopeFactory,
        ILogger<MatchShareGrpcService> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public override async Task<ShareMatchResponse> ShareMatch(
        ShareMatchRequest request,
        ServerCallContext context)
    {
        // The scope is disposed when the method returns, which is after every awaited call
        // finishes, so services resolved from it stay usable throughout.
        using var scope = _scopeFactory.CreateScope();
        // Resolved before the try so the catch-all handler can still log the caller's user id.
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // Check authentication
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
            {
                // Thrown inside the try on purpose; the RpcException handler rethrows it so the
                // client sees Unauthenticated rather than Internal.
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
            }

            var matchShareService = scope.ServiceProvider.GetRequiredService<IMatchShareApplicationService>();

            // The match id is passed on as the raw request string; it is only parsed as a Guid
            // further down, for the upload request.
            var result = await matchShareService.ShareMatchAsync(request.MatchGuid, context.CancellationToken);

            if (result is null)
            {
                // A missing match and a match the caller may not share give the same NotFound
                // status.
                throw new RpcException(new Status(StatusCode.NotFound, "Match not found or you do not have permission to share it"));
            }

            // Raw share: request the match's raw upload straight away and return at once.
            // Best effort: a failed request is only logged.
            if (result.SourceUploadRequired && Guid.TryParse(request.MatchGuid, out var shareMatchId))
            {
                // If the id does not parse as a Guid, the upload request is skipped without a log
                // and the share is still returned. A cancellation is excluded from the filter, so
                // it reaches the outer catch-all and becomes a logged Internal error.
                try
                {
                    var recovery = scope.ServiceProvider.GetRequiredService<IMatchUploadRecovery>();
                    await recovery.RequestUploadsAsync(shareMatchId, new PolicyValue<string>("raw"),
                        context.CancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Could not plan the raw upload share {MatchGuid} is waiting for", request.MatchGuid);
                }
            }

            // Null rendition status becomes an empty string because protobuf string fields reject
            // null.
            return new ShareMatchResponse
            {
                ShareToken = result.ShareToken,
                ShareUrl = result.ShareUrl,
                NewlyCreated = result.NewlyCreated,
                RenditionStatus = result.RenditionStatus ?? string.Empty,
                ViewCount = result.ViewCount,
                SourceUploadRequired = result.SourceUploadRequired
            };
        }
        catch (RpcException)
        {
            // Keeps the original status code and message instead of letting the catch-all below
            // rewrite them.
            throw;
        }
        catch (ShareRefusedByApiException ex)
        {
            //the API turned the share down: pass its code up so the UI
            //can say something specific instead of a generic error
            throw new RpcException(new Status(StatusCode.FailedPrecondition, ex.Code));
        }
        catch (ShareAnalysisRequiredException)
        {
            //distinct from a generic failure so the UI can say the analysis is what is pending
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "analysis_required"));
        }
        catch (Exception ex)
        {
            // Reaching here means the authentication check passed, so the logged user id is set.
            _logger.LogError(ex, "Failed to share match {MatchGuid} for user {UserId}", request.MatchGuid, agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal, "An error occurred while sharing the match"));
        }
    }

    public override async Task<GetShareInfoResponse> GetShareInfo(
        GetShareInfoRequest request,
        ServerCallContext context)
    {
        using var scope = _scopeFactory.CreateScope();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // Check authentication
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
            }

            var matchShareService = scope.ServiceProvider.GetRequiredService<IMatchShareApplicationService>();

            var result = await matchShareService.GetShareInfoAsync(request.MatchGuid, context.CancellationToken);

            if (result is null)
            {
                // A null result means the match has no share, which is reported as IsShared false
                // with empty fields rather than as an error.
                return new GetShareInfoResponse
                {
                    IsShared = false,
                    ShareToken = string.Empty,
                    ShareUrl = string.Empty,
                    ViewCount = 0
                };
            }

            return new GetShareInfoResponse
            {
                IsShared = true,
                ShareToken = result.ShareToken,
                ShareUrl = result.ShareUrl,
                ViewCount = result.ViewCount,
                RenditionStatus = result.RenditionStatus ?? string.Empty
            };
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get share info for match {MatchGuid} for user {UserId}", request.MatchGuid, agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal, "An error occurred while retrieving share information"));
        }
    }

    public override async Task<UnshareMatchResponse> UnshareMatch(
        UnshareMatchRequest request,
        ServerCallContext context)
    {
        using var scope = _scopeFactory.CreateScope();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // Check authentication
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
            }

            var matchShareService = scope.ServiceProvider.GetRequiredService<IMatchShareApplicationService>();

            // False is not treated as an error; the client gets a normal response whose Success
            // flag and message describe the missing or inactive share.
            var success = await matchShareService.UnshareMatchAsync(request.MatchGuid, context.CancellationToken);

            return new UnshareMatchResponse
            {
                Success = success,
                Message = success
                    ? "Match share successfully revoked"
                    : "Match share not found or already inactive"
            };
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unshare match {MatchGuid} for user {UserId}", request.MatchGuid, agentGate.UserId);
            // The exception detail stays in the log; the client only sees this fixed message.
            throw new RpcException(new Status(StatusCode.Internal, "An error occurred while unsharing the match"));
        }
    }
}
