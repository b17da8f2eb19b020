using System.Runtime.InteropServices;

namespace CyviVia.Core.SystemUtils;

/// <summary>
/// 把主机主显示器临时切到控制端的分辨率（ChangeDisplaySettingsEx，动态切换不写注册表），
/// 会话结束时还原。
/// </summary>
public sealed class DisplayModeMatcher : IDisposable
{
    private readonly object _gate = new();
    private DisplayNative.DEVMODE? _original;

    public bool IsModified { get { lock (_gate) return _original != null; } }

    /// <summary>切到 width x height：有完全相同的模式就用它，否则取不超过该尺寸、宽高比最接近的最大模式（同尺寸取最高刷新率）。</summary>
    public bool MatchClientResolution(int width, int height, out string message)
    {
        lock (_gate)
        {
            try
            {
                if (width <= 0 || height <= 0)
                {
                    message = "显示模式匹配失败: 无效的分辨率";
                    return false;
                }
                var current = DisplayNative.NewDevMode();
                if (!DisplayNative.EnumDisplaySettings(null, DisplayNative.ENUM_CURRENT_SETTINGS, ref current))
                {
                    message = "显示模式匹配失败: 无法读取当前显示模式";
                    return false;
                }

                double wantAspect = (double)width / height;
                DisplayNative.DEVMODE? best = null;
                var mode = DisplayNative.NewDevMode();
                for (int i = 0; DisplayNative.EnumDisplaySettings(null, i, ref mode); i++)
                {
                    if (mode.dmBitsPerPel != current.dmBitsPerPel || mode.dmPelsWidth > width || mode.dmPelsHeight > height) continue;
                    if (best is not { } b || IsBetter(mode, b, wantAspect)) best = mode;
                }
                if (best is not { } target)
                {
                    message = $"显示模式匹配失败: 主机没有不超过 {width}x{height} 的显示模式";
                    return false;
                }
                if (target.dmPelsWidth == current.dmPelsWidth && target.dmPelsHeight == current.dmPelsHeight)
                {
                    message = $"主机分辨率已是 {current.dmPelsWidth}x{current.dmPelsHeight}";
                    return true;
                }

                target.dmFields = DisplayNative.DM_PELSWIDTH | DisplayNative.DM_PELSHEIGHT | DisplayNative.DM_DISPLAYFREQUENCY;
                int rc = DisplayNative.ChangeDisplaySettingsEx(null, ref target, 0, DisplayNative.CDS_FULLSCREEN, 0);
                if (rc != DisplayNative.DISP_CHANGE_SUCCESSFUL)
                {
                    message = $"显示模式切换失败 (代码 {rc})";
                    return false;
                }
                _original ??= current;
                message = $"主机分辨率已匹配为 {target.dmPelsWidth}x{target.dmPelsHeight} @{target.dmDisplayFrequency}Hz";
                return true;
            }
            catch (Exception ex)
            {
                message = "显示模式匹配失败: " + ex.Message;
                return false;
            }
        }
    }

    public bool RestoreOriginalMode(out string message)
    {
        lock (_gate)
        {
            if (_original is not { } original)
            {
                message = "显示模式未改动";
                return true;
            }
            try
            {
                original.dmFields = DisplayNative.DM_PELSWIDTH | DisplayNative.DM_PELSHEIGHT | DisplayNative.DM_DISPLAYFREQUENCY;
                int rc = DisplayNative.ChangeDisplaySettingsEx(null, ref original, 0, DisplayNative.CDS_FULLSCREEN, 0);
                if (rc != DisplayNative.DISP_CHANGE_SUCCESSFUL)
                {
                    // 退回注册表里保存的模式（动态切换从未写入注册表，即原模式）
                    rc = DisplayNative.ChangeDisplaySettingsEx(null, 0, 0, 0, 0);
                }
                _original = null;
                message = rc == DisplayNative.DISP_CHANGE_SUCCESSFUL
                    ? $"主机分辨率已还原为 {original.dmPelsWidth}x{original.dmPelsHeight}"
                    : $"主机分辨率还原失败 (代码 {rc})";
                return rc == DisplayNative.DISP_CHANGE_SUCCESSFUL;
            }
            catch (Exception ex)
            {
                message = "主机分辨率还原失败: " + ex.Message;
                return false;
            }
        }
    }

    public void Dispose()
    {
        if (IsModified) RestoreOriginalMode(out _);
    }

    private static bool IsBetter(DisplayNative.DEVMODE m, DisplayNative.DEVMODE b, double wantAspect)
    {
        double dm = Math.Abs((double)m.dmPelsWidth / m.dmPelsHeight - wantAspect);
        double db = Math.Abs((double)b.dmPelsWidth / b.dmPelsHeight - wantAspect);
        if (Math.Abs(dm - db) > 0.01) return dm < db;
        long am = (long)m.dmPelsWidth * m.dmPelsHeight, ab = (long)b.dmPelsWidth * b.dmPelsHeight;
        if (am != ab) return am > ab;
        return m.dmDisplayFrequency > b.dmDisplayFrequency;
    }
}

/// <summary>user32 显示设置 / 显示设备接口（DisplayModeMatcher 与 HardwareCapabilityProbe 共用）。</summary>
internal static class DisplayNative
{
    public const int ENUM_CURRENT_SETTINGS = -1;
    public const int DM_PELSWIDTH = 0x80000;
    public const int DM_PELSHEIGHT = 0x100000;
    public const int DM_DISPLAYFREQUENCY = 0x400000;
    public const int CDS_FULLSCREEN = 0x4;
    public const int DISP_CHANGE_SUCCESSFUL = 0;
    public const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    public static DEVMODE NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    public static DISPLAY_DEVICE NewDisplayDevice() => new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE displayDevice, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(string? deviceName, ref DEVMODE devMode, nint hwnd, int flags, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(string? deviceName, nint devMode, nint hwnd, int flags, nint lParam);
}
