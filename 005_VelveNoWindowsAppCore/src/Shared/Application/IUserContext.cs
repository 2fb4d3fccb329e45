/*
 * Exposes the current user's id and whether that user is authenticated.
 */
namespace VelveNo.WindowsApp.Core.Shared.Application;

public interface IUserContext
{
    String UserId { get; }
    Boolean IsAuthenticated { get; }
}
