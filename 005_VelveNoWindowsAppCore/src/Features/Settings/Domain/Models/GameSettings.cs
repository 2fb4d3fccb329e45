using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Per-game settings. Each supported title has its own section holding its own enabled
/// flag (capture on/off) and per-mode toggles. The per-title sections serialize as
/// cod-bo6, cod-bo7 and cod-mw4.
/// </summary>
public sealed class GameSettings
{
    /// <summary>Original single-game CoD settings section.</summary>
    public CallOfDutySettings CallOfDuty { get; set; } = new();

    /// <summary>Black Ops 6 settings section (cod-bo6.*).</summary>
    [JsonPropertyName("cod-bo6")]
    public CallOfDutySettings CodBo6 { get; set; } = new();

    /// <summary>Black Ops 7 settings section (cod-bo7.*).</summary>
    [JsonPropertyName("cod-bo7")]
    public CallOfDutySettings CodBo7 { get; set; } = new();

    /// <summary>Modern Warfare 4 settings section (cod-mw4.*).</summary>
    [JsonPropertyName("cod-mw4")]
    public CallOfDutySettings CodMw4 { get; set; } = new();

    /// <summary>
    /// Returns the settings section for a given canonical title ID, or null for the
    /// original single-game CoD title (<c>cod</c>) and any unknown ID.
    /// </summary>
    public CallOfDutySettings? ForCanonicalTitle(string canonicalTitleId) => canonicalTitleId switch
    {
        "cod-bo6" => CodBo6,
        "cod-bo7" => CodBo7,
        "cod-mw4" => CodMw4,
        _ => null,
    };
}

/// <summary>
/// Call of Duty recording settings for a single title.
/// </summary>
public sealed class CallOfDutySettings
{
    /// <summary>
    /// Whether this title is recorded. The per-mode toggles control which modes get recorded.
    /// </summary>
    [DisplayMetadata("Capture enabled", "Record this title when auto-record is on")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Defaults to a new GameModes instance, so a fresh section records every mode.
    /// </summary>
    public GameModes Modes { get; set; } = new();

    /// <summary>
    /// Deep copy: Modes is rebuilt field by field so that editing the clone never changes this
    /// instance. Add any new GameModes flag here too, or clones will fall back to its default.
    /// </summary>
    public CallOfDutySettings Clone()
    {
        return new CallOfDutySettings
        {
            Enabled = Enabled,
            Modes = new GameModes
            {
                Ranked = Modes.Ranked,
                Public = Modes.Public,
                Private = Modes.Private,
                Cdl = Modes.Cdl
            }
        };
    }
}

/// <summary>
/// Game modes that can be recorded.
/// </summary>
public sealed class GameModes
{
    /// <summary>
    /// The DisplayMetadata texts on these flags feed the settings UI; every mode defaults to
    /// recorded.
    /// </summary>
    [DisplayMetadata("Ranked Play", "Automatically record Ranked Play lobbies")]
    public bool Ranked { get; set; } = true;

    [DisplayMetadata("Multiplayer", "Automatically record Multiplayer lobbies")]
    public bool Public { get; set; } = true;

    [DisplayMetadata("Private Match", "Automatically record other private matches")]
    public bool Private { get; set; } = true;

    /// <summary>
    /// Covers only CDL-rules private matches without bots; other private matches fall under
    /// Private.
    /// </summary>
    [DisplayMetadata("CDL private match", "Automatically record private matches on CDL rules with no bots")]
    public bool Cdl { get; set; } = true;
}
