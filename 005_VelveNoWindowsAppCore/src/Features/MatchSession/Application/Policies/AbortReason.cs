namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;

/// <summary>
/// A coded abort reason with its detail, rendered as "Code: Detail".
/// </summary>
public sealed record AbortReason(string Code, string Detail)
{
    /// <inheritdoc />
    public override string ToString() => Code + ": " + Detail;
}
