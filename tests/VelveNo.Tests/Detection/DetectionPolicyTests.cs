/*
 * Checks the shipped detection policies. Every canonical game id must compile to a policy with the
 * four semantic events in order, a confirming_match_end state and a transition table. The cod-bo6
 * policy, once edited to name an unknown phase and ROI set, must fail validation and compile to
 * null.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

namespace VelveNo.Tests.Detection;

public class DetectionPolicyTests
{
    [Fact]
    public async Task Every_watched_title_ships_a_policy_that_validates_and_compiles()
    {
        DetectionRig.EnglishUi();
        var policies = DetectionRig.Policies();
        foreach (var gameId in SupportedGames.CanonicalIds)
        {
            // The locale is taken from the UI culture set just above.
            var compiled = await policies.GetPolicyAsync(gameId, DetectionContext.FromEnvironment());

            Assert.NotNull(compiled);
            Assert.Equal(
                ["lobby_detected", "match_about_to_begin", "map_mode_captured", "match_ended"],
                compiled.SemanticEventsInPolicyOrder.Select(e => e.EventId));
            Assert.True(compiled.StateMachine!.States.ContainsKey("confirming_match_end"));
            Assert.NotNull(await DetectionRig.Transitions().GetTransitionTableAsync(gameId));
        }
    }

    [Fact]
    public void A_trigger_naming_an_unknown_phase_or_roi_set_is_refused_and_never_compiled()
    {
        DetectionRig.EnglishUi();
        // The embedded policy is read raw, bypassing the content provider, so it can be edited
        // before validation.
        using var stream = typeof(PolicyValidator).Assembly.GetManifestResourceStream(
            "VelveNo.WindowsApp.Core.Content.Embedded.policies.cod-bo6.json")!;
        var policy = JsonSerializer.Deserialize<DetectionPolicyJson>(stream, ContentJson.CreateOptions())!;
        // The first event's first trigger gets a phase, and the second event's first trigger an
        // ROI set, that the policy does not define.
        policy.SemanticEvents![0].Triggers[0].Phases = ["halftime"];
        policy.SemanticEvents[1].Triggers[0].RoiSets = ["scoreboard"];
        var validator = new PolicyValidator(NullLogger<PolicyValidator>.Instance);

        Assert.False(validator.Validate(policy).IsValid);
        // The compiler validates as well, and an invalid policy compiles to null.
        Assert.Null(new PolicyCompiler(NullLogger<PolicyCompiler>.Instance, validator)
            .Compile(policy, DetectionContext.FromEnvironment()));
    }
}
