/*
 * One captured screen frame as the encoders receive it: CPU BGRA bytes (Width*Height*4), or an NV12
 * texture on the capture device. The texture belongs to the converter's ring, so consumers don't
 * dispose it.
 */
using Vortice.Direct3D11;

namespace CyviVia.Core.Capture;

public sealed class CapturedFrame
{
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[]? BgraData { get; set; }
    public ID3D11Texture2D? GpuNv12Texture { get; set; }
}
