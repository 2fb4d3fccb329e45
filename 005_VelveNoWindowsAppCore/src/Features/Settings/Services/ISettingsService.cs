/*
 * Gives string-based settings access through two named properties plus get and set by key.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Services;

public interface ISettingsService
{
    string SelectedAudioDeviceId { get; set; }

    string GameplayRecordingSaveFolder
    {
        get;

        set;
    }

    string GetSetting(string key);
    void SetSetting(string key, string value);
}
