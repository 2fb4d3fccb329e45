using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// One surface form: the <paramref name="Text"/> that resolves to the entity
/// whose id is <paramref name="EntityId"/>, within <paramref name="Kind"/>'s
/// universe. <paramref name="Variant"/> and <paramref name="Language"/> say which
/// surface form and which language the text is in; <paramref name="Evidence"/>
/// records what supports the pairing.
/// </summary>
public sealed record LanguagePackAlias(
    CatalogEntityKind Kind, string EntityId, string Text, string Variant, string Language,
    string Evidence);
