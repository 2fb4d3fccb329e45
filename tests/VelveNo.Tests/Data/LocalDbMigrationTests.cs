/*
 * Checks that the EF Core migrations of the local SQLite store end at the same schema the model
 * creates directly. It checks this from an empty file and from a file stopped at the
 * DataSyncProductionReady migration, and checks that rows written around the migration read back.
 * Each test writes its files into a temporary folder owned by its own test instance. Schema
 * flattens each file's columns, indexes and foreign keys into a set of strings, and ModelSchema
 * builds the reference file with EnsureCreated so the two sets can be compared.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.Tests.Data;

public sealed class LocalDbMigrationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and files of the
    /// same name never collide.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velveno-db-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Pooling=False lets a closed connection release its file, so Dispose can delete the folder
    /// afterwards.
    /// </summary>
    private string Db(string name) => $"Data Source={Path.Combine(_dir, name)};Pooling=False";

    private static LocalDbContext Open(string cs) =>
        new(new DbContextOptionsBuilder<LocalDbContext>().UseSqlite(cs).Options);

    // Columns, indexes and foreign keys of every table, order-free, to compare a migrated file with the model.
    private static HashSet<string> Schema(string cs)
    {
        using var c = new SqliteConnection(cs);
        c.Open();
        var rows = new HashSet<string>();
        using var cmd = c.CreateCommand();
        // Each UNION ALL arm yields seven columns, padding with NULL, so one reader walks column,
        // index and foreign-key rows alike; notnull and unique are quoted because they are SQL
        // keywords.
        cmd.CommandText = """
            SELECT m.name, 'col', p.name, p.type, p."notnull", p.dflt_value, p.pk FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table'
            UNION ALL SELECT m.name, 'idx', p.name, p."unique", p.partial, NULL, NULL FROM sqlite_master m, pragma_index_list(m.name) p WHERE m.type = 'table'
            UNION ALL SELECT m.name, 'fk', p."from", p."table", p."to", p.on_delete, NULL FROM sqlite_master m, pragma_foreign_key_list(m.name) p WHERE m.type = 'table'
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var v = new object[r.FieldCount];
            r.GetValues(v);
            // A row joins to a string such as "T|col|Name|TEXT|1||0", where a NULL default becomes
            // an empty field. Tables starting with __EF, such as the migrations history, are left
            // out because EnsureCreated does not create them.
            if (!((string)v[0]).StartsWith("__EF")) rows.Add(string.Join("|", v));
        }
        return rows;
    }

    private HashSet<string> ModelSchema()
    {
        // The context is disposed before Schema opens its own connection; EnsureCreated builds the
        // tables from the model alone, without running migrations.
        using (var db = Open(Db("model.db"))) db.Database.EnsureCreated();
        return Schema(Db("model.db"));
    }

    [Fact]
    public async Task EmptyFile_MigratesToCurrentModel_AndUserAndQueueRowsRoundTrip()
    {
        var cs = Db("empty.db");
        // Optional fields carry non-default values, so reading them back proves their columns
        // exist and map.
        var user = new LocalUser
        {
            UserGuid = Guid.NewGuid(), FirebaseUid = "fb-1", Username = "ana", LastMatchSyncCursor = "c42",
            LastOnlineAuthAtUtc = new DateTimeOffset(2025, 5, 1, 8, 0, 0, TimeSpan.Zero), OfflineSessionProof = [1, 2, 3],
        };
        await using (var db = Open(cs))
        {
            await db.Database.MigrateAsync(); // throws if the migrations lag behind the model
            // No model change may remain beyond the last migration's snapshot.
            Assert.False(db.Database.HasPendingModelChanges());
            db.Users.Add(user);
            // Saved before the queue row is built, so user.Id holds the stored key that
            // OwnerLocalUserId points at.
            await db.SaveChangesAsync();
            db.SyncQueue.Add(new LocalSyncOperation
            {
                Id = Guid.NewGuid(), Type = "match", Payload = "{}", Status = "Pending", CreatedAt = DateTime.UtcNow,
                NextAttemptAt = new DateTime(2025, 5, 1, 9, 0, 0, DateTimeKind.Utc), LeaseOwner = "w1", OwnerLocalUserId = user.Id,
            });
            await db.SaveChangesAsync();
        }
        Assert.Equal(ModelSchema(), Schema(cs));

        // A fresh context reads from the file rather than from the first context's tracked
        // entities.
        await using (var db = Open(cs))
        {
            var u = await db.Users.SingleAsync(x => x.FirebaseUid == "fb-1");
            Assert.Equal((user.UserGuid, "c42", user.LastOnlineAuthAtUtc), (u.UserGuid, u.LastMatchSyncCursor, u.LastOnlineAuthAtUtc));
            Assert.Equal(new byte[] { 1, 2, 3 }, u.OfflineSessionProof);
            var op = await db.SyncQueue.SingleAsync(o => o.OwnerLocalUserId == u.Id);
            Assert.Equal(("match", "Pending", "w1"), (op.Type, op.Status, op.LeaseOwner));
            Assert.Equal(new DateTime(2025, 5, 1, 9, 0, 0, DateTimeKind.Utc), op.NextAttemptAt);
        }
    }

    [Fact]
    public async Task DatabaseAtDataSyncProductionReady_MigratesForward_KeepingItsRows()
    {
        var cs = Db("old.db");
        await using (var db = Open(cs))
        {
            // IMigrator applies migrations only up to the named one, leaving the file at that
            // older schema.
            await db.GetService<IMigrator>().MigrateAsync("DataSyncProductionReady");
            var userGuid = Guid.NewGuid();
            // Raw SQL writes against the tables as they stand at that migration; the {0}-style
            // placeholders become parameters.
            await db.Database.ExecuteSqlRawAsync("INSERT INTO LocalUsers (UserGuid, Username) VALUES ({0}, {1})", userGuid, "old");
            // LocalUserId 1 refers to the user inserted just before, the first row in an empty
            // table.
            await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO LocalMatches (MatchGuid, LocalUserId, StartTime, IsDataUploaded, IsRecordSynced, RawVideoFilePath) VALUES ({0}, 1, {1}, 0, 0, {2})",
                Guid.NewGuid(), DateTime.UtcNow, "C:/old.mp4");
            // The doubled braces keep the placeholder formatting from reading them, so the stored
            // payload is {}.
            await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO SyncQueue (Id, Type, Payload, Status, RetryCount, LeaseOwner) VALUES ({0}, 'match', '{{}}', 'Pending', 2, 'w0')", Guid.NewGuid());
        }

        await using (var db = Open(cs))
        {
            await db.Database.MigrateAsync();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            Assert.Equal("old", (await db.Users.SingleAsync()).Username);
            Assert.Equal(1, await db.Matches.CountAsync());
            var op = await db.SyncQueue.SingleAsync();
            // The owner, not set on the old row, must come out null after the forward migration;
            // the cast makes the tuple types match.
            Assert.Equal((2, "w0", (int?)null), (op.RetryCount, op.LeaseOwner, op.OwnerLocalUserId));
        }
        // The upgraded file must also end at the model's schema.
        Assert.Equal(ModelSchema(), Schema(cs));
    }
}
