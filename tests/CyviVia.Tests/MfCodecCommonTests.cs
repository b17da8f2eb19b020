/*
 * Checks Annex B NAL scanning for H.264 and HEVC, and the BGRA to NV12 conversion.
 */
using CyviVia.Core.Codecs;
using Xunit;

namespace CyviVia.Tests;

public class MfCodecCommonTests
{
    [Fact]
    public void InspectAnnexB_H264_FindsParameterSetsAndIdr()
    {
        // Uses both 4-byte and 3-byte start codes. In H.264 the low five bits of the header byte
        // give the type: 0x67 is 7 (SPS), 0x68 is 8 (PPS) and 0x65 is 5 (IDR).
        byte[] sps = [0, 0, 0, 1, 0x67, 0x42, 0x00], pps = [0, 0, 1, 0x68, 0xCE], idr = [0, 0, 1, 0x65, 0x88, 0x84];
        MfCodecCommon.InspectAnnexB([.. sps, .. pps, .. idr], false, out var hasConfig, out var hasIdr, out var cfg);
        Assert.True(hasConfig);
        Assert.True(hasIdr);
        // The config bytes are the parameter sets with their start codes, and they stop before the
        // IDR slice.
        Assert.Equal([.. sps, .. pps], cfg);

        // 0x41 is type 1, a non-IDR slice, so there is no config and no IDR.
        MfCodecCommon.InspectAnnexB([0, 0, 0, 1, 0x41, 0x9A, 0x02], false, out hasConfig, out hasIdr, out cfg);
        Assert.False(hasConfig || hasIdr);
        Assert.Null(cfg);
    }

    [Fact]
    public void InspectAnnexB_Hevc_ReadsSixBitType()
    {
        // VPS (32 -> 0x40) then IDR_W_RADL (19 -> 0x26); under H.264 rules neither would count.
        byte[] data = [0, 0, 0, 1, 0x40, 0x01, 0x0C, 0, 0, 1, 0x26, 0x01, 0xAF];
        MfCodecCommon.InspectAnnexB(data, true, out var hasConfig, out var hasIdr, out var cfg);
        Assert.True(hasConfig && hasIdr);
        Assert.Equal(data[..7], cfg);
    }

    [Fact]
    public void ConvertBgraToNv12_Bt601LimitedRange()
    {
        // 4x2: a white 2x2 block, then a red one (BGRA byte order).
        byte[] white = [255, 255, 255, 255], red = [0, 0, 255, 255];
        byte[] row = [.. white, .. white, .. red, .. red];
        var nv12 = new byte[4 * 2 * 3 / 2];
        MfCodecCommon.ConvertBgraToNv12([.. row, .. row], nv12, 4, 2);
        // BT.601 limited range: white gives Y 235 and chroma 128/128, and red gives Y 82, U 90 and
        // V 240. The output is eight luma bytes, then one interleaved U,V pair for each 2x2 block.
        Assert.Equal(new byte[] { 235, 235, 82, 82, 235, 235, 82, 82, 128, 128, 90, 240 }, nv12);
    }
}
