/*
 * Describes one change to a content item for event handlers: the key, the content and provenance
 * before and after, and the version change, all fixed by the constructor and read-only afterwards.
 */
using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

public sealed class ContentChangedEventArgs<T> : EventArgs where T : class
{
    public ContentKey Key { get; }

    public T? OldContent { get; }

    public T? NewContent { get; }

    public ContentProvenance? OldProvenance { get; }

    public ContentProvenance? NewProvenance { get; }

    public ContentVersionChange VersionChange { get; }

    /// <summary>
    /// No argument is checked, so either side of a change may be null.
    /// </summary>
    public ContentChangedEventArgs(
        ContentKey key,
        T? oldContent,
        T? newContent,
        ContentProvenance? oldProvenance,
        ContentProvenance? newProvenance,
        ContentVersionChange versionChange)
    {
        Key = key;
        OldContent = oldContent;
        NewContent = newContent;
        OldProvenance = oldProvenance;
        NewProvenance = newProvenance;
        VersionChange = versionChange;
    }
}
