/*
 * Appearance setting holder whose Theme starts as "dark" until changed.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

public sealed class AppearanceSettings
{
    public string Theme { get; set; } = "dark";
}
