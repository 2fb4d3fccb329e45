namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a string property as having shape constraints — a length range and/or a
/// regex pattern. UI should render a bounded single-line text input referencing
/// these constraints. Properties that are already constrained to a fixed value
/// set use <see cref="AllowedValuesAttribute"/> instead.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class StringConstraintsAttribute : Attribute
{
    /// <summary>
    /// The minimum inclusive length the string must have. 0 means no lower length
    /// bound; strings may still be empty unless the property is otherwise required.
    /// </summary>
    public int MinLength { get; }

    /// <summary>
    /// The maximum inclusive length the string may have. 0 means no upper length
    /// bound.
    /// </summary>
    public int MaxLength { get; }

    /// <summary>
    /// An optional .NET regular expression the full string must match. Empty means
    /// no pattern constraint. Matching uses <see cref="System.Text.RegularExpressions.Regex.IsMatch(string, string)"/>
    /// semantics, so anchor the pattern with <c>^</c>/<c>$</c> as needed.
    /// </summary>
    public string Pattern { get; }

    /// <summary>
    /// Zero for either length means unbounded, and an empty pattern means no regex; a null pattern
    /// is normalised to empty.
    /// </summary>
    public StringConstraintsAttribute(int minLength = 0, int maxLength = 0, string pattern = "")
    {
        MinLength = minLength;
        MaxLength = maxLength;
        Pattern = pattern ?? "";
    }
}
