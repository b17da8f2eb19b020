/*
 * The last-resort encoder: every frame becomes a standalone JPEG (codec id 2) through System.Drawing,
 * so each packet is a keyframe and the viewer decodes it without any state.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CyviVia.Core.Codecs;

public sealed class JpegVideoEncoder : IVideoEncoder
{
    private static ImageCodecInfo? _jpegCodec;

    private readonly long _quality;

    public JpegVideoEncoder(int quality)
    {
        _quality = Math.Clamp(quality, 1, 100);
    }

    public byte CodecId => 2;
    public string CodecName => "JPEG";
    public bool PrefersGpuNv12 => false;
    public int Width { get; private set; }
    public int Height { get; private set; }

    // 每帧都是独立的 JPEG，无需关键帧。
    public void RequestKeyframe() { }

    public EncodedVideoPacket? Encode(byte[] bgraData, int width, int height, long timestamp100Ns)
    {
        Width = width;
        Height = height;
        var handle = GCHandle.Alloc(bgraData, GCHandleType.Pinned);
        try
        {
            // 32bppRgb reads B, G, R and ignores the fourth byte, so the capture's alpha never matters.
            using var bmp = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, handle.AddrOfPinnedObject());
            return new EncodedVideoPacket(EncodeJpeg(bmp, _quality), width, height, CodecId, 0x01);
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>图像存为给定质量的 JPEG 字节（壁纸缩略图也用它）。</summary>
    internal static byte[] EncodeJpeg(Image image, long quality)
    {
        using var ms = new MemoryStream();
        using var ps = new EncoderParameters(1);
        ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        _jpegCodec ??= ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        image.Save(ms, _jpegCodec, ps);
        return ms.ToArray();
    }

    public void Dispose() { }
}
