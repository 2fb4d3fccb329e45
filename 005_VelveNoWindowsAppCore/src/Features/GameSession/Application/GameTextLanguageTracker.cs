using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Diagnostics;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application;

/// <summary>
/// Resolves a newly started session's game text language and keeps it for later lookups.
/// </summary>
/// <remarks>
/// The resolution runs off the event handler so a subscriber doesn't hold the event bus while
/// the resolver works. The handler keeps that Task in <see cref="LastRead"/>.
/// </remarks>
public sealed class GameTextLanguageTracker : IEventSubscriber, IDisposable, IGameTextLanguageQuery
{
    /// <summary>
    /// Field-report tag: the game's text language for the run.
    /// </summary>
    public const string Tag = "game_language";

    /// <summary>
    /// Resolved languages kept for lookups, keyed by session. Bounded: once the cap is exceeded
    /// the oldest entries are evicted.
    /// </summary>
    private const int MaxSessions = 16;

    private readonly IEventBus _eventBus;
    private readonly IGameTextLanguageResolver _resolver;
    private readonly IFieldReport _report;
    private readonly ILogger<GameTextLanguageTracker> _logger;
    private readonly ConcurrentDictionary<Guid, (GameTextLanguage Language, long Order)> _sessions = new();
    private long _order;
    private IDisposable? _subscription;

    /// <summary>
    /// The in-flight (or last completed) resolution.
    /// </summary>
    internal Task LastRead { get; private set; } = Task.CompletedTask;

    public GameTextLanguageTracker(
        IEventBus eventBus,
        IGameTextLanguageResolver resolver,
        IFieldReport report,
        ILogger<GameTextLanguageTracker> logger)
    {
        _eventBus = eventBus;
        _resolver = resolver;
        _report = report;
        _logger = logger;
    }

    public void Subscribe()
        => _subscription = _eventBus.Subscribe<GameSessionStarted>(OnSessionStartedAsync);

    /// <summary>
    /// What the given session's game language read as, or null while it has not been read
    /// (the session just started, or its entry was evicted).
    /// </summary>
    public GameTextLanguage? GetForSession(Guid sessionId)
        => _sessions.TryGetValue(sessionId, out var entry) ? entry.Language : null;

    internal Task OnSessionStartedAsync(GameSessionStarted e, CancellationToken ct)
    {
        // Only the latest task is kept. When two sessions start close together, LastRead tracks
        // the second, and the first finishes unobserved.
        LastRead = Task.Run(() => Record(e.SessionId, e.GameName, e.ProcessId));
        return Task.CompletedTask;
    }

    internal GameTextLanguage Record(Guid sessionId, string gameName, int processId)
    {
        GameTextLanguage language;
        try
        {
            // A resolver exception never escapes. The session gets an Unknown language carrying
            // the exception type name, so lookups still find an entry.
            language = _resolver.ResolveForProcess(processId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[game-language] Reading the game text language failed for session {SessionId}", sessionId);
            language = GameTextLanguage.Unknown("reading it failed (" + ex.GetType().Name + ")");
        }

        try
        {
            // Storing, logging and tagging share one try, so a logging or report failure still
            // leaves the language stored if Keep succeeded.
            Keep(sessionId, language);
            Log(sessionId, gameName, language);
            // The field report holds a single tag value, so the most recently started session's
            // language overwrites earlier ones.
            _report.SetTag(Tag, language.TagValue);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[game-language] Reporting the game text language failed for session {SessionId}", sessionId);
        }

        return language;
    }

    private void Keep(Guid sessionId, GameTextLanguage language)
    {
        // The order counter is global and increasing, so the smallest Order is the entry recorded
        // first. It is not ordered by last lookup.
        _sessions[sessionId] = (language, Interlocked.Increment(ref _order));
        // Loops instead of removing one entry, because concurrent Keep calls can push the count
        // past the cap by more than one.
        while (_sessions.Count > MaxSessions)
        {
            // A linear scan over at most 17 entries. Two threads may pick the same oldest key, and
            // the second TryRemove then simply finds nothing.
            var oldest = _sessions.OrderBy(entry => entry.Value.Order).First().Key;
            _sessions.TryRemove(oldest, out _);
        }
    }

    private void Log(Guid sessionId, string gameName, GameTextLanguage language)
    {
        // A raw value means the resolver read something from the game, so the source and raw value
        // are logged instead of the note.
        if (language.Raw is not null)
        {
            _logger.LogInformation(
                "Game text language: {GameLanguage} ({GameLanguageSource}, '{GameLanguageRaw}') - {GameName}, session {SessionId}",
                language.TagValue, language.SourceName, language.Raw, gameName, sessionId);
            return;
        }

        // No raw value was read: log the note and the Windows display language beside it.
        _logger.LogInformation(
            "Game text language: {GameLanguage} ({GameLanguageNote}) - {GameName}, session {SessionId}; the Windows display language is {WindowsLanguage}",
            language.TagValue, language.Note, gameName, sessionId, CultureInfo.CurrentUICulture.Name);
    }

    public void Dispose()
    {
        // Disposal only ends the subscription. A resolution already running still finishes and
        // stores its entry.
        _subscription?.Dispose();
        _subscription = null;
    }
}
