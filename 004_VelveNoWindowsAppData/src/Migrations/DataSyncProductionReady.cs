/*
 * Up adds lease and next-attempt columns to SyncQueue with indexes over them, makes
 * LocalMatches.MatchGuid unique and an alternate key, and then links the MatchGuid columns of
 * LocalAnalysisSummary, LocalEngagements and LocalMatchFiles to it with cascading foreign keys.
 * Down undoes these steps in reverse dependency order, removing the foreign keys before the key
 * they point to.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace VelveNo.WindowsApp.Data.Migrations
{
    /// <inheritdoc />
    public partial class DataSyncProductionReady : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three new columns are nullable, so rows already in SyncQueue get null and no
            // default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "LeaseOwner",
                table: "SyncQueue",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "LeaseUntil",
                table: "SyncQueue",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "NextAttemptAt",
                table: "SyncQueue",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_LeaseUntil",
                table: "SyncQueue",
                column: "LeaseUntil");

            // This is a partial index that holds only rows whose Status is 'Pending', matching the
            // filter in the target model; SQLite uses it only for queries that also constrain
            // Status to 'Pending'.
            migrationBuilder.CreateIndex(
                name: "IX_SyncQueue_Status_NextAttempt",
                table: "SyncQueue",
                columns: new[] { "Status", "NextAttemptAt" },
                filter: "Status = 'Pending'");

            // IF NOT EXISTS lets this statement succeed when an index with this name is already
            // present, instead of failing the migration.
            migrationBuilder.Sql(@"
                CREATE UNIQUE INDEX IF NOT EXISTS 'IX_LocalMatches_MatchGuid_Unique'
                ON 'LocalMatches' ('MatchGuid');
            ");

            // The unique constraint must exist before the foreign keys below, because they use
            // LocalMatches.MatchGuid as their principal column.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_LocalMatches_MatchGuid",
                table: "LocalMatches",
                column: "MatchGuid");

            // With cascade, deleting a LocalMatches row also deletes every row in this table that
            // has the same MatchGuid; the next two foreign keys do the same for engagements and
            // match files.
            migrationBuilder.AddForeignKey(
                name: "FK_LocalAnalysisSummary_LocalMatches_MatchGuid",
                table: "LocalAnalysisSummary",
                column: "MatchGuid",
                principalTable: "LocalMatches",
                principalColumn: "MatchGuid",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_LocalEngagements_LocalMatches_MatchGuid",
                table: "LocalEngagements",
                column: "MatchGuid",
                principalTable: "LocalMatches",
                principalColumn: "MatchGuid",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_LocalMatchFiles_LocalMatches_MatchGuid",
                table: "LocalMatchFiles",
                column: "MatchGuid",
                principalTable: "LocalMatches",
                principalColumn: "MatchGuid",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first because they reference AK_LocalMatches_MatchGuid, which is
            // dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_LocalAnalysisSummary_LocalMatches_MatchGuid",
                table: "LocalAnalysisSummary");

            migrationBuilder.DropForeignKey(
                name: "FK_LocalEngagements_LocalMatches_MatchGuid",
                table: "LocalEngagements");

            migrationBuilder.DropForeignKey(
                name: "FK_LocalMatchFiles_LocalMatches_MatchGuid",
                table: "LocalMatchFiles");

            migrationBuilder.DropIndex(
                name: "IX_SyncQueue_LeaseUntil",
                table: "SyncQueue");

            migrationBuilder.DropIndex(
                name: "IX_SyncQueue_Status_NextAttempt",
                table: "SyncQueue");

            migrationBuilder.DropUniqueConstraint(
                name: "AK_LocalMatches_MatchGuid",
                table: "LocalMatches");

            migrationBuilder.DropColumn(
                name: "LeaseOwner",
                table: "SyncQueue");

            migrationBuilder.DropColumn(
                name: "LeaseUntil",
                table: "SyncQueue");

            migrationBuilder.DropColumn(
                name: "NextAttemptAt",
                table: "SyncQueue");
        }
    }
}
