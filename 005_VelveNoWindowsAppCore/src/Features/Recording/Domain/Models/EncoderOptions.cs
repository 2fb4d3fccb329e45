/*
 * Mutable encoder settings whose defaults prefer hardware acceleration, set MaxThreads to four and
 * use the medium preset with CRF 23.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

public sealed class EncoderOptions
{
    public string? FfmpegPath { get; set; }
    public bool ForceFfmpegEncoder { get; set; }
    public bool PreferHardwareAcceleration { get; set; } = true;
    public int MaxThreads { get; set; } = 4;
    public string Preset { get; set; } = "medium";
    public int Crf { get; set; } = 23;
}
