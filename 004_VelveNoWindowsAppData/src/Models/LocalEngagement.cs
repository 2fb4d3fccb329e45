/*
 * Holds one engagement window of a match with its weapon, kill, death and accuracy figures; rows
 * attach to LocalMatch by MatchGuid and are unique per match, start and end.
 */
using System;

namespace VelveNo.WindowsApp.Data.Models;

/// <summary>
/// One kill-engagement window within a match.
/// </summary>
public class LocalEngagement
{
    public int Id { get; set; }
    // FK to LocalMatch.MatchGuid.
    public Guid MatchGuid { get; set; }
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string? Weapon { get; set; }
    public string? WeaponClass { get; set; }
    public string? CharacterOrClass { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public decimal? AccuracyPct { get; set; }
    public string? MetadataJson { get; set; }
}
