/*
 * Carries one catalog change for an event: the game, the version before and after, and the source
 * the new content came from.
 */
using System;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

public sealed class CatalogChangedEventArgs : EventArgs
{
    public string GameId { get; }
    public string OldVersion { get; }
    public string NewVersion { get; }
    public VelveNo.Models.Content.ContentSource Source { get; }
    public DateTimeOffset Timestamp { get; }

    public CatalogChangedEventArgs(string gameId, string oldVersion, string newVersion, VelveNo.Models.Content.ContentSource source)
    {
        GameId = gameId;
        OldVersion = oldVersion;
        NewVersion = newVersion;
        Source = source;
        // The time is taken in UTC when these args are constructed.
        Timestamp = DateTimeOffset.UtcNow;
    }
}
