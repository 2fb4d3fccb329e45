namespace VelveNo.WindowsApp.Core.Shared;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Converts Firebase UIDs (strings) to deterministic GUIDs for use as database player IDs.
/// </summary>
public static class FirebaseUidConverter
{
    /// <summary>
    /// Changing this namespace changes every derived GUID and so every stored player id.
    /// </summary>
    private static readonly Guid NamespaceId = new("A7F3E8D4-5C2B-4F1A-9E3D-6B8C7A5F4E2D");

    /// <summary>
    /// The same UID always yields the same GUID, so a player keeps one id across sign-ins and
    /// machines.
    /// </summary>
    public static Guid ToGuid(string firebaseUid)
    {
        if (string.IsNullOrWhiteSpace(firebaseUid))
            throw new ArgumentException("Firebase UID cannot be null or whitespace", nameof(firebaseUid));

        using var sha1 = SHA1.Create();

        // Combine namespace + UID
        var namespaceBytes = NamespaceId.ToByteArray();
        var uidBytes = Encoding.UTF8.GetBytes(firebaseUid);
        var combined = new byte[namespaceBytes.Length + uidBytes.Length];

        Buffer.BlockCopy(namespaceBytes, 0, combined, 0, namespaceBytes.Length);
        Buffer.BlockCopy(uidBytes, 0, combined, namespaceBytes.Length, uidBytes.Length);

        // Hash and create GUID
        var hash = sha1.ComputeHash(combined);
        var guidBytes = new byte[16];
        // Only the first 16 of SHA-1's 20 bytes are kept.
        Array.Copy(hash, guidBytes, 16);

        // Clear version bits and set to version 5 (name-based with SHA-1)
        guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50); // Version 5
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80); // Variant bits

        return new Guid(guidBytes);
    }

    /// <summary>
    /// Safe conversion that returns null if UID is invalid.
    /// </summary>
    public static Guid? TryToGuid(string firebaseUid)
    {
        if (string.IsNullOrWhiteSpace(firebaseUid))
            return null;

        // Whitespace is already filtered out above, so this catch only covers unexpected failures.
        try
        {
            return ToGuid(firebaseUid);
        }
        catch
        {
            return null;
        }
    }
}
