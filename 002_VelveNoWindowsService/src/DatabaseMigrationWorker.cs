/*
 * Brings the local EF Core database up to the current schema during the database startup stage and
 * reports the outcome through a database gate. StartAsync marks the gate as migrating and makes up
 * to three quick attempts. Each attempt compares known and applied migrations, skips the migrator
 * when nothing is pending, backs up an existing SQLite file once before migrating, and sorts
 * failures into transient or terminal. If transient failures or cancellation use up the startup
 * budget, the gate is set to a transient failure and a background loop keeps retrying with growing
 * delays. StopAsync cancels that loop and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Data;

namespace VelveNo.WindowsService
{
    public sealed class DatabaseMigrationWorker : IStartupParticipant
    {
        /// <summary>
        /// Inline attempts made by StartAsync before the work is handed to the background retry
        /// loop.
        /// </summary>
        private const int MaxTransientAttempts = 3;
        /// <summary>
        /// After each new backup, the newest three are kept and older ones are deleted.
        /// </summary>
        internal const int BackupsKept = 3;
        /// <summary>
        /// Backup files are named "&lt;db file name&gt;.pre-migration-&lt;UTC timestamp&gt;.bak".
        /// PruneBackups relies on this pattern both to find backups and to sort them.
        /// </summary>
        internal const string BackupInfix = ".pre-migration-";
        internal const string BackupExtension = ".bak";
        private const string RetryingSuffix = " Retrying in the background.";

        /// <summary>
        /// The background delay starts at 2 s and doubles after each failed attempt (2, 4, 8, 16,
        /// 32), then stays at 60 s.
        /// </summary>
        private static readonly TimeSpan FirstBackgroundRetryDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaxBackgroundRetryDelay = TimeSpan.FromSeconds(60);

        private readonly IDbContextFactory<LocalDbContext> _dbFactory;
        private readonly IDatabaseGate _databaseGate;
        private readonly IHostApplicationLifetime _hostLifetime;
        private readonly ILogger<DatabaseMigrationWorker> _logger;

        /// <summary>
        /// Guards _retryCts and _retryTask, which StartBackgroundRetry writes and StopAsync reads,
        /// possibly from different threads.
        /// </summary>
        private readonly object _retryLock = new object();
        private CancellationTokenSource _retryCts;
        private Task _retryTask;
        /// <summary>
        /// Limits the worker to one backup, so retrying after a failed MigrateAsync does not add
        /// more copies. It is set only after BackUpAsync completes, so a failed backup is attempted
        /// again.
        /// </summary>
        private bool _backupTaken;

        public DatabaseMigrationWorker(
            IDbContextFactory<LocalDbContext> dbFactory,
            IDatabaseGate databaseGate,
            IHostApplicationLifetime hostLifetime,
            ILogger<DatabaseMigrationWorker> logger)
        {
            _dbFactory = dbFactory;
            _databaseGate = databaseGate;
            _hostLifetime = hostLifetime;
            _logger = logger;
        }

        public string Name => "Database Migration";

        public StartupStages Stage => StartupStages.Database;

        public int Priority => 0;

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting DB migration...");
            // Set before any attempt so consumers of the gate see an in-progress state.
            _databaseGate.SetMigrating();

            try
            {
                for (var attempt = 1; attempt <= MaxTransientAttempts; attempt++)
                {
                    try
                    {
                        var (result, error) = await TryMigrateOnceAsync(cancellationToken);
                        // For Ready and Terminal, TryMigrateOnceAsync has already set the gate, so
                        // startup simply ends.
                        if (result != AttemptResult.Transient)
                        {
                            return;
                        }

                        if (attempt == MaxTransientAttempts)
                        {
                            _logger.LogWarning(error, "Transient DB migration failure on attempt {Attempt}/{MaxAttempts}",
                                attempt, MaxTransientAttempts);
                            SetTransientFailure("Transient DB migration failures exhausted all retry attempts." + RetryingSuffix);
                            StartBackgroundRetry();
                            return;
                        }

                        // The waits are 1 s after the first attempt and 3 s after the second. The
                        // third attempt hands off to the background loop without waiting.
                        var delay = attempt == 1 ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(3);
                        _logger.LogWarning(error,
                            "Transient DB migration failure on attempt {Attempt}/{MaxAttempts}; retrying in {Delay}s",
                            attempt, MaxTransientAttempts, delay.TotalSeconds);

                        try
                        {
                            await Task.Delay(delay, cancellationToken);
                        }
                        catch (OperationCanceledException) when (IsHostShuttingDown())
                        {
                            _logger.LogInformation("DB migration cancelled during host shutdown while waiting to retry.");
                            return;
                        }
                        catch (OperationCanceledException)
                        {
                            SetTransientFailure("Database migration cancelled during retry backoff." + RetryingSuffix);
                            StartBackgroundRetry();
                            return;
                        }
                    }
                    catch (OperationCanceledException) when (IsHostShuttingDown())
                    {
                        _logger.LogInformation("DB migration cancelled during host shutdown.");
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        SetTransientFailure("Database migration exceeded participant startup budget." + RetryingSuffix);
                        StartBackgroundRetry();
                        return;
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns above.
                EnsureTerminalGateState();
            }
        }

        /// <summary>
        /// Cancels the retry loop while holding the lock, then awaits it outside the lock, because
        /// an await is not allowed inside a lock block. Cancellation or timeout while waiting is
        /// swallowed, so an expiring stop token does not fail the stop.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("DB migration worker stopping.");

            Task retryTask;
            lock (_retryLock)
            {
                _retryCts?.Cancel();
                retryTask = _retryTask;
            }

            if (retryTask != null)
            {
                try
                {
                    await retryTask.WaitAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is TimeoutException)
                {
                }
            }
        }

        /// <summary>
        /// Sets the gate itself for Ready and Terminal outcomes. For Transient it returns the
        /// exception and leaves the gate unchanged, so the caller decides between another attempt
        /// and a background retry.
        /// </summary>
        private async Task<(AttemptResult Result, Exception Error)> TryMigrateOnceAsync(CancellationToken ct)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                await using var db = await _dbFactory.CreateDbContextAsync(ct);

                var knownMigrations = db.Database.GetMigrations().ToList();
                var appliedMigrations = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList();
                // An applied migration that this build does not know marks the schema as coming
                // from the future. For example, applied {A,B,C} and known {A,B} give unknown {C}.
                // The attempt is then terminal and MigrateAsync never runs.
                var unknownMigrations = appliedMigrations.Except(knownMigrations).ToList();

                if (unknownMigrations.Count > 0)
                {
                    var detail = "Database was migrated by a newer agent version. Unknown migrations: "
                                 + string.Join(", ", unknownMigrations);
                    _databaseGate.SetFailed(DbFailureCategory.SchemaFromFuture, detail, appliedMigrations,
                        knownMigrations.Except(appliedMigrations).ToList());
                    _logger.LogError("Schema-from-future detected before MigrateAsync: {Detail}", detail);
                    return (AttemptResult.Terminal, null);
                }

                var pending = knownMigrations.Except(appliedMigrations).ToList();
                // This fast path needs at least one known migration. With none defined, pending is
                // empty but execution falls through to MigrateAsync.
                if (pending.Count == 0 && knownMigrations.Count > 0)
                {
                    _databaseGate.SetReady();
                    _logger.LogInformation(
                        "Local database is up to date ({Count} migrations, latest {Latest}); checked in {ElapsedMs} ms without running the migrator.",
                        knownMigrations.Count, knownMigrations[knownMigrations.Count - 1], stopwatch.ElapsedMilliseconds);
                    return (AttemptResult.Ready, null);
                }

                // A database with no applied migrations has no existing schema to preserve, so no
                // backup is taken.
                if (pending.Count > 0 && appliedMigrations.Count > 0 && !_backupTaken)
                {
                    await BackUpAsync(db, ct);
                    _backupTaken = true;
                }

                await db.Database.MigrateAsync(ct);
                _databaseGate.SetReady();
                _logger.LogInformation(
                    "DB migration completed successfully: applied {PendingCount} migration(s) in {ElapsedMs} ms.",
                    pending.Count, stopwatch.ElapsedMilliseconds);
                return (AttemptResult.Ready, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (MigrationFailureClassifier.Classify(ex) == DbFailureCategory.Transient)
            {
                return (AttemptResult.Transient, ex);
            }
            catch (Exception ex)
            {
                FailMigration(ex, null, null);
                return (AttemptResult.Terminal, ex);
            }
        }

        /// <summary>
        /// Does nothing during shutdown or while a previous loop is still running, so repeated
        /// calls never run loops in parallel. The token is linked to ApplicationStopping so host
        /// shutdown stops the loop. Task.Run receives CancellationToken.None so the task is always
        /// started.
        /// </summary>
        private void StartBackgroundRetry()
        {
            lock (_retryLock)
            {
                if (IsHostShuttingDown() || (_retryTask != null && !_retryTask.IsCompleted))
                {
                    return;
                }

                _retryCts?.Dispose();
                _retryCts = CancellationTokenSource.CreateLinkedTokenSource(_hostLifetime.ApplicationStopping);
                var token = _retryCts.Token;
                _retryTask = Task.Run(() => RetryInBackgroundAsync(token), CancellationToken.None);
            }
        }

        /// <summary>
        /// Waits before every attempt, including the first, and runs until an attempt is Ready or
        /// Terminal, or until the token is cancelled.
        /// </summary>
        private async Task RetryInBackgroundAsync(CancellationToken ct)
        {
            var delay = FirstBackgroundRetryDelay;
            var attempt = 1;

            while (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Local database unavailable; background migration attempt {Attempt} in {Delay}s",
                    attempt, delay.TotalSeconds);

                try
                {
                    await Task.Delay(delay, ct);
                    var (result, error) = await TryMigrateOnceAsync(ct);

                    if (result == AttemptResult.Ready)
                    {
                        _logger.LogInformation(
                            "DB migration succeeded on background attempt {Attempt}; the local database is open.", attempt);
                        break;
                    }

                    if (result == AttemptResult.Terminal)
                    {
                        break;
                    }

                    _logger.LogWarning(error, "Background DB migration attempt {Attempt} failed transiently", attempt);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Background DB migration attempt {Attempt} failed", attempt);
                }

                // For example, 32 s doubles to 64 s, and Math.Min caps it at 60 s.
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxBackgroundRetryDelay.Ticks));
                attempt++;
            }
        }

        /// <summary>
        /// Runs only for a SQLite connection whose data source is an existing file. In-memory or
        /// missing databases are skipped without a backup.
        /// </summary>
        private async Task BackUpAsync(LocalDbContext db, CancellationToken ct)
        {
            if (db.Database.GetDbConnection() is not SqliteConnection source)
            {
                return;
            }

            var dataSource = new SqliteConnectionStringBuilder(source.ConnectionString).DataSource;
            if (string.IsNullOrEmpty(dataSource) || dataSource == ":memory:" || !File.Exists(dataSource))
            {
                return;
            }

            var fullPath = Path.GetFullPath(dataSource);
            var directory = Path.GetDirectoryName(fullPath);
            var dbName = Path.GetFileName(fullPath);
            var backupPath = Path.Combine(directory,
                $"{dbName}{BackupInfix}{DateTime.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}{BackupExtension}");
            // The copy is written under a ".partial" name and renamed only when complete, so a
            // file matching the backup pattern is always a finished backup.
            var partialPath = backupPath + ".partial";

            // Opens EF's connection explicitly so BackupDatabase reads from an open source. The
            // finally block closes it again.
            await db.Database.OpenConnectionAsync(ct);
            try
            {
                // With pooling off, disposing the destination releases the file before it is
                // renamed.
                await using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder
                             {
                                 DataSource = partialPath,
                                 Mode = SqliteOpenMode.ReadWriteCreate,
                                 Pooling = false
                             }.ToString()))
                {
                    await destination.OpenAsync(ct);
                    source.BackupDatabase(destination);

                    await using var journal = destination.CreateCommand();
                    // Switches the copy to rollback-journal mode so the backup is a single file
                    // with no write-ahead-log side files.
                    journal.CommandText = "PRAGMA journal_mode=DELETE;";
                    await journal.ExecuteNonQueryAsync(ct);
                }

                File.Move(partialPath, backupPath);
            }
            finally
            {
                await db.Database.CloseConnectionAsync();
                // After a successful move the partial file no longer exists, so this only cleans
                // up after a failure.
                TryDelete(partialPath);
            }

            _logger.LogInformation("Backed up the local database to {BackupPath} before migrating", backupPath);
            // Pruning runs only after a new backup has been written.
            PruneBackups(directory, dbName);
        }

        private void PruneBackups(string directory, string dbName)
        {
            // The timestamp format sorts in time order as plain text, so ordinal descending order
            // puts the newest first. With five backups, the two oldest are deleted.
            var oldBackups = Directory.GetFiles(directory, dbName + BackupInfix + "*" + BackupExtension)
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .Skip(BackupsKept);

            foreach (var backupPath in oldBackups)
            {
                if (TryDelete(backupPath))
                {
                    _logger.LogInformation("Removed old pre-migration backup {BackupPath}", backupPath);
                }
            }
        }

        /// <summary>
        /// Returns true only when a file was actually deleted. IO and access errors are logged and
        /// swallowed so cleanup never aborts the caller.
        /// </summary>
        private bool TryDelete(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                File.Delete(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not delete {Path}", path);
                return false;
            }
        }

        private void EnsureTerminalGateState()
        {
            // Any state already set by an attempt is left unchanged. Only a gate still stuck in
            // Migrating is overwritten.
            if (_databaseGate.Snapshot.State != DatabaseGateState.Migrating)
            {
                return;
            }

            var detail = IsHostShuttingDown()
                ? "Database migration interrupted by host shutdown."
                : "Database migration did not reach a terminal state.";
            SetTransientFailure(detail);
        }

        private bool IsHostShuttingDown() => _hostLifetime.ApplicationStopping.IsCancellationRequested;

        private void SetTransientFailure(string detail)
        {
            // Transient failures carry no migration lists.
            _databaseGate.SetFailed(DbFailureCategory.Transient, detail, null, null);
            _logger.LogError("DB migration failed with category {Category}: {Detail}", DbFailureCategory.Transient, detail);
        }

        private void FailMigration(Exception ex, IReadOnlyList<string> applied, IReadOnlyList<string> pending)
        {
            // The gate receives the same category the classifier assigns when TryMigrateOnceAsync
            // catches the exception. In this class it is always called with null lists.
            var category = MigrationFailureClassifier.Classify(ex);
            _databaseGate.SetFailed(category, ex.Message, applied, pending);
            _logger.LogError(ex, "DB migration failed with category {Category}.", category);
        }

        /// <summary>
        /// Outcome of one attempt, used by StartAsync and the background loop to decide between
        /// stopping and retrying.
        /// </summary>
        private enum AttemptResult
        {
            Ready = 0,
            Transient = 1,
            Terminal = 2,
        }
    }
}
