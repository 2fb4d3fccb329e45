// Settings of the Linux device stand-ins (section "StandIns"; not settings of the product):
//   StandIns:Frames            folder of PNG/JPG images the capture stand-in shows as the game's window
//   StandIns:SecondsPerImage   how long each image stays on screen before the next (they cycle in name order)
//   StandIns:RenderDevices / StandIns:CaptureDevices   the audio endpoints the audio stand-in lists (Id, Name)
namespace VelveNo.Agent.Linux;

public sealed class StandInOptions
{
    public const string Section = "StandIns";

    public string? Frames { get; set; }

    public double SecondsPerImage { get; set; } = 1.0;

    public List<StandInAudioDevice> RenderDevices { get; set; } = [];

    public List<StandInAudioDevice> CaptureDevices { get; set; } = [];
}

public sealed class StandInAudioDevice
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
