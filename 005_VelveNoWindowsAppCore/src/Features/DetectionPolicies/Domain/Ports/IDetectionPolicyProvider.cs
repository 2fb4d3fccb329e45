using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;

/// <summary>
/// Port for loading, compiling and validating per-game detection policies.
/// </summary>
public interface IDetectionPolicyProvider
{
    /// <summary>
    /// Event raised when a loaded policy changes.
    /// </summary>
    event EventHandler<PolicyChangedEventArgs>? PolicyChanged;

    /// <summary>
    /// Gets the compiled policy for the game and context, loading it if needed.
    /// </summary>
    ValueTask<CompiledDetectionPolicy> GetPolicyAsync(string gameId, DetectionContext context, CancellationToken ct = default);

    /// <summary>
    /// Gets the compiled policy for the game and context synchronously.
    /// </summary>
    CompiledDetectionPolicy GetPolicy(string gameId, DetectionContext context);

    /// <summary>
    /// Tries to get the compiled policy for the game and context.
    /// </summary>
    bool TryGetPolicy(string gameId, DetectionContext context, out CompiledDetectionPolicy policy);

    /// <summary>
    /// Gets the compiled policy for the content key and context, loading it if needed.
    /// </summary>
    ValueTask<CompiledDetectionPolicy> GetPolicyAsync(ContentKey key, DetectionContext context, CancellationToken ct = default);

    /// <summary>
    /// Gets whether a policy is loaded for the specified game.
    /// </summary>
    bool IsLoaded(string gameId);

    /// <summary>
    /// Gets whether a compiled policy exists for the game and context.
    /// </summary>
    bool IsCompiledFor(string gameId, DetectionContext context);

    /// <summary>
    /// Compiles policies for the given contexts ahead of use and returns how many were compiled.
    /// </summary>
    Task<int> PrewarmAsync(string gameId, IEnumerable<DetectionContext> contexts, CancellationToken ct = default);

    /// <summary>
    /// Gets the loaded policy version for the specified game.
    /// </summary>
    string GetPolicyVersion(string gameId);

    /// <summary>
    /// Gets the provenance of the loaded policy for the specified game.
    /// </summary>
    ContentProvenance GetProvenance(string gameId);

    /// <summary>
    /// Gets information about the compiled policy for the game and context.
    /// </summary>
    CompiledPolicyInfo GetCompiledInfo(string gameId, DetectionContext context);

    /// <summary>
    /// Validates a raw policy document for the specified game.
    /// </summary>
    ContentValidationResult ValidatePolicy(DetectionPolicyJson policy, string gameId);

    /// <summary>
    /// Validates a compiled policy.
    /// </summary>
    ContentValidationResult ValidateCompiled(CompiledDetectionPolicy policy);

    /// <summary>
    /// Gets the supported strategy version range.
    /// </summary>
    (string MinVersion, string MaxVersion) GetSupportedStrategyVersions();

    /// <summary>
    /// Gets whether the given strategy version is supported.
    /// </summary>
    bool IsStrategyVersionSupported(string strategyVersion);
}
