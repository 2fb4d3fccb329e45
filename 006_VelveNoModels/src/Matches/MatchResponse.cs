namespace VelveNo.Models.Matches;

/// <summary>
/// The body an agent match sync returns.
///
/// Success is what lets a caller tell an accepted write from one that was not.
/// </summary>
public class MatchResponse
{
    /// <summary>
    /// Left false unless the handler sets it, so a body that was never filled in reads as a refused
    /// write.
    /// </summary>
    public bool Success { get; set; }
    public int MatchId { get; set; }
}
