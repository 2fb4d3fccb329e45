namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

/// <summary>
/// Status of an input capture session.
/// </summary>
public enum InputSessionStatus
{
    /// <summary>
    /// Declaration order sets the values, so Active is 0 and a default-initialized status reads as
    /// Active rather than as an ended session.
    /// </summary>
    Active,
    Completed,
    Aborted,
}
