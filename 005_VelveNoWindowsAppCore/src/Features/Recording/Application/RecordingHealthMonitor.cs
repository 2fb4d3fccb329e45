/*
 * Declares a sealed class with no fields, members or behaviour beyond construction.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

public sealed class RecordingHealthMonitor
{
    public RecordingHealthMonitor()
    {
    }
}
