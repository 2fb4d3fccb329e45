/*
 * Checks a telemetry event's optional JSON properties against a schema for that event. IsValid
 * first finds the fields the event allows, then applies rules for the event itself: required
 * fields, fixed value choices and pairings, with offer and analysis rules passed to IsValidOffer
 * and IsValidAnalysisRequest. Last, it walks every property to reject unknown, repeated or wrongly
 * typed fields and bad values. HasGuid and HasChoice back the event rules. Both stages must pass,
 * so an event-specific rule cannot bring in a field the schema lacks.
 */
using System.Text.Json;

namespace VelveNo.Core.Features.Telemetry;

public static class TelemetryPropertySchema {
    /// <summary>
    /// Maps each event name to its allowed fields and their JSON kinds. Every field is optional
    /// unless a rule in IsValid requires it. JsonValueKind.True marks a boolean field.
    /// </summary>
    static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonValueKind>> Schemas =
        new Dictionary<string, IReadOnlyDictionary<string, JsonValueKind>>(StringComparer.Ordinal) {
            ["desktop_first_launch_observed"] = Fields(),
            ["onboarding_step_viewed"] = Fields(("step", JsonValueKind.String)),
            ["onboarding_step_skipped"] = Fields(("step", JsonValueKind.String)),
            ["onboarding_dismissed"] = Fields(("step", JsonValueKind.String)),
            ["onboarding_completed"] = Fields(),
            ["preflight_result"] = Fields(
                ("wgc", JsonValueKind.String), ("encoder", JsonValueKind.String),
                ("disk", JsonValueKind.String), ("gpuVendor", JsonValueKind.String),
                ("gpuName", JsonValueKind.String), ("vramMb", JsonValueKind.Number),
                ("encoderName", JsonValueKind.String), ("freeGb", JsonValueKind.Number),
                ("osBuild", JsonValueKind.String)),
            ["game_scan_completed"] = Fields(
                ("count", JsonValueKind.Number), ("found", JsonValueKind.String),
                ("reentry", JsonValueKind.True)),
            ["launch_clicked"] = Fields(("game", JsonValueKind.String)),
            ["first_match_captured"] = Fields(),
            ["surface_used"] = Fields(("surface", JsonValueKind.String)),
            ["meaningful_review"] = Fields(("matchId", JsonValueKind.String), ("qualification", JsonValueKind.String)),
            ["analysis_requested"] = Fields(("source", JsonValueKind.String), ("intent", JsonValueKind.String),
                ("matchId", JsonValueKind.String), ("batchSize", JsonValueKind.Number)),
            ["past_due_shown"] = Fields(("surface", JsonValueKind.String)),
            ["offer_viewed"] = Fields(("offerId", JsonValueKind.String),
                ("surface", JsonValueKind.String), ("reason", JsonValueKind.String)),
            ["offer_clicked"] = Fields(("offerId", JsonValueKind.String),
                ("surface", JsonValueKind.String), ("reason", JsonValueKind.String)),
            ["offer_dismissed"] = Fields(("offerId", JsonValueKind.String),
                ("surface", JsonValueKind.String), ("reason", JsonValueKind.String)),
            ["notification_requested"] = Fields(("kind", JsonValueKind.String),
                ("matchId", JsonValueKind.String), ("attemptId", JsonValueKind.String)),
            ["notification_clicked"] = Fields(("kind", JsonValueKind.String),
                ("matchId", JsonValueKind.String), ("attemptId", JsonValueKind.String)),
            ["notification_suppressed"] = Fields(("kind", JsonValueKind.String),
                ("matchId", JsonValueKind.String), ("attemptId", JsonValueKind.String),
                ("reason", JsonValueKind.String))
        };

