/*
 * Lists the units a setting's value can be measured in, with None for unitless values.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

public enum SettingsUnit
{
    None,
    Fps,
    GB,
    Mbps,
    Percent,
    Pixels,
    Seconds,
    Days,
    Count
}
