/*
 * Listens on the event bus from construction until Dispose and republishes qualifying semantic
 * events as game switch requests.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Turns "transition"-category semantic events (a policy reading that another title is on
/// screen) into <see cref="GameSwitchRequested"/>, which the frame
/// consumer and the match state act on. The target title is the event's <c>to_game_id</c> value.
/// </summary>
public sealed class PolicySwitchCoordinator : IDisposable
{
    public const string TransitionCategory = "transition";
    public const string TargetGameKey = "to_game_id";

    private readonly ILogger<PolicySwitchCoordinator> _logger;
    private readonly IEventBus _eventBus;
    private readonly IDisposable _subscription;

    public PolicySwitchCoordinator(ILogger<PolicySwitchCoordinator> logger, IEventBus eventBus)
    {
        _logger = logger;
        _eventBus = eventBus;
        _subscription = _eventBus.Subscribe<SemanticEventDetected>(OnSemanticEventAsync);
    }

    private async Task OnSemanticEventAsync(SemanticEventDetected e, CancellationToken ct)
    {
        // The category matches regardless of case; an event with no to_game_id, or a blank one, is
        // ignored.
        if (!string.Equals(e.Category, TransitionCategory, StringComparison.OrdinalIgnoreCase)
            || !e.Data.TryGetValue(TargetGameKey, out var target) || string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        // The source id is the event's GameId entry as given, or unknown when absent; only the
        // target is canonicalised.
        var fromGameId = e.Data.TryGetValue("GameId", out var from) ? from : "unknown";
        var toGameId = GameIdCanonicalizer.Canonicalize(target);
        // A target equal to the source, ignoring case, is no switch and publishes nothing.
        if (string.Equals(fromGameId, toGameId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The semantic type is logged as the event id.
        _logger.LogInformation(
            "Policy event {EventId} switches session {SessionId} from {From} to {To}",
            e.SemanticType, e.SessionId, fromGameId, toGameId);
        // The request keeps the event's semantic type, timestamp and frame ticks, and the
        // handler's token is passed on.
        await _eventBus.PublishAsync(
            GameSwitchRequested.FromSemanticEvent(
                e.SessionId, fromGameId, toGameId, e.SemanticType, e.Timestamp, e.FrameTicks100ns),
            ct);
    }

    public void Dispose() => _subscription.Dispose();
}
