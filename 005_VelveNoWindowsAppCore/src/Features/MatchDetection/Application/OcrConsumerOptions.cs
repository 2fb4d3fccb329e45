using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Configuration options for the OCR consumer service.
/// </summary>
public sealed record OcrConsumerOptions
{
    /// <summary>
    /// Maximum number of OCR operations that can run concurrently.
    /// Default: 2
    /// </summary>
    [Range(1, 8)]
    public int MaxParallelism { get; init; } = 2;
    
    /// <summary>
    /// Maximum number of pending OCR jobs in the queue.
    /// When full, the oldest jobs are dropped if DropOldestOnQueueFull is true.
    /// Default: 10
    /// </summary>
    [Range(1, 100)]
    public int QueueDepth { get; init; } = 10;
    
    /// <summary>
    /// How long detection results are kept before being considered expired.
    /// Default: 5 seconds
    /// </summary>
    public TimeSpan DetectionRetentionWindow { get; init; } = TimeSpan.FromSeconds(5);
    
    /// <summary>
    /// Whether to reuse OCR results for unchanged crops to save CPU.
    /// Default: true
    /// </summary>
    public bool ReuseUnchangedCrops { get; init; } = true;
    
    /// <summary>
    /// How often to check if we're meeting the target FPS.
    /// Default: 10 seconds
    /// </summary>
    public TimeSpan DegradationCheckInterval { get; init; } = TimeSpan.FromSeconds(10);
    
    /// <summary>
    /// Minimum FPS ratio before we start degrading quality.
    /// If actual FPS falls below TargetFps * this ratio, we enter degraded mode.
    /// Default: 0.8 (80% of target)
    /// </summary>
    [Range(0.1, 1.0)]
    public double DegradationFpsThresholdRatio { get; init; } = 0.8;
    
    /// <summary>
    /// Number of frames to use for calculating actual FPS.
    /// Default: 20
    /// </summary>
    [Range(5, 100)]
    public int DegradationSampleWindow { get; init; } = 20;
    
    /// <summary>
    /// If true, drop oldest jobs when queue is full.
    /// If false, drop newest jobs when queue is full.
    /// Default: true
    /// </summary>
    public bool DropOldestOnQueueFull { get; init; } = true;
    
    /// <summary>
    /// How often to run cleanup of expired detections and old data.
    /// Default: 30 seconds
    /// </summary>
    public TimeSpan CleanupInterval { get; init; } = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Rate limit for frame drop warnings (warnings per minute).
    /// Set to 0 to disable warnings.
    /// Default: 10
    /// </summary>
    [Range(0, 100)]
    public int FrameDropWarningRateLimit { get; init; } = 10;
    
    /// <summary>
    /// OCR sampling rate for lobby phase in milliseconds.
    /// If null, uses the calculated NormalSamplingMs.
    /// Default: null (use calculated)
    /// </summary>
    public int? LobbySamplingMs { get; init; } = null;
    
    /// <summary>
    /// OCR sampling rate for pre-match phase in milliseconds.
    /// If null, uses the calculated SamplingMs.
    /// Default: null (use calculated)
    /// </summary>
    public int? PreMatchSamplingMs { get; init; } = null;
    
    /// <summary>
    /// OCR sampling rate for in-match phase in milliseconds.
    /// If null, uses the calculated SamplingMs.
    /// Default: null (use calculated)
    /// </summary>
    public int? InMatchSamplingMs { get; init; } = null;
    
    /// <summary>
    /// OCR sampling rate for post-match phase in milliseconds.
    /// If null, uses the calculated InMatchSamplingMs.
    /// Default: null (use calculated)
    /// </summary>
    public int? PostMatchSamplingMs { get; init; } = null;
    
    /// <summary>
    /// OCR sampling rate for unknown/default phase in milliseconds.
    /// If null, uses the calculated SamplingMs.
    /// Default: null (use calculated)
    /// </summary>
    public int? DefaultSamplingMs { get; init; } = null;
    
    /// <summary>
    /// Enable detailed logging of asset identifications (lobby, pre-match, in-match, post-match).
    /// Default: false
    /// </summary>
    public bool EnableDebugLogging { get; init; } = false;
    
    /// <summary>
    /// Save debug images to disk when assets are identified.
    /// Default: false
    /// </summary>
    public bool SaveDebugImages { get; init; } = false;
    
    /// <summary>
    /// Directory where debug images are saved. Only used if SaveDebugImages is true.
    /// Default: "debug_images"
    /// </summary>
    public string DebugImageDirectory { get; init; } = "debug_images";
    
    /// <summary>
    /// Save clean frames without text highlighting.
    /// Default: false
    /// </summary>
    public bool SaveCleanFrames { get; init; } = false;
    
    /// <summary>
    /// Maximum number of debug images to keep. Older images are deleted when this limit is reached.
    /// Set to 0 for unlimited.
    /// Default: 100
    /// </summary>
    [Range(0, 10000)]
    public int MaxDebugImages { get; init; } = 100;
    
    /// <summary>
    /// Include OCR text in debug image filenames for easier searching.
    /// Default: false
    /// </summary>
    public bool IncludeTextInFilenames { get; init; } = false;
}

/// <summary>
/// Validator for OcrConsumerOptions.
/// </summary>
public sealed class OcrConsumerOptionsValidator : IValidateOptions<OcrConsumerOptions>
{
    /// <summary>
    /// Checks run in order and stop at the first failure, so a result carries one message even when
    /// several settings are out of range; the [Range] bounds on the record are not checked here.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, OcrConsumerOptions options)
    {
        // TimeSpan settings have no [Range] attribute, so their bounds are enforced only in this
        // method.
        if (options.DetectionRetentionWindow < TimeSpan.FromSeconds(1))
        {
            return ValidateOptionsResult.Fail("DetectionRetentionWindow must be >= 1 second");
        }
        
        // Together with the check above, this keeps the retention window between 1 second and 5
        // minutes inclusive; exactly 1 second or exactly 5 minutes passes.
        if (options.DetectionRetentionWindow > TimeSpan.FromMinutes(5))
        {
            return ValidateOptionsResult.Fail("DetectionRetentionWindow must be <= 5 minutes");
        }
        
        // Only a lower bound is set for the degradation check interval, so any longer interval is
        // accepted.
        if (options.DegradationCheckInterval < TimeSpan.FromSeconds(1))
        {
            return ValidateOptionsResult.Fail("DegradationCheckInterval must be >= 1 second");
        }
        
        // This compares against the retention window as set, not a fixed value: with the default 5
        // second window, a 4 second cleanup interval fails and 5 seconds passes. Raising
        // DetectionRetentionWindow above CleanupInterval, such as a 60 second window with the
        // default 30 second cleanup, makes the options invalid unless CleanupInterval is raised as
        // well.
        if (options.CleanupInterval < options.DetectionRetentionWindow)
        {
            // The message says "should", but this check fails validation like the others.
            return ValidateOptionsResult.Fail("CleanupInterval should be >= DetectionRetentionWindow");
        }
        
        // The name argument is never read, so every named instance of these options gets the same
        // checks.
        return ValidateOptionsResult.Success;
    }
}
