/*
 * Checks ScreenCaptureEngine's output-size math, and its behaviour where no DXGI device can be
 * made: it reports one default 1920x1080 primary display and records a failure code rather than
 * throwing.
 */
using CyviVia.Core.Capture;
using Xunit;

namespace CyviVia.Tests;

public class ScreenCaptureEngineTests
{
    /// <summary>
    /// Worked example: 2560x1440 capped at 1280 scales by 0.5 to 1280x720. For 1920x1200 capped at
    /// 1000, the height is 1200*1000/1920 = 625, which drops to 624.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, 3840, 1920, 1080)]   // under the cap: unchanged
    [InlineData(2560, 1440, 1280, 1280, 720)]    // width capped, aspect kept
    [InlineData(1920, 1200, 1000, 1000, 624)]    // 625 rounds down to even
    [InlineData(1365, 767, 3840, 1364, 766)]     // odd source sizes become even
    public void ComputeOutputSize_KeepsAspectCapsWidthAndEvenSizes(int srcW, int srcH, int maxWidth, int w, int h)
    {
        using var engine = new ScreenCaptureEngine();
        Assert.Equal((w, h), engine.ComputeOutputSize(srcW, srcH, maxWidth));
    }

    [Fact]
    public void WithoutDxgi_DefaultDisplayAndFailureCodeInsteadOfCrash()
    {
        using var engine = new ScreenCaptureEngine();
        var display = Assert.Single(engine.RefreshDisplays());
        Assert.True(display.IsPrimary);
        Assert.Equal((0, 1920, 1080), (display.Id, display.Width, display.Height));
        Assert.Same(display, engine.GetActiveDisplay());

        Assert.False(engine.EnsureDxgiDeviceReady());
        Assert.Null(engine.AcquireFrame(1280, 720, true, 10));
        Assert.True(engine.HadGetResultFail(out int hr));
        Assert.NotEqual(0, hr);
        // The HRESULT must appear in the host text as 0x followed by eight uppercase hex digits.
        Assert.Contains($"0x{hr:X8}", CaptureKindTextMapper.MapForHost(engine));
    }
}
