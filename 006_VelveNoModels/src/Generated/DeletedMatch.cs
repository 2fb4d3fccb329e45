/*
 * Records, by match GUID, which user's match was deleted and when.
 */
using System;

namespace VelveNo.Models.Generated;

public class DeletedMatch
{
    public Guid MatchGuid { get; set; }

    public int UserId { get; set; }

    public DateTime DeletedAtUtc { get; set; }
}
