namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// One issue found in a language pack, by <paramref name="PackKey"/> and the
/// position within the pack: the section and the key within it, with the
/// offending value when there is one.
/// </summary>
public sealed record LanguagePackIssue(string PackKey, string Section, string Id, string? Value, string Message)
{
    /// <summary>
    /// The quoted value is left out when absent, e.g. "pk menu.open: Missing" versus "pk menu.open
    /// 'Öffnen': Too long".
    /// </summary>
    public override string ToString() => Value is null
        ? $"{PackKey} {Section}.{Id}: {Message}"
        : $"{PackKey} {Section}.{Id} '{Value}': {Message}";
}
