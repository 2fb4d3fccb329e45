/*
 * An immutable record of a game's name, process names and yield flag, settable only at
 * initialisation.
 */
namespace VelveNo.Models;

/// <summary>
/// Game definition.
/// </summary>
public record GameDefinition
{
    public string GameName { get; init; }

    public string ProcessName { get; init; }

    public string? ProcessNamePattern { get; init; }

    public bool YieldsToOtherGames { get; init; }
}
