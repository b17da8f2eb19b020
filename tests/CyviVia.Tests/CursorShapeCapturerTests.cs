using CyviVia.Core.Capture;
using Xunit;

namespace CyviVia.Tests;

public class CursorShapeCapturerTests
{
    [Theory]
    [InlineData(false, 1920, 1080, 1920, 1080, true)]   // hidden cursor
    [InlineData(true, 100, 100, 1920, 1080, true)]      // tiny clip
    [InlineData(true, 100, 100, 300, 200, false)]       // tiny screen: not a third
    [InlineData(true, 1920, 1080, 1920, 1080, false)]   // desktop use
    public void RelativeMouse_FromVisibilityAndClip(bool visible, int cw, int ch, int sw, int sh, bool expected) =>
        Assert.Equal(expected, CursorShapeCapturer.ComputeRelativeMouseState(visible, cw, ch, sw, sh));

    [Theory]
    [InlineData(true, 100, 100, false, false, false, true)]     // small clip wins even when visible
    [InlineData(true, 1900, 1080, true, false, false, false)]   // visible otherwise: never
    [InlineData(false, 1900, 1080, false, false, true, false)]  // hidden while typing
    [InlineData(false, 1900, 1080, false, false, false, true)]  // hidden, clip short of screen, unknown app
    [InlineData(false, 1900, 1080, false, true, false, false)]  // same in a known desktop app
    [InlineData(false, 1915, 1080, true, false, false, true)]   // near-full clip, fullscreen game
    [InlineData(false, 1915, 1080, true, true, false, false)]   // near-full clip, fullscreen desktop app
    public void SmartGameRelativeMouse_Rules(bool visible, int cw, int ch, bool fullscreen, bool knownApp, bool typing, bool expected) =>
        Assert.Equal(expected, CursorShapeCapturer.ComputeSmartGameRelativeMouseState(visible, cw, ch, 1920, 1080, fullscreen, knownApp, typing));
}
