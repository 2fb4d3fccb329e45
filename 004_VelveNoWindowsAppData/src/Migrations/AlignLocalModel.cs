/*
 * Moves the local SQLite schema from the prior model to the current one. Up first drops three
 * indexes and five LocalMatches columns. It then adds nullable or defaulted columns to
 * LocalMatches, SyncQueue, LocalUsers and LocalMatchFiles, switches LocalPath to NOCASE collation,
 * creates the LocalMatchFinalizations table and builds its indexes. Down undoes these steps in
 * roughly reverse order. Any data in dropped columns is gone after Up, and Down cannot bring it
 * back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelveNo.WindowsApp.Data.Migrations
{
    /// <summary>
    /// Brings the schema from <see cref="DataSyncProductionReady"/> to the current model.
    /// </summary>
    public partial class AlignLocalModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The three old indexes are dropped before any column on their tables changes. Down
            // rebuilds each of them at the end, on the same single column.
            migrationBuilder.DropIndex(
                name: "IX_SyncQueue_CreatedAt",
                table: "SyncQueue");

            migrationBuilder.DropIndex(
                name: "IX_SyncQueue_LeaseUntil",
                table: "SyncQueue");

            migrationBuilder.DropIndex(
                name: "IX_LocalMatchFiles_MatchGuid",
                table: "LocalMatchFiles");

            // Dropping these five columns discards every stored value in them. Down adds them back
            // as nullable and empty.
            migrationBuilder.DropColumn(
                name: "AnalysisLevel",
                table: "LocalMatches");

            // The old file-path and insight columns are dropped, not renamed into the new match fields.
            migrationBuilder.DropColumn(
                name: "RawVideoFilePath",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "RawVideoFile",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "InputDataFilePath",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "InputDataFile",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "AvailableInsights",
                table: "LocalMatches");

            // Every new LocalMatches text column is nullable, so rows already present stay valid
            // and read null in each.
            migrationBuilder.AddColumn<string>(
                name: "TelemetryJson",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PrivateGameCode",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ModeVariant",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ModeId",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalMatchId",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            // This column is nullable, so queue rows written before this migration have no owner.
            // It must exist before IX_SyncQueue_Owner_Status is built over it further down.
            migrationBuilder.AddColumn<int>(
                name: "OwnerLocalUserId",
                table: "SyncQueue",
                type: "INTEGER",
                nullable: true);

            // Both LocalUsers additions are nullable text, so existing users start with null in
            // each.
            migrationBuilder.AddColumn<string>(
                name: "FirebaseUid",
                table: "LocalUsers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LastMatchSyncCursor",
                table: "LocalUsers",
                type: "TEXT",
                nullable: true);

            // LocalPath stays NOT NULL but takes SQLite's NOCASE collation, which folds only ASCII
            // letters. With it, "C:\Clips\a.mp4" compares equal to "c:\clips\A.mp4". The collation
            // changes before IX_LocalMatchFiles_LocalPath is created, so the index follows the
            // same comparison.
            migrationBuilder.AlterColumn<string>(
                name: "LocalPath",
                table: "LocalMatchFiles",
                type: "TEXT",
                nullable: false,
                collation: "NOCASE",
                oldClrType: typeof(string),
                oldType: "TEXT");

            migrationBuilder.AddColumn<string>(
                name: "BlobName",
                table: "LocalMatchFiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "DurationMs",
                table: "LocalMatchFiles",
                type: "INTEGER",
                nullable: true);

            // A non-null column needs a default for rows already present. Every existing file row
            // becomes a library copy (true) and not uploaded (false, next step).
            migrationBuilder.AddColumn<bool>(
                name: "IsLibraryCopy",
                table: "LocalMatchFiles",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsUploaded",
                table: "LocalMatchFiles",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // EndedByHost is nullable, so existing matches hold null here rather than false.
            migrationBuilder.AddColumn<bool>(
                name: "EndedByHost",
                table: "LocalMatches",
                type: "INTEGER",
                nullable: true);

            // Unlike EndedByHost, IsProtected is required, so every existing match starts
            // unprotected through the false default.
            migrationBuilder.AddColumn<bool>(
                name: "IsProtected",
                table: "LocalMatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The lobby and score counts are nullable integers, so existing matches read null for
            // each.
            migrationBuilder.AddColumn<int>(
                name: "LobbyBots",
                table: "LocalMatches",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "OpposingTeamScore",
                table: "LocalMatches",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TeamScore",
                table: "LocalMatches",
                type: "INTEGER",
                nullable: true);

            // The new table is keyed by its own Id and holds three GUIDs, a text status, failure
            // fields, an attempt counter and JSON payloads. No foreign key is declared, so the
            // database does not check MatchGuid or OwnerLocalUserId against other tables.
            migrationBuilder.CreateTable(
                name: "LocalMatchFinalizations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MatchGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    RecordingGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    FailureCode = table.Column<string>(type: "TEXT", nullable: true),
                    FailureDetail = table.Column<string>(type: "TEXT", nullable: true),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    VideoPath = table.Column<string>(type: "TEXT", nullable: true),
                    ContextJson = table.Column<string>(type: "TEXT", nullable: true),
                    RecordingJson = table.Column<string>(type: "TEXT", nullable: true),
                    OwnerLocalUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // Sqlite:Autoincrement maps to SQLite AUTOINCREMENT, so an Id is not reused
                    // after its row is deleted.
                    table.PrimaryKey("PK_LocalMatchFinalizations", x => x.Id);
                });

            // OwnerLocalUserId leads this composite index, so it serves lookups by owner alone or
            // by owner plus Status, but not by Status alone.
            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_Owner_Status",
                table: "SyncQueue",
                columns: new[] { "OwnerLocalUserId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_LocalMatchFiles_LocalPath",
                table: "LocalMatchFiles",
                column: "LocalPath");

            // This unique index allows at most one finalization row per MatchGuid. A second insert
            // for the same GUID fails, so a later attempt must update the existing row instead of
            // adding one.
            migrationBuilder.CreateIndex(
                name: "IX_LocalMatchFinalizations_MatchGuid",
                table: "LocalMatchFinalizations",
                column: "MatchGuid",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table goes first. The two new indexes are dropped before the columns they cover,
            // so no index still refers to OwnerLocalUserId or LocalPath when those change.
            migrationBuilder.DropTable(
                name: "LocalMatchFinalizations");

            migrationBuilder.DropIndex(
                name: "IX_SyncQueue_Owner_Status",
                table: "SyncQueue");

            migrationBuilder.DropIndex(
                name: "IX_LocalMatchFiles_LocalPath",
                table: "LocalMatchFiles");

            // Dropping the new columns discards the owner, account and sync-cursor values written
            // since Up.
            migrationBuilder.DropColumn(
                name: "OwnerLocalUserId",
                table: "SyncQueue");

            migrationBuilder.DropColumn(
                name: "FirebaseUid",
                table: "LocalUsers");

            migrationBuilder.DropColumn(
                name: "LastMatchSyncCursor",
                table: "LocalUsers");

            migrationBuilder.DropColumn(
                name: "BlobName",
                table: "LocalMatchFiles");

            migrationBuilder.DropColumn(
                name: "DurationMs",
                table: "LocalMatchFiles");

            migrationBuilder.DropColumn(
                name: "IsLibraryCopy",
                table: "LocalMatchFiles");

            migrationBuilder.DropColumn(
                name: "IsUploaded",
                table: "LocalMatchFiles");

            migrationBuilder.DropColumn(
                name: "EndedByHost",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "IsProtected",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "LobbyBots",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "OpposingTeamScore",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "TeamScore",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "TelemetryJson",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "PrivateGameCode",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "ModeVariant",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "ModeId",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "ExternalMatchId",
                table: "LocalMatches");

            // The columns removed by Up come back nullable and empty for every row. Their earlier
            // values were lost when Up dropped them.
            migrationBuilder.AddColumn<string>(
                name: "RawVideoFilePath",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RawVideoFile",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InputDataFilePath",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InputDataFile",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AvailableInsights",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            // LocalPath returns to SQLite's default binary collation, so paths that differ only in
            // letter case compare unequal again. This runs after the NOCASE index on it was
            // dropped above.
            migrationBuilder.AlterColumn<string>(
                name: "LocalPath",
                table: "LocalMatchFiles",
                type: "TEXT",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldCollation: "NOCASE");

            // AnalysisLevel is restored as nullable text with no values.
            migrationBuilder.AddColumn<string>(
                name: "AnalysisLevel",
                table: "LocalMatches",
                type: "TEXT",
                nullable: true);

            // The three old indexes are rebuilt last, once every column they cover exists again.
            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_CreatedAt",
                table: "SyncQueue",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_LeaseUntil",
                table: "SyncQueue",
                column: "LeaseUntil");

            migrationBuilder.CreateIndex(
                name: "IX_LocalMatchFiles_MatchGuid",
                table: "LocalMatchFiles",
                column: "MatchGuid");
        }
    }
}
