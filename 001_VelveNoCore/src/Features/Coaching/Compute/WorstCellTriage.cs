using VelveNo.Models;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One why-line of the Why block: what is compared on the cell, its value for this cell, the
/// baseline it is ranked against (null when none is available), and the provenance of that
/// baseline.
/// </summary>
public sealed record WhyLine(string MetricId, double YourValue, double? BaselineValue, string? Provenance);

/// <summary>
/// One weakest cell: its name, match count, win rate, raw <c>lobby_type</c> string, and the
/// why-lines explaining it.
/// </summary>
public sealed record WorstCell(string Name, int Matches, double WinRate, string LobbyType, IReadOnlyList<WhyLine> Why);

/// <summary>
/// One marker's weakest pairing. <see cref="MinMatches"/> is the home threshold that gated
/// peer borrowing; <see cref="Reason"/> is null when a pairing was chosen, or why the marker
/// stands alone.
/// </summary>
public sealed record WorstMapModeResult(WorstCell? Map, WorstCell? Mode, int MinMatches, string? Reason);
