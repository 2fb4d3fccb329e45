namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// One entry in a language pack, wherever it sits. <paramref name="Section"/>
/// names the section the entry belongs to; <paramref name="Id"/> is the entry's
/// key within that section.
/// </summary>
public sealed record LanguagePackEntryRef(string Section, string Id, string Placement, LanguagePackEntry Entry, string Evidence);
