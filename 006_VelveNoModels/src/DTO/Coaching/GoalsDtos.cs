/*
 * Validation-annotated request bodies for saving a game's goal list in one call. Each goal entry
 * declares length limits on its strings. The required strings start empty, so they fail validation
 * until a value is supplied.
 */
using System.ComponentModel.DataAnnotations;

namespace VelveNo.Models.DTO.Coaching;

public class UpsertGoalRequest
{
    /// <summary>
    /// Nullable, so a request that omits the id stays distinct from one that sends 0.
    /// </summary>
    public int? GoalId { get; set; }

    [Required]
    [StringLength(64, MinimumLength = 1)]
    public string MetricId { get; set; } = string.Empty;

    /// <summary>
    /// Range is checked as a double from 0 to 999999999 using the invariant culture, so a negative
    /// target fails validation.
    /// </summary>
    [Range(typeof(double), "0", "999999999", ConvertValueInInvariantCulture = true)]
    public double TargetValue { get; set; }

    [Required]
    [StringLength(16, MinimumLength = 1)]
    public string Comparator { get; set; } = string.Empty;

    [Required]
    [StringLength(32, MinimumLength = 1)]
    public string TargetProvenance { get; set; } = string.Empty;

    [Required]
    [StringLength(32, MinimumLength = 1)]
    public string Scope { get; set; } = string.Empty;

    [StringLength(128)] public string? MapName { get; set; }
    [StringLength(32)] public string? LobbyRestriction { get; set; }
    [StringLength(64)] public string? ModeId { get; set; }
    [StringLength(16)] public string? Status { get; set; }
    [StringLength(500)] public string? RetireReason { get; set; }
    public bool? Keep { get; set; }
}

public class UpsertGoalsRequest
{
    [Required]
    [StringLength(16, MinimumLength = 1)]
    public string Game { get; set; } = string.Empty;

    /// <summary>
    /// The list has no attributes, so an empty Goals list passes validation; ConfirmRemoveAll
    /// travels beside it as a separate flag.
    /// </summary>
    public List<UpsertGoalRequest> Goals { get; set; } = [];

    public bool ConfirmRemoveAll { get; set; }
}
