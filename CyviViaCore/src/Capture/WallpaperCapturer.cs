/*
 * The active user's desktop wallpaper as a JPEG thumbnail. The file path comes from the user's
 * Control Panel\Desktop\WallPaper value (read through DesktopSwitchHelper, so it also works from
 * the LocalSystem agent), falling back to the Themes\TranscodedWallpaper copy Windows keeps. The
 * image is scaled down to fit width x height with its aspect kept. Any failure gives null.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using CyviVia.Core.Codecs;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Capture;

public static class WallpaperCapturer
{
    public static byte[]? GetWallpaperThumbnailJpeg(int width, int height, long quality)
    {
        try
        {
            string? path;
            using (var key = DesktopSwitchHelper.OpenActiveUserSubKey(@"Control Panel\Desktop"))
                path = key?.GetValue("WallPaper") as string;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                var profile = DesktopSwitchHelper.GetActiveUserProfileDirectory();
                if (string.IsNullOrEmpty(profile)) return null;
                path = Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
                if (!File.Exists(path)) return null;
            }

            using var src = Image.FromFile(path);
            double scale = Math.Min(1.0, Math.Min((double)width / src.Width, (double)height / src.Height));
            int w = Math.Max(1, (int)(src.Width * scale)), h = Math.Max(1, (int)(src.Height * scale));
            using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, w, h);
            }

            return JpegVideoEncoder.EncodeJpeg(bmp, quality);
        }
        catch
        {
            return null;
        }
    }
}