    /// <summary>
    /// An event name with no schema is rejected at once, whatever the properties are.
    /// </summary>
    public static bool IsValid(string eventName, JsonElement? props) {
        if (!Schemas.TryGetValue(eventName, out var schema)) return false;
        // Null properties pass only for events with no required fields. For example,
        // preflight_result with no properties is valid, but surface_used or any offer_ or
        // notification_ event is not.
        if (props is null) return eventName != "surface_used"
            && eventName != "meaningful_review" && eventName != "analysis_requested"
            && eventName != "past_due_shown"
            && !eventName.StartsWith("notification_", StringComparison.Ordinal)
            && !eventName.StartsWith("offer_", StringComparison.Ordinal);
        // Properties that are present must form a JSON object; an array or a string fails.
        if (props.Value.ValueKind != JsonValueKind.Object) return false;
        // surface_used needs a surface string that is exactly review, progress, share or stats.
        if (eventName == "surface_used" && (
            !props.Value.TryGetProperty("surface", out var surface)
            || surface.ValueKind != JsonValueKind.String
            || surface.GetString() is not "review" and not "progress" and not "share" and not "stats"))
            return false;
        // meaningful_review needs a matchId Guid and one of five qualification values.
        if (eventName == "meaningful_review" && (
            !HasGuid(props.Value, "matchId")
            || !HasChoice(props.Value, "qualification",
                "foreground_30s", "evidence", "clip", "share", "goal")))
            return false;
        if (eventName == "analysis_requested" && !IsValidAnalysisRequest(props.Value)) return false;
        if (eventName == "past_due_shown" && !HasChoice(props.Value, "surface",
            "home", "settings")) return false;
        // Every notification_ event needs a matchId Guid and a kind of analysis_complete or
        // captured_match. An attemptId is optional, but if present it must be a valid Guid.
        // notification_suppressed also needs one of five reasons.
        if (eventName.StartsWith("notification_", StringComparison.Ordinal)
            && (!HasGuid(props.Value, "matchId")
                || !HasChoice(props.Value, "kind", "analysis_complete", "captured_match")
                || (props.Value.TryGetProperty("attemptId", out _)
                    && !HasGuid(props.Value, "attemptId"))
                || (eventName == "notification_suppressed"
                    && !HasChoice(props.Value, "reason", "focus", "gameplay",
                        "preferences", "unsupported", "result_unavailable"))))
            return false;
        if (eventName.StartsWith("offer_", StringComparison.Ordinal)
            && !IsValidOffer(eventName, props.Value)) return false;
        // TryGetProperty above reads only one entry per name, so repeated names are caught here
        // instead.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in props.Value.EnumerateObject()) {
            // A repeated name or a field missing from this event's schema fails the whole event.
            if (!seen.Add(property.Name) || !schema.TryGetValue(property.Name, out var kind)) return false;
            var value = property.Value;
            // A boolean field takes either true or false. For example, reentry: false passes, but
            // reentry: "yes" fails.
            if (kind is JsonValueKind.True
                ? value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                : value.ValueKind != kind) return false;
            // A string may have at most 160 UTF-16 code units and no control characters, such as a
            // newline. GetString cannot return null here because the kind is String.
            if (kind == JsonValueKind.String && (value.GetString()!.Length > 160
                || value.GetString()!.Any(char.IsControl))) return false;
            // A number must be finite and not negative, so 0 passes and -1 fails.
            if (kind == JsonValueKind.Number && (!value.TryGetDouble(out var number)
                || !double.IsFinite(number) || number < 0))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds an ordinal field map. A repeated field name would make ToDictionary throw during type
    /// initialization.
    /// </summary>
    static IReadOnlyDictionary<string, JsonValueKind> Fields(
        params (string Name, JsonValueKind Kind)[] fields) =>
        fields.ToDictionary(f => f.Name, f => f.Kind, StringComparer.Ordinal);

    /// <summary>
    /// postmatch-paid is allowed on all three offer events, but only with surface home and reason
    /// advancedAnalysis. Every other offerId is allowed only on offer_clicked.
    /// </summary>
    static bool IsValidOffer(string eventName, JsonElement props) {
        if (HasChoice(props, "offerId", "postmatch-paid"))
            return HasChoice(props, "surface", "home")
                && HasChoice(props, "reason", "advancedAnalysis");
        // Past this point the event must be offer_clicked with one of four reasons. For example,
        // offer_viewed for home-snapshot is rejected here.
        if (eventName != "offer_clicked" || !HasChoice(props, "reason",
            "advancedAnalysis", "mlAnalysis", "capHit", "plans")) return false;
        // The five home offers need surface home, gap-analysis needs progress, and account-billing
        // needs settings. Any other offerId fails.
        if (HasChoice(props, "offerId", "home-snapshot", "analysis-queue",
            "plan-card", "postmatch-action", "session-plays"))
            return HasChoice(props, "surface", "home");
        if (HasChoice(props, "offerId", "gap-analysis"))
            return HasChoice(props, "surface", "progress");
        return HasChoice(props, "offerId", "account-billing")
            && HasChoice(props, "surface", "settings");
    }

    /// <summary>
    /// The source must always be one of the five listed values.
    /// </summary>
    static bool IsValidAnalysisRequest(JsonElement props) {
        if (!HasChoice(props, "source", "postmatch", "review_list", "film_room",
            "bulk_review", "analysis_queue")) return false;
        // A batch request must come from bulk_review, carry no matchId and have a whole batchSize
        // from 1 to 25. So 25 passes, while 26 or 2.5 fail, since TryGetInt32 rejects fractions.
        if (HasChoice(props, "intent", "batch"))
            return HasChoice(props, "source", "bulk_review")
                && !props.TryGetProperty("matchId", out _)
                && props.TryGetProperty("batchSize", out var count)
                && count.ValueKind == JsonValueKind.Number && count.TryGetInt32(out var value)
                && value is >= 1 and <= 25;
        // Otherwise the intent is single or retry, with a matchId Guid and no batchSize. A
        // bulk_review source is allowed only with retry.
        return HasChoice(props, "intent", "single", "retry")
            && HasGuid(props, "matchId") && !props.TryGetProperty("batchSize", out _)
            && (!HasChoice(props, "source", "bulk_review") || HasChoice(props, "intent", "retry"));
    }

    /// <summary>
    /// True only for a string property that parses as a Guid other than Guid.Empty. A missing
    /// property or a non-string value fails.
    /// </summary>
    static bool HasGuid(JsonElement props, string name) =>
        props.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && Guid.TryParse(value.GetString(), out var id)
        && id != Guid.Empty;

    /// <summary>
    /// Matches ordinally, so case must be exact: "Home" does not match home. A missing or
    /// non-string property fails.
    /// </summary>
    static bool HasChoice(JsonElement props, string name, params string[] choices) =>
        props.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && choices.Contains(value.GetString(), StringComparer.Ordinal);
}
