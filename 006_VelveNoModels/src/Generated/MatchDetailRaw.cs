/*
 * Stores one raw JSON payload fetched from a provider for a match and game, along with its fetch
 * time.
 */
using System;

namespace VelveNo.Models.Generated;

public class MatchDetailRaw
{
    public long Id { get; set; }

    public int MatchId { get; set; }

    public string Game { get; set; } = null!;

    public string Provider { get; set; } = null!;

    public string PayloadJson { get; set; } = null!;

    public DateTime FetchedAtUtc { get; set; }

    public virtual Match Match { get; set; } = null!;
}
