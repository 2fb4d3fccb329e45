namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Media URL signing.
    /// </summary>
    public interface IMediaUrlSigner
    {
        /// <summary>Signed URL for a private owner read (short-lived).</summary>
        SignedMediaUrl SignPrivateRead(string key, TimeSpan? ttl = null);

        /// <summary>Public share URL for the given share rendition key.</summary>
        string PublicShareUrl(string shareRenditionKey);
    }
}
