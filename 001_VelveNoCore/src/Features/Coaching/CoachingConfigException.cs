using System;

namespace VelveNo.Core.Features.Coaching;

/// <summary>
/// Raised when a game's coaching configuration is structurally invalid.
/// </summary>
public sealed class CoachingConfigException : Exception
{
    /// <summary>
    /// Only a message is kept; no inner exception is carried.
    /// </summary>
    public CoachingConfigException(string message) : base(message) { }
}
