using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using VelveNo.WindowsApp.Data;

#nullable disable

namespace VelveNo.WindowsApp.Data.Migrations
{
    [DbContext(typeof(LocalDbContext))]
    [Migration("20251001120000_InitialCreate")]
    partial class InitialCreate
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalAnalysisSummary", b =>
                {
                    b.Property<Guid>("MatchGuid")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("AccuracyPct")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Assists")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Deaths")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Kills")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrimaryWeapon")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("MatchGuid");

                    b.ToTable("LocalAnalysisSummary", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalEngagement", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("AccuracyPct")
                        .HasColumnType("TEXT");

                    b.Property<string>("CharacterOrClass")
                        .HasColumnType("TEXT");

                    b.Property<int>("Deaths")
                        .HasColumnType("INTEGER");

                    b.Property<int>("EndMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Kills")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("MatchGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("MetadataJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("StartMs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Weapon")
                        .HasColumnType("TEXT");

                    b.Property<string>("WeaponClass")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("MatchGuid", "StartMs")
                        .HasDatabaseName("IX_Eng_Match_Start");

                    b.HasIndex("MatchGuid", "Weapon")
                        .HasDatabaseName("IX_Eng_Match_Weapon");

                    b.HasIndex("MatchGuid", "WeaponClass")
                        .HasDatabaseName("IX_Eng_Match_WeaponClass");

                    b.HasIndex("MatchGuid", "StartMs", "EndMs")
                        .IsUnique()
                        .HasDatabaseName("IX_Eng_Match_StartMs_EndMs");

                    b.ToTable("LocalEngagements", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalEntitlementsCache", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("EncryptedData")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<Guid>("UserGuid")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("UserGuid")
                        .IsUnique()
                        .HasDatabaseName("IX_EntitlementsCache_UserGuid");

                    b.ToTable("EntitlementsCache", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalMatch", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AnalysisLevel")
                        .HasColumnType("TEXT");

                    b.Property<string>("AvailableInsights")
                        .HasColumnType("TEXT");

                    b.Property<string>("ControllerName")
                        .HasColumnType("TEXT");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("EndingSR")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FirstFrameTimestampController")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FirstFrameTimestampWgc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Game")
                        .HasColumnType("TEXT");

                    b.Property<string>("GameMode")
                        .HasColumnType("TEXT");

                    b.Property<string>("InputDataFile")
                        .HasColumnType("TEXT");

                    b.Property<string>("InputDataFilePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("InputType")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDataUploaded")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsRecordSynced")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LobbyType")
                        .HasColumnType("TEXT");

                    b.Property<int>("LocalUserId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MapName")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("MatchGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("MatchResult")
                        .HasColumnType("TEXT");

                    b.Property<string>("RawVideoFile")
                        .HasColumnType("TEXT");

                    b.Property<string>("RawVideoFilePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("RecordingSettingsJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartTime")
                        .HasColumnType("TEXT");

                    b.Property<int?>("StartingSR")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    b.HasIndex("LocalUserId");

                    b.HasIndex("UpdatedAtUtc")
                        .HasDatabaseName("IX_LocalMatches_Updated");

                    b.ToTable("LocalMatches", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalMatchFile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChecksumSha256")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("LocalPath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("MatchGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("SizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAtUtc")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    b.HasIndex("MatchGuid")
                        .HasDatabaseName("IX_LocalMatchFiles_MatchGuid");

                    b.HasIndex("MatchGuid", "Role")
                        .IsUnique()
                        .HasDatabaseName("IX_LocalMatchFiles_Match_Role");

                    b.ToTable("LocalMatchFiles", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalSettings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("UserGuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ValueJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("UserGuid", "Category", "Key")
                        .IsUnique()
                        .HasDatabaseName("IX_Settings_UserGuid_Category_Key");

                    b.ToTable("AppSettings", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalSyncOperation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CorrelationGuid")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<DateTime?>("LastAttemptAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");



                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CorrelationGuid")
                        .HasDatabaseName("IX_SyncQueue_Correlation");

                    b.HasIndex("CreatedAt")
                        .HasDatabaseName("IX_SyncQueue_CreatedAt");

                    b.HasIndex("Status", "CreatedAt")
                        .HasDatabaseName("IX_SyncQueue_Status_Created");

                    b.ToTable("SyncQueue", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CachedDisplayName")
                        .HasColumnType("TEXT");

                    b.Property<string>("CachedEmail")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeAccountId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastLogin")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("LastOnlineAuthAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("OfflineSessionProof")
                        .HasColumnType("BLOB");

                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("UserGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("Username")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("UserGuid")
                        .IsUnique();

                    b.ToTable("LocalUsers", (string)null);
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalMatch", b =>
                {
                    b.HasOne("VelveNo.WindowsApp.Data.Models.LocalUser", "LocalUser")
                        .WithMany("Matches")
                        .HasForeignKey("LocalUserId")
                        .IsRequired()
                        .HasConstraintName("FK_Match_User");

                    b.Navigation("LocalUser");
                });

            modelBuilder.Entity("VelveNo.WindowsApp.Data.Models.LocalUser", b =>
                {
                    b.Navigation("Matches");
                });
#pragma warning restore 612, 618
        }
    }
}
