/*
 * Defines a user's goal for one game metric. A comparator and target value come with their
 * provenance, and the scope can be narrowed to a map, a mode or a lobby restriction. The goal also
 * holds a source, a status, and times for creation, reaching, keeping and retirement.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.Models.Generated;

public class Goal
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public string MetricId { get; set; } = null!;

    public string SkillArea { get; set; } = null!;

    public string Comparator { get; set; } = null!;

    public double TargetValue { get; set; }

    public string TargetProvenance { get; set; } = null!;

    public string Scope { get; set; } = null!;

    public string? MapName { get; set; }

    public string? ModeId { get; set; }

    public string? LobbyRestriction { get; set; }

    public string Source { get; set; } = null!;

    public string Status { get; set; } = null!;

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? RetiredAtUtc { get; set; }

    public string? RetireReason { get; set; }

    /// <summary>
    /// Holds another goal's id as a plain int; this class declares no navigation property for it.
    /// </summary>
    public int? PreviousGoalId { get; set; }

    public DateTime? ReachedAtUtc { get; set; }

    public DateTime? KeptAtUtc { get; set; }

    /// <summary>
    /// Starts as an empty list, so outcomes can be added to a new goal without a null check.
    /// </summary>
    public virtual ICollection<GoalOutcome> GoalOutcomes { get; set; } = new List<GoalOutcome>();

    public virtual User User { get; set; } = null!;
}
