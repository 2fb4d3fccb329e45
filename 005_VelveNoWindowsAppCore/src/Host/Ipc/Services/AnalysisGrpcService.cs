/*
 * Serves three gRPC calls over a per-request DI scope: queue status, batch enqueue and quota
 * lookup. Each call first resolves IAgentGate and rejects callers that are not authenticated or
 * have an empty UserId. GetQueue builds a response with zero counts. EnqueueBatch hands the
 * request to IGameStatsApplicationService. GetQuota maps IQuotaApiClient data into the response.
 * Failures become RpcException status codes, while cancellation by the caller propagates
 * unchanged.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameStats.Application;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// Analysis service for optical character recognition analysis queue and quota management.
/// Exposes analysis queue status and monthly Coaching Engine quota via gRPC.
/// </summary>
public sealed class AnalysisGrpcService : AnalysisService.AnalysisServiceBase
{
    /// <summary>
    /// Each call creates its own scope from this factory, so scoped services such as the gate and
    /// API client live for one request only.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AnalysisGrpcService> _logger;

    public AnalysisGrpcService(IServiceScopeFactory scopeFactory, ILogger<AnalysisGrpcService> logger)
    {
        // Null dependencies fail at construction rather than on the first call.
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the current analysis queue status for the authenticated user.
    /// </summary>
    public override async Task<AnalysisQueueResponse> GetQueue(Empty request, ServerCallContext ctx)
    {
        // The using disposes the scope and its scoped services when the method exits, including
        // when it throws.
        using var scope = _scopeFactory.CreateScope();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // An authenticated gate with a null or empty UserId is still rejected, because UserId
            // is needed for logging and quota lookup.
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            var queueResponse = new AnalysisQueueResponse
            {
                TotalQueued = 0,
                TotalProcessing = 0
            };

            _logger.LogDebug("Retrieved analysis queue for user {UserId}: {Queued} queued, {Processing} processing",
                agentGate.UserId, queueResponse.TotalQueued, queueResponse.TotalProcessing);

            return queueResponse;
        }
        catch (RpcException)
        {
            // Rethrowing keeps the Unauthenticated status intact; otherwise the general catch
            // below would rewrite it as Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get analysis queue for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve analysis queue: {ex.Message}"));
        }
    }

    /// <summary>
    /// Enqueues match IDs for the background analysis worker.
    /// </summary>
    public override async Task<AnalysisBatchResponse> EnqueueBatch(AnalysisBatchRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        // This check sits outside the try so that its Unauthenticated exception is not caught by
        // the general handler and turned into Unavailable.
        if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

        try
        {
            var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
            return await applicationService.TriggerMatchAnalysisBatchAsync(request, ctx.CancellationToken);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the application service is reported to the client as
            // InvalidArgument, with the original message.
            throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message));
        }
        catch (OperationCanceledException) when (ctx.CancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation through only when the caller's token fired; any other
            // OperationCanceledException falls to the catch below and becomes Unavailable.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Batch analysis request failed for user {UserId}", agentGate.UserId);
            // The client gets a fixed message, and the exception details go only to the log.
            throw new RpcException(new Status(StatusCode.Unavailable, "Batch analysis is unavailable right now"));
        }
    }

    /// <summary>
    /// Returns the player's current Coaching Engine quota for the C# agent.
    /// </summary>
    public override async Task<AnalysisQuotaResponse> GetQuota(Empty request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            var quotaApiClient = scope.ServiceProvider.GetRequiredService<IQuotaApiClient>();

            // Convert Firebase Auth UID to deterministic Guid using shared utility
            var userGuid = GetUserGuid(agentGate.UserId);

            // Query monthly quota via API
            MLQuotaDto quotaData;
            try
            {
                // The caller's cancellation token is passed on, so an abandoned call also stops
                // the API request.
                quotaData = await quotaApiClient.GetMLQuotaAsync(userGuid, ctx.CancellationToken);

                var quotaResponse = new AnalysisQuotaResponse
                {
                    UsedThisPeriod = quotaData.UsedThisMonth,
                    LimitThisPeriod = quotaData.MonthlyLimit,
                    PeriodType = "monthly",
                    PeriodResetsAtUtc = quotaData.MonthlyLimit == 0 || quotaData.PeriodEnd <= quotaData.PeriodStart ? "" : quotaData.PeriodEnd.ToString("O"),
                    LifetimeUsed = quotaData.LifetimeUsed,
                    HasActiveSubscription = !string.Equals(quotaData.PlanId, "Free", StringComparison.OrdinalIgnoreCase),
                    Tier = MapPlanIdToTier(quotaData.PlanId) // PlanId → tier: pro|elite|free
                };

                // LifetimeLimit is set only when the DTO carries a value; otherwise the field
                // stays at its default.
                if (quotaData.LifetimeLimit is int lifetimeLimit)
                    quotaResponse.LifetimeLimit = lifetimeLimit;

                _logger.LogDebug("Retrieved analysis quota for user {UserId}: {Used}/{Limit}, tier={Tier}",
                    agentGate.UserId, quotaResponse.UsedThisPeriod, quotaResponse.LimitThisPeriod, quotaResponse.Tier);

                return quotaResponse;
            }
            catch (Exception ex) when (!ctx.CancellationToken.IsCancellationRequested)
            {
                // Any failure in the fetch or mapping becomes Unavailable, unless the caller
                // cancelled. The outer RpcException catch rethrows that status, so Internal is
                // reached only by failures before this try, such as resolving IQuotaApiClient or
                // GetUserGuid.
                _logger.LogWarning(ex, "Failed to fetch quota from API for user {UserId}", agentGate.UserId);
                throw new RpcException(new Status(StatusCode.Unavailable, "Analysis quota is unavailable right now"));
            }
        }
        catch (RpcException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ctx.CancellationToken.IsCancellationRequested)
        {
            // Caller cancellation escapes the inner filter and is rethrown here instead of being
            // logged as an error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get analysis quota for user {UserId}", agentGate.UserId);
            // Unlike the Unavailable paths, this message includes the exception text.
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve analysis quota: {ex.Message}"));
        }
    }

    /// <summary>
    /// Maps plan ID (Free, Pro, Elite) to client tier (free, pro, elite).
    /// Used in GetQuota response.
    /// </summary>
    private static string MapPlanIdToTier(string? planId) => planId?.ToLowerInvariant() switch
    {
        "elite" => "elite",
        "pro" => "pro",
        _ => "free"
    };

    /// <summary>
    /// Converts Firebase Auth UID to deterministic Guid for quota queries.
    /// Attempts to parse as GUID first, falls back to the shared converter.
    /// </summary>
    private static Guid GetUserGuid(string userId)
    {
        // A UserId that already parses as a GUID is used as is.
        if (Guid.TryParse(userId, out var parsedGuid))
            return parsedGuid;

        // Any other UserId string is converted by FirebaseUidConverter.ToGuid.
        return FirebaseUidConverter.ToGuid(userId);
    }
}
