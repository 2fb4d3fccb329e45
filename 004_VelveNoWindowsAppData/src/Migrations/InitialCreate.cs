using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelveNo.WindowsApp.Data.Migrations
{
    /// <summary>
    /// Baseline: the tables as they stood before <see cref="DataSyncProductionReady"/>, so that an
    /// empty database can take the whole chain.
    /// </summary>
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Settings are one row per (UserGuid, Category, Key), enforced by
            // IX_Settings_UserGuid_Category_Key rather than the key. UserGuid is declared string
            // here, not Guid as in the other tables. The CURRENT_TIMESTAMP defaults fill a column
            // only when an insert leaves it out.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UserGuid = table.Column<string>(type: "TEXT", nullable: false),
                    ValueJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // At most one cache row per user, enforced by the unique index on UserGuid, so a
            // refresh has to update the existing row.
            migrationBuilder.CreateTable(
                name: "EntitlementsCache",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EncryptedData = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UserGuid = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntitlementsCache", x => x.Id);
                });

            // Keyed by MatchGuid itself, so a match has at most one summary. No foreign key is
            // declared, so the database does not check that the match exists.
            migrationBuilder.CreateTable(
                name: "LocalAnalysisSummary",
                columns: table => new
                {
                    MatchGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccuracyPct = table.Column<decimal>(type: "TEXT", nullable: true),
                    Assists = table.Column<int>(type: "INTEGER", nullable: true),
                    Deaths = table.Column<int>(type: "INTEGER", nullable: true),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    Kills = table.Column<int>(type: "INTEGER", nullable: true),
                    PrimaryWeapon = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalAnalysisSummary", x => x.MatchGuid);
                });

            // StartMs and EndMs are int milliseconds, so offsets top out at 2,147,483,647 ms,
            // about 24.8 days.
            migrationBuilder.CreateTable(
                name: "LocalEngagements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccuracyPct = table.Column<decimal>(type: "TEXT", nullable: true),
                    CharacterOrClass = table.Column<string>(type: "TEXT", nullable: true),
                    Deaths = table.Column<int>(type: "INTEGER", nullable: false),
                    EndMs = table.Column<int>(type: "INTEGER", nullable: false),
                    Kills = table.Column<int>(type: "INTEGER", nullable: false),
                    MatchGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    MetadataJson = table.Column<string>(type: "TEXT", nullable: true),
                    StartMs = table.Column<int>(type: "INTEGER", nullable: false),
                    Weapon = table.Column<string>(type: "TEXT", nullable: true),
                    WeaponClass = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalEngagements", x => x.Id);
                });

            // A match has at most one file per Role, enforced by IX_LocalMatchFiles_Match_Role.
            migrationBuilder.CreateTable(
                name: "LocalMatchFiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ChecksumSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    LocalPath = table.Column<string>(type: "TEXT", nullable: false),
                    MatchGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalMatchFiles", x => x.Id);
                });

            // Id is the local key that LocalMatches points at. UserGuid is the cloud identity and
            // is unique per machine.
            migrationBuilder.CreateTable(
                name: "LocalUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CachedDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    CachedEmail = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    HomeAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    LastLogin = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastOnlineAuthAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    OfflineSessionProof = table.Column<byte[]>(type: "BLOB", nullable: true),
                    TenantId = table.Column<string>(type: "TEXT", nullable: true),
                    UserGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalUsers", x => x.Id);
                });

            // Id is a Guid with no autoincrement, so every enqueue must assign it. Status and Type
            // are free text and carry no check constraint.
            migrationBuilder.CreateTable(
                name: "SyncQueue",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CorrelationGuid = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    LastAttemptAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncQueue", x => x.Id);
                });

            // Created after LocalUsers because its foreign key names that table.
            migrationBuilder.CreateTable(
                name: "LocalMatches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocalUserId = table.Column<int>(type: "INTEGER", nullable: false),
                    AnalysisLevel = table.Column<string>(type: "TEXT", nullable: true),
                    AvailableInsights = table.Column<string>(type: "TEXT", nullable: true),
                    ControllerName = table.Column<string>(type: "TEXT", nullable: true),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    EndingSR = table.Column<int>(type: "INTEGER", nullable: true),
                    FirstFrameTimestampController = table.Column<long>(type: "INTEGER", nullable: true),
                    FirstFrameTimestampWgc = table.Column<long>(type: "INTEGER", nullable: true),
                    Game = table.Column<string>(type: "TEXT", nullable: true),
                    GameMode = table.Column<string>(type: "TEXT", nullable: true),
                    InputDataFile = table.Column<string>(type: "TEXT", nullable: true),
                    InputDataFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    InputType = table.Column<string>(type: "TEXT", nullable: true),
                    IsDataUploaded = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsRecordSynced = table.Column<bool>(type: "INTEGER", nullable: false),
                    LobbyType = table.Column<string>(type: "TEXT", nullable: true),
                    MapName = table.Column<string>(type: "TEXT", nullable: true),
                    MatchGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    MatchResult = table.Column<string>(type: "TEXT", nullable: true),
                    RawVideoFile = table.Column<string>(type: "TEXT", nullable: true),
                    RawVideoFilePath = table.Column<string>(type: "TEXT", nullable: true),
                    RecordingSettingsJson = table.Column<string>(type: "TEXT", nullable: true),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartingSR = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalMatches", x => x.Id);
                    // No delete action is given, so while SQLite enforces foreign keys, deleting a
                    // user who still has matches is refused.
                    table.ForeignKey(
                        name: "FK_Match_User",
                        column: x => x.LocalUserId,
                        principalTable: "LocalUsers",
                        principalColumn: "Id");
                });

            // A second write of the same setting must update the row; a plain insert fails on this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_Settings_UserGuid_Category_Key",
                table: "AppSettings",
                columns: new[] { "UserGuid", "Category", "Key" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntitlementsCache_UserGuid",
                table: "EntitlementsCache",
                column: "UserGuid",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Eng_Match_Start",
                table: "LocalEngagements",
                columns: new[] { "MatchGuid", "StartMs" });

            // The same match cannot hold two engagements with identical StartMs and EndMs, so
            // re-importing a match must replace its rows rather than append them.
            migrationBuilder.CreateIndex(
                name: "IX_Eng_Match_StartMs_EndMs",
                table: "LocalEngagements",
                columns: new[] { "MatchGuid", "StartMs", "EndMs" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Eng_Match_Weapon",
                table: "LocalEngagements",
                columns: new[] { "MatchGuid", "Weapon" });

            migrationBuilder.CreateIndex(
                name: "IX_Eng_Match_WeaponClass",
                table: "LocalEngagements",
                columns: new[] { "MatchGuid", "WeaponClass" });

            migrationBuilder.CreateIndex(
                name: "IX_LocalMatches_LocalUserId",
                table: "LocalMatches",
                column: "LocalUserId");

            // Serves queries that filter or sort matches by UpdatedAtUtc.
            migrationBuilder.CreateIndex(
                name: "IX_LocalMatches_Updated",
                table: "LocalMatches",
                column: "UpdatedAtUtc");

            migrationBuilder.CreateIndex(
                name: "IX_LocalMatchFiles_Match_Role",
                table: "LocalMatchFiles",
                columns: new[] { "MatchGuid", "Role" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LocalMatchFiles_MatchGuid",
                table: "LocalMatchFiles",
                column: "MatchGuid");

            migrationBuilder.CreateIndex(
                name: "IX_LocalUsers_UserGuid",
                table: "LocalUsers",
                column: "UserGuid",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_Correlation",
                table: "SyncQueue",
                column: "CorrelationGuid");

            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_CreatedAt",
                table: "SyncQueue",
                column: "CreatedAt");

            // Lets a lookup by Status return rows already in CreatedAt order.
            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_Status_Created",
                table: "SyncQueue",
                columns: new[] { "Status", "CreatedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "EntitlementsCache");

            migrationBuilder.DropTable(
                name: "LocalAnalysisSummary");

            migrationBuilder.DropTable(
                name: "LocalEngagements");

            migrationBuilder.DropTable(
                name: "LocalMatches");

            migrationBuilder.DropTable(
                name: "LocalMatchFiles");

            migrationBuilder.DropTable(
                name: "SyncQueue");

            // Dropped last: LocalMatches references this table, so it has to go after
            // LocalMatches.
            migrationBuilder.DropTable(
                name: "LocalUsers");
        }
    }
}
