/*
 * Validation outcome: Valid() leaves Reason null, while Invalid(reason) sets IsValid false and
 * stores the given reason.
 */
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public sealed class ValidationResult
{
    public bool IsValid { get; init; }
    public string? Reason { get; init; }

    public static ValidationResult Valid() => new() { IsValid = true };
    public static ValidationResult Invalid(string reason) => new() 
    { 
        IsValid = false, 
        Reason = reason 
    };
}
