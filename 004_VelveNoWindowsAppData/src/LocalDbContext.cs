/*
 * Maps the app's local entities to an EF Core model. It registers each table, runs every DateTime
 * and nullable DateTime through a UTC converter, and sets table names, unique and filtered
 * indexes, keys and SQL defaults. Matches point to users by the integer LocalUserId. Match files,
 * analysis summaries and engagements point to LocalMatch.MatchGuid, which is declared as an
 * alternate key, and they are deleted along with their match.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Design;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Data;

public class LocalDbContext : DbContext
{
    /// <summary>
    /// The provider and connection come from the caller's options, and OnConfiguring still runs
    /// afterwards to add the warning suppression.
    /// </summary>
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options) { }

    public DbSet<LocalUser> Users { get; set; }
    public DbSet<LocalMatch> Matches { get; set; }
    public DbSet<LocalSettings> Settings { get; set; }
    public DbSet<LocalEntitlementsCache> EntitlementsCache { get; set; }
    public DbSet<LocalSyncOperation> SyncQueue { get; set; }
    public DbSet<LocalMatchFile> MatchFiles { get; set; }
    public DbSet<LocalAnalysisSummary> AnalysisSummaries { get; set; }
    public DbSet<LocalEngagement> Engagements { get; set; }
    public DbSet<LocalMatchFinalization> MatchFinalizations { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
        // SQLite table rebuilds during migrations run in non-transactional mode;
        // ignore the warning EF Core emits for them.
        optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.NonTransactionalMigrationOperationWarning));
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        
        // Apply UTC conversion to all DateTime properties
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        // Nullable columns need their own registration; EF Core passes nulls through without
        // calling the converter, so only real values are normalized.
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Rename the tables to match legacy/cloud patterns if needed
        modelBuilder.Entity<LocalUser>().ToTable("LocalUsers");
        modelBuilder.Entity<LocalMatch>().ToTable("LocalMatches");
        modelBuilder.Entity<LocalSettings>().ToTable("AppSettings");

        // LocalUser: UserGuid must be unique.
        modelBuilder.Entity<LocalUser>()
            .HasIndex(u => u.UserGuid)
            .IsUnique();

        // LocalMatch -> LocalUser FK with a named constraint.
        modelBuilder.Entity<LocalMatch>()
            .HasOne(m => m.LocalUser)
            .WithMany(u => u.Matches)
            .HasForeignKey(m => m.LocalUserId)
            .HasConstraintName("FK_Match_User")
            .OnDelete(DeleteBehavior.ClientSetNull);

        // LocalSettings: unique index on (UserGuid, Category, Key).
        modelBuilder.Entity<LocalSettings>()
            .HasIndex(s => new { s.UserGuid, s.Category, s.Key })
            .IsUnique()
            .HasDatabaseName("IX_Settings_UserGuid_Category_Key");

        // LocalSettings: UpdatedAt default CURRENT_TIMESTAMP.
        modelBuilder.Entity<LocalSettings>()
            .Property(s => s.UpdatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Entitlements cache table name and unique index per user.
        modelBuilder.Entity<LocalEntitlementsCache>()
            .ToTable("EntitlementsCache")
            .HasIndex(e => e.UserGuid)
            .IsUnique()
            .HasDatabaseName("IX_EntitlementsCache_UserGuid");

        // EF Core leaves out a value equal to default(DateTime) on insert, and only then does this
        // SQL default apply; the model's initializer sets DateTime.UtcNow, so rows saved through
        // EF normally carry the client time instead.
        modelBuilder.Entity<LocalEntitlementsCache>()
            .Property(e => e.UpdatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Sync queue table name.
        modelBuilder.Entity<LocalSyncOperation>()
            .ToTable("SyncQueue");

        modelBuilder.Entity<LocalSyncOperation>()
            .Property(s => s.CreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Optimized index for the sync scanner and owner scoping.
        modelBuilder.Entity<LocalSyncOperation>()
            .HasIndex(s => new { s.Status, s.NextAttemptAt })
            .HasDatabaseName("IX_SyncQueue_Status_NextAttempt")
            .HasFilter("Status = 'Pending'");

        // Unlike the Pending-only filtered index above, this one covers every status and leads
        // with the owner, so per-owner lookups can seek on it; the filter above is raw SQL and
        // only helps queries that compare Status with the exact text 'Pending'.
        modelBuilder.Entity<LocalSyncOperation>()
            .HasIndex(s => new { s.OwnerLocalUserId, s.Status })
            .HasDatabaseName("IX_SyncQueue_Owner_Status");

        // Local match-file ledger.
        modelBuilder.Entity<LocalMatchFile>()
            .ToTable("LocalMatchFiles");

        modelBuilder.Entity<LocalMatchFile>().HasKey(mf => mf.Id);

        // With a sentinel of true, EF Core treats true as unset and leaves the column out on
        // insert, so the database default supplies true, while false is written explicitly;
        // without this, false would be the sentinel and a new row could never be stored as false.
        modelBuilder.Entity<LocalMatchFile>()
            .Property(mf => mf.IsLibraryCopy)
            .HasDefaultValue(true)
            .HasSentinel(true);

        // Allows one file per role in each match; saving a second row with the same MatchGuid and
        // Role fails with a unique constraint error.
        modelBuilder.Entity<LocalMatchFile>()
            .HasIndex(mf => new { mf.MatchGuid, mf.Role })
            .IsUnique()
            .HasDatabaseName("IX_LocalMatchFiles_Match_Role");

        // Comparisons on LocalPath ignore case (SQLite NOCASE folds ASCII letters only), so paths
        // that differ only in letter case match, and the non-unique index below uses the same
        // collation.
        modelBuilder.Entity<LocalMatchFile>()
            .Property(mf => mf.LocalPath)
            .UseCollation("NOCASE");

        modelBuilder.Entity<LocalMatchFile>()
            .HasIndex(mf => mf.LocalPath)
            .HasDatabaseName("IX_LocalMatchFiles_LocalPath");

        modelBuilder.Entity<LocalMatchFile>()
            .Property(mf => mf.CreatedAtUtc)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        modelBuilder.Entity<LocalMatchFile>()
            .Property(mf => mf.UpdatedAtUtc)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Has no navigation on either side; the FK targets LocalMatch.MatchGuid rather than Id, so
        // deleting a match deletes its file rows.
        modelBuilder.Entity<LocalMatchFile>()
            .HasOne<LocalMatch>()
            .WithMany()
            .HasForeignKey(mf => mf.MatchGuid)
            .HasPrincipalKey(m => m.MatchGuid)
            .OnDelete(DeleteBehavior.Cascade);

        // Precomputed upload-list summary row, keyed by MatchGuid. Parent is
        // LocalMatch.MatchGuid with cascade delete.
        modelBuilder.Entity<LocalAnalysisSummary>()
            .ToTable("LocalAnalysisSummary");

        // MatchGuid is both the primary key and the foreign key, so a match has at most one
        // summary row even though the mapping below uses WithMany.
        modelBuilder.Entity<LocalAnalysisSummary>().HasKey(las => las.MatchGuid);

        modelBuilder.Entity<LocalAnalysisSummary>()
            .Property(las => las.UpdatedAtUtc)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        modelBuilder.Entity<LocalAnalysisSummary>()
            .HasOne<LocalMatch>()
            .WithMany()
            .HasForeignKey(s => s.MatchGuid)
            .HasPrincipalKey(m => m.MatchGuid)
            .OnDelete(DeleteBehavior.Cascade);

        // Kill engagement windows. Parent is LocalMatch.MatchGuid with
        // cascade delete.
        modelBuilder.Entity<LocalEngagement>()
            .ToTable("LocalEngagements");

        modelBuilder.Entity<LocalEngagement>().HasKey(e => e.Id);

        // At most one engagement per (MatchGuid, StartMs, EndMs).
        modelBuilder.Entity<LocalEngagement>()
            .HasIndex(e => new { e.MatchGuid, e.StartMs, e.EndMs })
            .IsUnique()
            .HasDatabaseName("IX_Eng_Match_StartMs_EndMs");

        modelBuilder.Entity<LocalEngagement>()
            .HasIndex(e => new { e.MatchGuid, e.StartMs })
            .HasDatabaseName("IX_Eng_Match_Start");

        // These indexes lead with MatchGuid, so they serve queries within one match that filter or
        // group by weapon class or weapon; a query on the second column alone cannot seek on them.
        modelBuilder.Entity<LocalEngagement>()
            .HasIndex(e => new { e.MatchGuid, e.WeaponClass })
            .HasDatabaseName("IX_Eng_Match_WeaponClass");

        modelBuilder.Entity<LocalEngagement>()
            .HasIndex(e => new { e.MatchGuid, e.Weapon })
            .HasDatabaseName("IX_Eng_Match_Weapon");

        modelBuilder.Entity<LocalEngagement>()
            .HasOne<LocalMatch>()
            .WithMany()
            .HasForeignKey(e => e.MatchGuid)
            .HasPrincipalKey(m => m.MatchGuid)
            .OnDelete(DeleteBehavior.Cascade);

        // LocalMatch: MatchGuid is the principal key for the child tables above.
        modelBuilder.Entity<LocalMatch>()
            .HasAlternateKey(m => m.MatchGuid)
            .HasName("AK_LocalMatches_MatchGuid");

        modelBuilder.Entity<LocalMatch>()
            .HasIndex(m => m.UpdatedAtUtc)
            .HasDatabaseName("IX_LocalMatches_Updated");

        // LocalMatch gives UpdatedAtUtc no initializer, so a new row left at default(DateTime)
        // gets CURRENT_TIMESTAMP from SQLite on insert and EF Core reads it back; later saves do
        // not refresh it.
        modelBuilder.Entity<LocalMatch>()
            .Property(m => m.UpdatedAtUtc)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        modelBuilder.Entity<LocalSyncOperation>()
            .HasIndex(s => new { s.Status, s.CreatedAt })
            .HasDatabaseName("IX_SyncQueue_Status_Created");

        modelBuilder.Entity<LocalSyncOperation>()
            .HasIndex(s => s.CorrelationGuid)
            .HasDatabaseName("IX_SyncQueue_Correlation");

        // Match finalization intents, one row per MatchGuid.
        modelBuilder.Entity<LocalMatchFinalization>()
            .ToTable("LocalMatchFinalizations");

        modelBuilder.Entity<LocalMatchFinalization>().HasKey(f => f.Id);

        // Rows are keyed by Id, but this index keeps one per match: a second finalization with the
        // same MatchGuid fails on insert, so an existing row has to be updated instead.
        modelBuilder.Entity<LocalMatchFinalization>()
            .HasIndex(f => f.MatchGuid)
            .IsUnique()
            .HasDatabaseName("IX_LocalMatchFinalizations_MatchGuid");

        // Bare DEFAULT CURRENT_TIMESTAMP is UTC in SQLite. UpdatedAtUtc also
        // defaults to that expression.
        modelBuilder.Entity<LocalMatchFinalization>()
            .Property(f => f.CreatedAtUtc)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        modelBuilder.Entity<LocalMatchFinalization>()
            .Property(f => f.UpdatedAtUtc)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");
    }
}

public class LocalDbContextFactory : IDesignTimeDbContextFactory<LocalDbContext>
{
    /// <summary>
    /// Used by EF Core tools such as migrations; args are ignored, and the relative file path
    /// resolves against the tool's working directory.
    /// </summary>
    public LocalDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<LocalDbContext>();
        // Default design-time DB
        optionsBuilder.UseSqlite("Data Source=LocalDev.db");

        return new LocalDbContext(optionsBuilder.Options);
    }
}

/// <summary>
/// On write, only Local values are shifted to UTC, while Utc and Unspecified values pass unchanged;
/// on read, the stored clock time is stamped Utc without shifting.
/// </summary>
public sealed class UtcDateTimeConverter : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>
{
    /// <summary>
    /// Example at UTC+2: 10:00 Local is stored as 08:00 and read back as 08:00 Utc, while 10:00
    /// Unspecified is stored as 10:00 and read back as 10:00 Utc, so Unspecified values are taken
    /// to be UTC already.
    /// </summary>
    public UtcDateTimeConverter() : base(
        v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : v,
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
    { }
}
