/*
 * Raised when an encoder can't be used; it carries a reason and an optional inner exception.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

public class EncoderUnavailableException : Exception
{
    public EncoderUnavailableException(string reason, Exception? inner = null) : base(reason, inner) { }
}
