using System.Globalization;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;
/// <summary>ffmpeg -filter_script form, where a comma belongs to the filter graph rather than option parsing.</summary>
public static class ClipFraming
{
    /// <summary>Rejects malformed platform input before running ffmpeg, and rejects portrait or HUD fidelity outside 9:16.</summary>
    public static void Validate(string? aspect, string? mode, double center, bool preserveHud)
    {
        // Null and empty both mean letterbox. Portrait and HUD preservation each require 9x16, and
        // HUD preservation is accepted only together with portrait.
        if (mode is not null and not "" and not "letterbox" and not "portrait" || !double.IsFinite(center) || center is < 0 or > 1 ||
            (mode == "portrait" || preserveHud) && aspect != "9x16" || preserveHud && mode != "portrait")
            throw new ArgumentException("Choose a supported framing mode and a crop center between 0 and 1.");
    }

    /// <summary>Portrait never distorts the source: it crops the centre off 16:9 and fills a 9:16 canvas,
    /// drawing the full frame once more as a top inset when the HUD is preserved.</summary>
    public static string Filter(string? aspect, int width, int height, string? mode = null, double center = .5, bool preserveHud = false, string prefix = "frame")
    {
        Validate(aspect, mode, center, preserveHud);
        if (mode != "portrait")
            return $"scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1";
        // The invariant culture keeps the decimal point a dot, so an expression such as iw*0.5
        // still parses under locales that use a decimal comma.
        var inputCenter = center.ToString("0.########", CultureInfo.InvariantCulture);
        // The crop is as wide as the frame allows at 9:16. Its x is clamped to 0..iw-ow, so a
        // center near 0 or 1 stops at the frame edge instead of running off it.
        var crop = $"crop=w='min(iw,ih*9/16)':h='min(ih,iw*16/9)':x='max(0,min(iw-ow,iw*{inputCenter}-ow/2))':y=(ih-oh)/2,scale={width}:{height},setsar=1";
        // The prefix keeps the labels unique when this graph is embedded in a larger one. The HUD
        // inset is capped at a quarter of the output height.
        return preserveHud
            ? $"split[{prefix}main][{prefix}hud];[{prefix}main]{crop}[{prefix}crop];[{prefix}hud]scale={width}:{height / 4}:force_original_aspect_ratio=decrease,setsar=1[{prefix}inset];[{prefix}crop][{prefix}inset]overlay=x=(W-w)/2:y=0"
            : crop;
    }
}
