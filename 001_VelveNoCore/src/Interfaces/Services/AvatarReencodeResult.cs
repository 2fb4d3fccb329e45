namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Outcome of a single image transform on a byte buffer. A result is either
/// <see cref="Succeeded"/> (with <see cref="Bytes"/> set to the transformed
/// output and <see cref="ContentType"/> set to the new MIME type, and
/// <see cref="FailureReason"/> set to
/// <see cref="AvatarReencodeFailureReason.None"/>) or a failure (with
/// <see cref="Bytes"/> and <see cref="ContentType"/> both null and
/// <see cref="FailureReason"/> describing what went wrong).
/// </summary>
/// <remarks>
/// A producer must return a failure rather than a success with a null or
/// empty <see cref="Bytes"/>, so downstream code cannot write a broken
/// avatar back to disk.
/// </remarks>
public sealed class AvatarReencodeResult
{
    /// <summary>
    /// True when the transform succeeded.
    /// </summary>
    public bool Succeeded { get; }

    /// <summary>
    /// The transformed output bytes; null when <see cref="Succeeded"/> is
    /// false.
    /// </summary>
    public byte[]? Bytes { get; }

    /// <summary>
    /// The MIME type of <see cref="Bytes"/>; null when
    /// <see cref="Succeeded"/> is false.
    /// </summary>
    public string? ContentType { get; }

    /// <summary>
    /// The reason the transform failed, or
    /// <see cref="AvatarReencodeFailureReason.None"/> when it succeeded.
    /// </summary>
    public AvatarReencodeFailureReason FailureReason { get; }

    /// <summary>
    /// Private so only Success and Failure build results, keeping Succeeded, Bytes and
    /// FailureReason in agreement.
    /// </summary>
    private AvatarReencodeResult(
        bool succeeded,
        byte[]? bytes,
        string? contentType,
        AvatarReencodeFailureReason failureReason)
    {
        Succeeded = succeeded;
        Bytes = bytes;
        ContentType = contentType;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Creates a successful transform result holding
    /// <paramref name="bytes"/>, which are assumed to already match
    /// <paramref name="contentType"/>.
    /// </summary>
    public static AvatarReencodeResult Success(byte[] bytes, string contentType) =>
        new(succeeded: true, bytes, contentType, AvatarReencodeFailureReason.None);

    /// <summary>
    /// Creates a failed transform result recording <paramref name="reason"/>.
    /// <see cref="AvatarReencodeFailureReason.None"/> is rejected with an
    /// argument exception because a failure must have a concrete reason,
    /// but <see cref="Bytes"/> and <see cref="ContentType"/> are always
    /// null on failure regardless of the reason supplied.
    /// </summary>
    /// <param name="reason">
    /// The (non-None) reason the transform failed.
    /// </param>
    public static AvatarReencodeResult Failure(AvatarReencodeFailureReason reason)
    {
        // A failure with None would be indistinguishable from success by FailureReason, so it
        // throws instead.
        if (reason == AvatarReencodeFailureReason.None)
        {
            throw new ArgumentException("A failure result requires a non-None reason.", nameof(reason));
        }

        // Bytes and ContentType are forced to null here whatever the reason, so a failure never
        // carries output.
        return new(succeeded: false, bytes: null, contentType: null, failureReason: reason);
    }
}
