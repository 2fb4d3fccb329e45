namespace VelveNo.Core.Domain.Media;

/// <summary>
/// Canonical string tokens for the <c>StorageClass</c> value of blob-bearing rows.
/// </summary>
/// <remarks>
/// Two tokens:
/// <list type="bullet">
/// <item><c>Library</c> — durable storage.</item>
/// <item><c>Transient</c> — short-lived storage, subject to the lifetime limits below.</item>
/// </list>
/// Centralised here (rather than scattered string literals) so nothing compares
/// against a typo'd storage-class value.
/// </remarks>
public static class StorageClasses
{
    /// <summary>
    /// These tokens are exact-case strings, so a stored value that differs only in case will not
    /// equal them.
    /// </summary>
    public const string Library = "Library";

    /// <summary>
    /// Transient blobs are bounded by the 7-day lifetime cap and the 24-hour grace window after the
    /// last consumer, both defined below.
    /// </summary>
    public const string Transient        = "Transient";

    /// <summary>
    /// Lifetime cap for a <c>Transient</c> blob.
    /// </summary>
    public static readonly TimeSpan TransientMaxLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Grace window after the last consumer of a <c>Transient</c> blob.
    /// </summary>
    public static readonly TimeSpan TransientGraceAfterLastConsumer = TimeSpan.FromHours(24);

}
