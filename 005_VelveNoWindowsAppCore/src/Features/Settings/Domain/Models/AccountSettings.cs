/*
 * Account settings model with a display name, an avatar URL and a usage-sharing flag, each
 * annotated with constraint, optionality and display attributes; the class itself is marked for
 * partial updates.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

[PartialUpdates(true)]
public sealed class AccountSettings
{
    [StringConstraints(1, 50, "")]
    [OptionalSetting]
    [RemovableSetting]
    [DisplayMetadata("Display Name", "Your display name shown to others")]
    public string DisplayName { get; set; } = "";

    [Url(allowEmpty: true)]
    [OptionalSetting]
    [RemovableSetting]
    [DisplayMetadata("Avatar", "URL to your profile avatar image")]
    public string Avatar { get; set; } = "";

    /// <summary>
    /// Defaults to true, so usage sharing stays on unless the user switches it off.
    /// </summary>
    [DisplayMetadata("Share app usage", "Product usage observations for this account on this device; on by default, with an opt-out")]
    public bool ShareUsageData { get; set; } = true;
}
