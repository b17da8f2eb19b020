/*
 * Drives AdaptiveStreamController.Evaluate with synthetic metric samples and checks the actions it
 * returns. Two fixed samples stand for the network: a congested one (30 fps on the wire, 170 ms
 * queue delay, slow writes) and a clear one (60 fps, 5 ms delay). A controller keeps state between
 * calls, so the tests depend on the timestamps and the order of the samples they feed it.
 */
using CyviVia.Core.Network;
using Xunit;

namespace CyviVia.Tests;

public class AdaptiveStreamControllerTests
{
    private static AdaptiveStreamMetrics Congested(long now, bool wan) =>
        new(now, ActualWireFps: 30, ActualWireKbps: 0, LastWriteMs: 20, EmaWriteMs: 30, QueueDelayMs: 170, IsWanDirect: wan);

    private static AdaptiveStreamMetrics Clear(long now, bool wan) =>
        new(now, ActualWireFps: 60, ActualWireKbps: 0, LastWriteMs: 3, EmaWriteMs: 5, QueueDelayMs: 5, IsWanDirect: wan);

    [Fact]
    public void QualityMode_CutsBitrateUnderCongestion_LanAfterTwoSamples_AndRestoresWhenClear()
    {
        var wan = new AdaptiveStreamController(1920, 60, 20000, "quality", null, isWanDirect: true, hasHardBitrateCap: false);
        var cut = wan.Evaluate(Congested(10_000, true));
        Assert.True(cut.BitrateChanged);
        // 15600 is 78% of the 20000 start. The WAN controller cuts on the first congested sample
        // and asks for a recovery IDR frame.
        Assert.Equal(15600, cut.NewBitrateKbps);
        Assert.True(cut.RequestRecoveryIdr);
        Assert.False(cut.DimensionChanged);

        var up = wan.Evaluate(Clear(11_000, true));
        // One clear sample a second later brings the bitrate straight back to 20000.
        Assert.Equal(20000, up.NewBitrateKbps);

        var lan = new AdaptiveStreamController(1920, 60, 40000, "quality", null, isWanDirect: false, hasHardBitrateCap: false);
        // On LAN the first congested sample changes nothing. A second one 100 ms later cuts 40000
        // to 31200, the same 78%.
        Assert.False(lan.Evaluate(Congested(10_000, false)).BitrateChanged);
        Assert.Equal(31200, lan.Evaluate(Congested(10_100, false)).NewBitrateKbps);
    }

    [Fact]
    public void FpsMode_StepsDownResolutionUnderSustainedCongestion_AndBackUpWhenCalm()
    {
        var c = new AdaptiveStreamController(1920, 60, 8000, "fps", null, isWanDirect: false, hasHardBitrateCap: false);
        long t = 10_000;
        AdaptiveStreamAction a = default;
        // Feeds up to ten congested samples 500 ms apart and stops at the first resolution change,
        // when 1920 has stepped down to 1280.
        for (int i = 0; i < 10 && !a.DimensionChanged; i++, t += 500) a = c.Evaluate(Congested(t, false));
        Assert.True(a.DimensionChanged);
        Assert.Equal(1280, a.NewMaxWidth);
        Assert.NotNull(a.ReasonMessage);

        a = default;
        // Feeds up to forty clear samples (20 s) until the width is back at 1920 and the bitrate
        // is back at the user's 8000.
        for (int i = 0; i < 40 && !a.DimensionChanged; i++, t += 500) a = c.Evaluate(Clear(t, false));
        Assert.True(a.DimensionChanged);
        Assert.Equal(1920, a.NewMaxWidth);
        Assert.Equal(8000, c.EffectiveBitrateKbps);
    }

    [Fact]
    public void FpsMode_DownscaleWithAUserBitrateBelowTheNewTiersFloor_KeepsTheUserValue()
    {
        // 2000 kbps at 3840 wide: the 2560 tier's floor (3200) is above what the user allows.
        var c = new AdaptiveStreamController(3840, 60, 2000, "fps", null, isWanDirect: false, hasHardBitrateCap: false);
        long t = 10_000;
        AdaptiveStreamAction a = default;
        for (int i = 0; i < 10 && !a.DimensionChanged; i++, t += 500)
            a = c.Evaluate(new AdaptiveStreamMetrics(t, ActualWireFps: 30, ActualWireKbps: 1500, LastWriteMs: 20, EmaWriteMs: 30, QueueDelayMs: 170, IsWanDirect: false));
        // The width steps down to the next tier while the bitrate stays at the user's 2000.
        Assert.Equal((true, 2560, 2000), (a.DimensionChanged, a.NewMaxWidth, a.NewBitrateKbps));
    }
}
