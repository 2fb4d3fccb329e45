namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

// Read-only query interface for match state set by extractors.
// Kept as its own port so the Track process can detect match
// boundaries and read extracted stat values during local finalization.
public interface IMatchStateProvider
{
    /// <summary>The field has been filled by any extractor (game, mode, lobby type, or map).</summary>
    bool HasDetectedData(string field);

    /// <summary>Lobby type detected by text; <c>""</c> when no text reading is available.</summary>
    string GetDetectedLobbyType();

    /// <summary>Mode variant detected by text; <c>""</c> when no text reading is available.</summary>
    string GetDetectedModeVariant();

    /// <summary>Lobby bot count detected by text; <c>null</c> when no text reading is available.</summary>
    int? GetDetectedLobbyBots();

    /// <summary>
    /// Lobby type read from the players-window text on screen, or <c>""</c> when no text has been
    /// read yet. Each key is its own last text result (match-end or lobby) and never one over the
    /// other, so no consensus is needed.
    /// </summary>
    string GetLobbyTypeOnScreen() => GetDetectedLobbyType();
}
