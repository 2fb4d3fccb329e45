namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;

/// <summary>
/// Value carrying metadata about the compiled policy that produced a token.
/// </summary>
public sealed record CompiledPolicyInfo(
    string PolicyVersion,
    string NormalizationVersion,
    string ContentHash,
    DateTimeOffset CompiledAtUtc,
    TimeSpan? TimeToLive,
    double Staleness);
