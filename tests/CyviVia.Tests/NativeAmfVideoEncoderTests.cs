using CyviVia.Core.Codecs;
using Xunit;

namespace CyviVia.Tests;

public class NativeAmfVideoEncoderTests
{
    [Theory]
    // Bitrate tiers, lower edge of each.
    [InlineData(200000, 1920, 60, 12)]
    [InlineData(100000, 1920, 60, 14)]
    [InlineData(50000, 1920, 60, 16)]
    [InlineData(20000, 1920, 60, 19)]
    [InlineData(10000, 1920, 60, 22)]
    [InlineData(9999, 1920, 60, 26)]
    // The floor of 15 applies only at 3840 wide and 90 fps or more, and never lowers a value.
    [InlineData(250000, 3840, 120, 15)]
    [InlineData(250000, 3840, 60, 12)]
    [InlineData(250000, 2560, 120, 12)]
    [InlineData(50000, 3840, 120, 16)]
    public void ComputeMinQp_FollowsBitrateTiersAnd4kHighFpsFloor(int kbps, int width, int fps, long expected)
    {
        Assert.Equal(expected, NativeAmfVideoEncoder.ComputeMinQp(kbps, width, fps));
    }

    [Fact]
    public void WithoutAmfRuntime_IsAvailableIsFalse_AndConstructorRefuses()
    {
        // The host only tries AMF when IsAvailable says so; the runtime DLL is absent here.
        Assert.False(NativeAmfVideoEncoder.IsAvailable());
        Assert.Throws<InvalidOperationException>(() => new NativeAmfVideoEncoder(1920, 1080, 60, 20000));
    }
}
