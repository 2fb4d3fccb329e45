using System;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Data;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// Remembers that the one-time first dry run already happened, as a small marker
/// file beside the local database. Deleting the marker makes the next start run the dry run again.
/// </summary>
public sealed class FileStorageCleanupDryRun : IStorageCleanupDryRun
{
    private readonly string _markerPath;
    private readonly ILogger<FileStorageCleanupDryRun> _logger;

    /// <summary>
    /// File name of the marker, kept next to the local database, so each database
    /// gets its own marker inside its own data directory.
    /// </summary>
    public const string MarkerFileName = "storage-cleanup-dry-run.json";

    public FileStorageCleanupDryRun(string markerPath, ILogger<FileStorageCleanupDryRun> logger)
    {
        _markerPath = markerPath;
        _logger = logger;
    }

    /// <summary>Fallback when there's no database to sit beside: the default data directory.</summary>
    public static string DefaultMarkerPath => AppPaths.Combine(MarkerFileName);

    /// <summary>Where the marker lives.</summary>
    public string MarkerPath => _markerPath;

    /// <inheritdoc />
    public bool IsDone => File.Exists(_markerPath);

    /// <inheritdoc />
    public void MarkDone(StorageCleanupDryRunSummary summary)
    {
        try
        {
            // GetDirectoryName returns null only for a root or empty path; the marker path always
            // comes from a file name combined with a folder, so it has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
            // The marker counts as done as soon as the file exists, so a partly written summary
            // still skips the next dry run.
            File.WriteAllText(_markerPath, JsonSerializer.Serialize(summary));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Non-fatal: the dry run just won't be skipped next time.
            _logger.LogWarning(ex, "Could not record the storage cleanup dry run at {Path}; the next run is a dry run again", _markerPath);
        }
    }

    /// <summary>
    /// Builds the cleanup's dry-run marker beside the same local database the
    /// factory opens, so each database directory keeps its own marker.
    /// </summary>
    public static FileStorageCleanupDryRun Create(IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILogger<FileStorageCleanupDryRun>>();
        string? connectionString = null;
        try
        {
            // GetService rather than GetRequiredService: with no factory registered, the
            // connection string stays null and the default folder is used.
            var factory = services.GetService<IDbContextFactory<LocalDbContext>>();
            if (factory != null)
            {
                // The context is opened only to read its connection string and is disposed
                // straight away.
                using var context = factory.CreateDbContext();
                connectionString = context.Database.GetConnectionString();
            }
        }
        catch (Exception ex)
        {
            // Could not reach the database to learn where it lives; the marker falls back to
            // the default folder.
            logger.LogWarning(ex, "Could not read the local database location; the storage cleanup marker goes in the default folder");
        }

        return new FileStorageCleanupDryRun(MarkerPathNextTo(connectionString), logger);
    }

    /// <summary>
    /// Where the marker is written for a database connection string, or
    /// <see cref="DefaultMarkerPath"/> when there's no database to sit beside (no string, or an
    /// in-memory / relative one).
    /// </summary>
    internal static string MarkerPathNextTo(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return DefaultMarkerPath;
        }

        try
        {
            // An unparseable connection string throws ArgumentException, which falls through to
            // the default path.
            var dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
            // An in-memory or relative data source has no fixed folder, so the default directory
            // is used instead. For example, "Data Source=C:\data\local.db" gives
            // C:\data\storage-cleanup-dry-run.json.
            if (!string.IsNullOrWhiteSpace(dataSource) && Path.IsPathFullyQualified(dataSource))
            {
                var directory = Path.GetDirectoryName(dataSource);
                // A bare root such as "C:\" has no parent directory, so it also falls back to the
                // default.
                if (!string.IsNullOrEmpty(directory))
                {
                    return Path.Combine(directory, MarkerFileName);
                }
            }
        }
        catch (ArgumentException)
        {
        }

        return DefaultMarkerPath;
    }
}
