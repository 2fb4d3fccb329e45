/*
 * Declares a synchronous, non-cancellable re-encode of raw avatar image bytes into an
 * AvatarReencodeResult, alongside the reasons such a pass can fail.
 */
namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Why a re-encode pass failed.
    /// </summary>
    public enum AvatarReencodeFailureReason
    {
        None,
        DecodeFailed,
        DimensionsExceedLimit,
        AnimatedFormatNotSupported,
        EncodeFailed,
    }

    public interface IAvatarImageReencoder
    {
        AvatarReencodeResult Reencode(byte[] imageBytes);
    }
}
