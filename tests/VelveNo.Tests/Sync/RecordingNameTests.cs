/*
 * Checks that RecordingFileGroups.IsRecordingName accepts every name that RecordingFileNames
 * builds from the supported patterns, even with extra text in front, and rejects the names of
 * other recorders' files.
 */
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.Tests.Sync;

// A20: the orphan sweep and the foreign-recording release tell the agent's own videos from other recorders' by name.
public class RecordingNameTests
{
    [Theory]
    [InlineData("{game}_{mode}_{date}_{time}")]
    [InlineData("{game}_{timestamp}")]
    [InlineData("{date}_{game}_{time}")]
    [InlineData("{game}_{timestamp}_{match}")]
    public void The_agents_own_recording_names_are_recognised(string pattern)
    {
        // Builds the final file path for a fixed game, mode, match and time, so the names are the
        // same on every run.
        var paths = RecordingFileNames.For(Path.GetTempPath(), pattern, false, "Black Ops 7", "Team Deathmatch", Guid.NewGuid(), new DateTimeOffset(2026, 3, 4, 21, 5, 9, TimeSpan.Zero));
        Assert.True(RecordingFileGroups.IsRecordingName(Path.GetFileName(paths.FinalPath)), paths.FinalPath);
        // Extra text in front of the name does not stop it from being recognised.
        Assert.True(RecordingFileGroups.IsRecordingName("bo7_raid_tdm_" + Path.GetFileName(paths.FinalPath)));
    }

    /// <summary>
    /// Timestamped names that do not follow the agent's patterns, including a non-video file.
    /// </summary>
    [Theory]
    [InlineData("2026-03-04 21-05-09.mp4")]
    [InlineData("bandicam 2026-03-04 21-05-09-123.mp4")]
    [InlineData("Call of Duty 2026.03.04 - 21.05.09.01.mp4")]
    [InlineData("clip_2026-03-04.mp4")]
    [InlineData("game_2026-03-04_21-05-09.json")]
    public void Other_recorders_names_are_not(string name) => Assert.False(RecordingFileGroups.IsRecordingName(name));
}
