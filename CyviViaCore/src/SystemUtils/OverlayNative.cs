/*
 * Wraps user32, gdi32 and kernel32 calls to create topmost overlay windows that let clicks
 * through, never activate and are excluded from screen capture. A caller's thread creates its
 * message queue with InitThreadQueue and registers a DefWindowProc-backed class with EnsureClass.
 * It then creates windows with CreateOverlay and runs its own GetMessage loop, which another
 * thread ends with PostQuit. GetMonitorRects reports each monitor's bounds.
 */
using System.Runtime.InteropServices;

namespace CyviVia.Core.SystemUtils;

/// <summary>
/// 纯 Win32 的置顶遮罩窗口（Core 不引用 WPF）：分层、点击穿透、不抢焦点，
/// 并用 SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE) 排除在屏幕采集之外。
/// PrivacyScreenController 与 LocalCursorMirror 共用。窗口须在自带消息循环的线程上创建。
/// </summary>
internal static class OverlayNative
{
    public const uint WM_QUIT = 0x0012;
    public const uint WM_TIMER = 0x0113;
    public const uint WM_HOTKEY = 0x0312;
    /// <summary>
    /// -1 as the insert-after handle places a window above all non-topmost windows.
    /// </summary>
    public const nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
    private const uint LWA_ALPHA = 0x2;
    /// <summary>
    /// Systems without exclude-from-capture support fail SetWindowDisplayAffinity with this value,
    /// which CreateOverlay treats as failure.
    /// </summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const int SW_SHOWNOACTIVATE = 4;
    private const int ERROR_CLASS_ALREADY_EXISTS = 1410;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nuint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    /// <summary>
    /// Unicode marshalling gives UTF-16 string pointers to match RegisterClassExW, and cbSize must
    /// equal this struct's marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    private delegate nint WndProc(nint hwnd, uint msg, nuint wParam, nint lParam);
    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    // 委托须常驻，否则被 GC 回收后窗口过程会崩溃
    private static readonly WndProc DefaultProc = DefWindowProc;
    /// <summary>
    /// Every registered class uses this one function pointer, so a single static delegate serves
    /// all overlay windows.
    /// </summary>
    private static readonly nint DefaultProcPtr = Marshal.GetFunctionPointerForDelegate(DefaultProc);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")] private static extern nint DefWindowProc(nint hwnd, uint msg, nuint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int w, int h, nint parent, nint menu, nint hInstance, nint param);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint crKey, byte alpha, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern int SetWindowRgn(nint hwnd, nint hRgn, bool redraw);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", EntryPoint = "GetMessageW")] public static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll", EntryPoint = "PeekMessageW")] private static extern bool PeekMessage(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")] public static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")] private static extern bool PostThreadMessage(uint threadId, uint msg, nuint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern nuint SetTimer(nint hwnd, nuint id, uint elapseMs, nint proc);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("gdi32.dll")] public static extern nint GetStockObject(int obj);
    [DllImport("gdi32.dll")] public static extern nint CreateSolidBrush(uint colorRef);
    [DllImport("gdi32.dll")] public static extern nint CreateEllipticRgn(int l, int t, int r, int b);

    /// <summary>在当前线程建立消息队列，返回线程 Id（供 PostQuit 使用）。</summary>
    public static uint InitThreadQueue()
    {
        // Peeking without removal makes Windows create the thread's message queue, so
        // PostThreadMessage from another thread works even before GetMessage is reached.
        PeekMessage(out _, 0, 0, 0, 0);
        return GetCurrentThreadId();
    }

    public static void PostQuit(uint threadId)
    {
        // Zero means no loop was started, so nothing is posted; posting errors are ignored.
        try { if (threadId != 0) PostThreadMessage(threadId, WM_QUIT, 0, 0); } catch { }
    }

    /// <summary>注册背景为 brush 的窗口类（重复注册视为成功）。</summary>
    public static void EnsureClass(string className, nint brush)
    {
        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = DefaultProcPtr,
            hInstance = GetModuleHandle(null),
            hbrBackground = brush,
            lpszClassName = className
        };
        // A zero atom with ERROR_CLASS_ALREADY_EXISTS is accepted, so a later thread can reuse the
        // class registered earlier in the process.
        if (RegisterClassEx(ref wc) == 0 && Marshal.GetLastWin32Error() != ERROR_CLASS_ALREADY_EXISTS)
            throw new InvalidOperationException("RegisterClassEx 失败: " + Marshal.GetLastWin32Error());
    }

    /// <summary>创建并显示一个不被采集的置顶点击穿透窗口；系统不支持排除采集（Win10 2004 之前）时返回 0。</summary>
    public static nint CreateOverlay(string className, int x, int y, int w, int h)
    {
        // WS_EX_TRANSPARENT with WS_EX_LAYERED lets clicks pass through, WS_EX_TOOLWINDOW keeps
        // the window off the taskbar and Alt+Tab, and WS_EX_NOACTIVATE stops it taking focus.
        var hwnd = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE,
            className, "", WS_POPUP, x, y, w, h, 0, 0, GetModuleHandle(null), 0);
        if (hwnd == 0) return 0;
        // The layered style is required for click-through, so the window is set to full opacity to
        // draw normally.
        SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
        if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
        {
            // A window that cannot be excluded from capture is destroyed before it is ever shown,
            // so it never appears in captured frames.
            DestroyWindow(hwnd);
            return 0;
        }
        ShowWindow(hwnd, SW_SHOWNOACTIVATE);
        // Re-asserts topmost order after showing, without moving, resizing or activating the
        // window.
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        return hwnd;
    }

    public static List<RECT> GetMonitorRects()
    {
        var rects = new List<RECT>();
        // The callback only has to live for this synchronous call. One rectangle is added per
        // monitor, in enumeration order.
        EnumDisplayMonitors(0, 0, (nint m, nint dc, ref RECT r, nint d) => { rects.Add(r); return true; }, 0);
        return rects;
    }
}
