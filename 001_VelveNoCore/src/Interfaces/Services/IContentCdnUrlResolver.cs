namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Resolves a stored relative content path to a full CDN URL.
/// </summary>
public interface IContentCdnUrlResolver
{
    /// <summary>
    /// Input is the stored relative path; the output is a full CDN URL.
    /// </summary>
    string Resolve(string relativePath);
}
