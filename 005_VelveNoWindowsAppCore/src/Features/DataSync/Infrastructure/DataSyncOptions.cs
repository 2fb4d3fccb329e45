using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Caching.Memory;
using Polly;
using VelveNo.WindowsApp.Core.Features.DataSync.Application;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Http;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Persistence;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Storage;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;

/// <summary>
/// Configuration options for data synchronization
/// </summary>
public sealed class DataSyncOptions
{
    public const string SectionName = "DataSync";

    [Required]
    public string ApiBaseAddress { get; set; } = string.Empty;

    /// <summary>Multipart chunk size in bytes.</summary>
    [Range(1024, int.MaxValue)]
    public int ChunkSizeBytes { get; set; } = 8 * 1024 * 1024;

    /// <summary>Where per-upload session records are persisted.</summary>
    public string UploadSessionDirectory { get; set; } = AppPaths.Combine("upload-sessions");

    /// <summary>Per-part PUT attempts before the upload attempt fails.</summary>
    [Range(1, 50)]
    public int MaxBlockRetries { get; set; } = 3;

    [Range(1, 60)]
    public int QuotaCacheDurationMinutes { get; set; } = 5;

    [Range(1, 10)]
    public int MaxRetryCount { get; set; } = 3;

    [Range(1, 50)]
    public int FinalizeMaxRetryCount { get; set; } = 8;

    [Range(60, 3600)]
    public int LeaseDurationSeconds { get; set; } = 900;

    /// <summary>Upper bound for transient-failure retry delay.</summary>
    [Range(10, 600)]
    public int MaxBackoffSeconds { get; set; } = 120;

    /// <summary>Transient retry floor for network, 429, and 5xx failures.</summary>
    [Range(1, 600)]
    public int TransientRetryMinSeconds { get; set; } = 15;

    /// <summary>Transient retry ceiling.</summary>
    [Range(1, 240)]
    public int TransientRetryMaxMinutes { get; set; } = 30;

    /// <summary>Expired sign-in recovery interval.</summary>
    [Range(1, 240)]
    public int AuthRetryDelayMinutes { get; set; } = 10;

    [Range(1, 1440)]
    public int ReplanSweepIntervalMinutes { get; set; } = 30;

    /// <summary>Age after which a HardFailed upload is re-planned into a fresh attempt.</summary>
    [Range(5, 10080)]
    public int ReplanFailedAfterMinutes { get; set; } = 60;

    /// <summary>Succeeded outbox rows older than this are pruned.</summary>
    [Range(1, 3650)]
    public int PruneSucceededAfterDays { get; set; } = 30;

    /// <summary>In-process concurrency cap for multipart upload parts.</summary>
    [Range(1, 8)]
    public int MaxParallelUploadParts { get; set; } = 3;

    [Range(30, 1440)]
    public int MaxUploadHoldMinutes { get; set; } = 150;

    /// <summary>When true, the data-sync outbox worker runs in the background.</summary>
    public bool EnableBackgroundWorker { get; set; } = true;

    [Range(1, 300)]
    public int WorkerPollIntervalSeconds { get; set; } = 10;
}

public static class DataSyncServiceConfiguration
{
    /// <inheritdoc cref="AddDataSyncServices(IServiceCollection, IConfiguration, Action{IServiceProvider, HttpClient}?)"/>
    public static IServiceCollection AddDataSyncServices(
        this IServiceCollection services,
        IConfiguration configuration)
        => services.AddDataSyncServices(configuration, configureHttpClient: null);

    /// <summary>
    /// Registers the data sync services and the upload pipeline.
    /// configureHttpClient, when given, is passed on to the data sync HttpClient registrations.
    /// </summary>
    public static IServiceCollection AddDataSyncServices(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<IServiceProvider, HttpClient>? configureHttpClient)
    {
        services.AddOptions<DataSyncOptions>()
            .Configure(options =>
            {
                // Binding runs before the fallback, so an empty or missing configured value is
                // replaced rather than rejected by [Required].
                configuration.GetSection(DataSyncOptions.SectionName).Bind(options);

                // Fallback to default API base URL if not configured
                if (string.IsNullOrEmpty(options.ApiBaseAddress))
                {
                    // Applied only when the bound value is null or empty; any configured address
                    // wins.
                    options.ApiBaseAddress = "https://api.scoreboard.example";
                }
            })
            .ValidateDataAnnotations()
            .ValidateOnStart();

        // Repositories are scoped, so singletons must not take them directly.
        services.AddScoped<IMatchRepository, MatchRepository>();
        services.AddScoped<IOutboxRepository, OutboxRepository>();

        services.AddSingleton<ISyncOwner, CurrentUserSyncOwner>();

        // Scoped because it follows the scoped registrations it sits with; consumers must be
        // scoped or resolve it per scope.
        services.AddScoped<Domain.Ports.ICloudStoragePreference, CloudStoragePreference>();

        services.AddDataSyncHttpClients(configuration, configureHttpClient);

        // Dedicated client for presigned PUTs with a long timeout
        services.AddHttpClient("MediaUpload", c => c.Timeout = TimeSpan.FromMinutes(10));
        services.AddSingleton<IUploadGateway, HttpUploadGateway>();
        services.AddSingleton<IUploadSessionStore, UploadSessionStore>();
        // TryAdd keeps any UploadedPartMemory registered earlier.
        services.TryAddSingleton<UploadedPartMemory>();
        services.AddScoped<IBlobStorage, S3MultipartUploadAdapter>();

        services.AddMemoryCache();

        return services;
    }
}
