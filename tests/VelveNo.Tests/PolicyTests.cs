/*
 * Pins the recording, storage and version policy rules to fixed inputs. It covers clamping
 * resolution, frame rate and bitrate to a plan's caps, which plan a setting needs, the range of
 * the low-space warning, and which policy versions are compatible.
 */
using VelveNo.Policies;

namespace VelveNo.Tests;

// Job L1: recording policy clamps and plan caps, storage policy, policy version.
public class PolicyTests
{
    [Fact]
    public void Free_plan_caps_clamp_a_recording_request()
    {
        // The free plan's caps turn a request for 1440p, 120 fps and 50 Mbps into 1080p, 60 fps
        // and 20 Mbps.
        var caps = EntitlementCaps.ForPlan("free");
        Assert.Equal("1080p", RecordingPolicy.ClampResolution("1440p", caps.MaxResolution));
        Assert.Equal(60, RecordingPolicy.ClampFps(120, caps.MaxFps));
        Assert.Equal(20, RecordingPolicy.ClampBitrate(50, caps.MaxBitrateMbps));
        Assert.Equal("Pro", RecordingPolicy.GetRequiredPlanForResolution("4K"));
        Assert.Equal("Pro", RecordingPolicy.GetRequiredPlanForFps(120));
        Assert.Equal("Free", RecordingPolicy.GetRequiredPlanForFps(60));
    }

    /// <summary>
    /// An empty request falls to 1080p and native passes even under 4K. An unknown request takes
    /// the cap (720p). An unknown cap acts as 1080p, and unlimited lets 1440p through.
    /// </summary>
    [Theory]
    [InlineData("", "unlimited", "1080p")]
    [InlineData("native", "4K", "native")]
    [InlineData("bogus", "720p", "720p")]
    [InlineData("2160p", "garbage", "1080p")]
    [InlineData("1440p", "unlimited", "1440p")]
    public void Resolution_clamp_rules(string requested, string max, string expected)
        => Assert.Equal(expected, RecordingPolicy.ClampResolution(requested, max));

    /// <summary>
    /// A max of 0 means no cap, so 90 becomes 60 and 200 becomes 120. A request of 10 becomes 30,
    /// and 120 under a cap of 60 gives 60.
    /// </summary>
    [Theory]
    [InlineData(90, 0, 60)]
    [InlineData(200, 0, 120)]
    [InlineData(10, 60, 30)]
    [InlineData(120, 60, 60)]
    public void Fps_rounds_down_to_a_valid_rate_then_caps(int requested, int max, int expected)
        => Assert.Equal(expected, RecordingPolicy.ClampFps(requested, max));

    [Fact]
    public void Unknown_resolutions_are_not_usable_and_unknown_plans_get_free_caps()
    {
        Assert.False(RecordingPolicy.CanUseResolution("bogus", "4K"));
        Assert.True(RecordingPolicy.CanUseResolution("native", "4K"));
        Assert.False(RecordingPolicy.CanUseResolution("1440p", "1080p"));
        Assert.Equal(EntitlementCaps.ForPlan("Free"), EntitlementCaps.ForPlan(null!));
        Assert.Equal("unlimited", EntitlementCaps.ForPlan("ELITE").MaxResolution);
        // A bitrate request of 0 under a cap of 5 still yields 10. AllowMic is false when its
        // second argument is false, even with the first true.
        Assert.Equal(10, RecordingPolicy.ClampBitrate(0, 5));
        Assert.False(RecordingPolicy.AllowMic(true, false));
    }

    [Fact]
    public void Storage_warning_is_bounded_by_a_tenth_of_storage()
    {
        // The threshold is kept between 1 GB and a tenth of storage. A request of 0 rises to 1,
        // and 100 of 250 falls to 25. With 5 GB a tenth would be 0.5, so the floor of 1 wins.
        Assert.Equal(1, StoragePolicy.ClampLowSpaceWarningGB(0, 250));
        Assert.Equal(25, StoragePolicy.ClampLowSpaceWarningGB(100, 250));
        Assert.Equal(1, StoragePolicy.ClampLowSpaceWarningGB(3, 5));
        Assert.False(StoragePolicy.AllowAutoDelete(true, false));
    }

    [Fact]
    public void Policy_versions_within_one_are_compatible()
    {
        // The version string names v1, so 2 is within one and compatible while 3 is not.
        Assert.True(PolicyVersion.IsCompatible(2));
        Assert.False(PolicyVersion.IsCompatible(3));
        Assert.Equal("VelveNo.Policies v1", PolicyVersion.GetVersionString());
    }
}
