/*
 * Runs the viewer side of a remote-control session. The constructor connects the video surface
 * host, decoder, D3D11 renderer and audio player, and StartSession builds a PcRemoteClientSession.
 * The session's events are marshalled onto the dispatcher to switch between the status overlay and
 * the video, feed frames to the decoder, and refresh the timer, signal bars and HUD. Keys reach
 * the remote three ways: surface raw key events, the window message hook, and a global low-level
 * hook for system combinations; all end in SendKey with a modifier bitmask. Menu handlers change
 * private target fields and then call PushStreamConfig. StopSessionOnly and OnClosing tear things
 * down in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using CyviVia.Core.Client;

namespace CyviVia.Host;

public partial class RemoteViewerWindow : Window
{
    /// <summary>
    /// Key message ids, matched both in WindowMessageHook and against the wParam the low-level hook
    /// receives; the SYS variants are the ones Windows sends when Alt is involved.
    /// </summary>
    private const int WM_KEYDOWN    = 0x0100;
    private const int WM_KEYUP      = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP   = 0x0105;
    /// <summary>
    /// Delivered to this window only after AddClipboardFormatListener succeeds in
    /// OnSourceInitialized.
    /// </summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    /// <summary>
    /// Called once from OnSourceInitialized; the returned HRESULT is ignored and any exception is
    /// swallowed there.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Reports key state as of the message being processed by this thread, which suits
    /// HandleKeyboardMessage because it runs from queued key messages.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    /// <summary>
    /// Reports the physical key state at the moment of the call; the low-level hook uses it because
    /// the hook runs before the thread's queued key state is updated.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int nVirtKey);

    /// <summary>
    /// Used with IsChild by IsViewerWindowForeground so that the global hook acts only while this
    /// viewer or one of its child windows has focus.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool IsChild(nint hWndParent, nint hWnd);

    /// <summary>
    /// Installed with thread id 0, so the hook sees keyboard input for the whole desktop. The
    /// delegate passed in must stay referenced in _llKbHookProc for as long as the hook is
    /// installed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    /// <summary>
    /// Passing the event on lets the rest of the system see the key; the hook skips this call for
    /// forwarded keys so that Windows never acts on them locally.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Called with null to get the module handle of the running executable, which SetWindowsHookEx
    /// needs as hMod for a low-level hook.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>
    /// Registers the viewer HWND for WM_CLIPBOARDUPDATE; the boolean result is stored so that
    /// OnClosing unregisters only a listener that was actually added.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(nint hwnd);

    /// <summary>
    /// Fills a rectangle in screen coordinates; IsScreenPointInsideViewer compares drag positions
    /// reported by the surface host against it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT lpRect);

    /// <summary>
    /// Hook type id for the global low-level keyboard hook.
    /// </summary>
    private const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Bit in KBDLLHOOKSTRUCT.flags set for extended keys; it is turned into the 0xE000 scan-code
    /// prefix before sending.
    /// </summary>
    private const uint LLKHF_EXTENDED = 0x01;
    /// <summary>
    /// Set for input synthesized by software rather than typed; the hook ignores such keys
    /// entirely.
    /// </summary>
    private const uint LLKHF_INJECTED = 0x10;
    /// <summary>
    /// Set when Alt is held for this key event; it is ORed with the async Alt state when computing
    /// the Alt modifier.
    /// </summary>
    private const uint LLKHF_ALTDOWN = 0x20;

    /// <summary>
    /// Field order and sizes must match the native structure, because Marshal.PtrToStructure reads
    /// it straight from the hook's lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        /// <summary>
        /// Pointer-sized, so the layout stays correct for both 32-bit and 64-bit processes.
        /// </summary>
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Managed signature of the native hook callback; LowLevelKeyboardHookProc is assigned to a
    /// field of this type before it is installed.
    /// </summary>
    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Counterpart of AddClipboardFormatListener, called from OnClosing only when
    /// _clipboardListenerAdded is true.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(nint hwnd);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Target peer, fixed for the window's lifetime; reconnecting reuses it together with the
    /// current _options.
    /// </summary>
    private readonly RemotePeerInfo _peer;
    private readonly HostSettings _localSettings;
    /// <summary>
    /// Not readonly, because PushStreamConfig replaces it through a `with` copy; reconnects and the
    /// "+" new-connection button start from the latest choices.
    /// </summary>
    private PcClientConnectOptions _options;

    /// <summary>
    /// One renderer shared by _videoHost (which supplies the surface HWND) and _decoder (which
    /// draws into it); it is disposed last in OnClosing.
    /// </summary>
    private readonly D3D11VideoRenderer _renderer = new();
    private readonly PcVideoDecoderEngine _decoder;
    private readonly PcAudioPlayer _audioPlayer = new();
    private readonly VideoSurfaceHwndHost _videoHost;

    /// <summary>
    /// Created in the Loaded handler with this window as owner, so all three child windows are null
    /// before then and every use is null-conditional.
    /// </summary>
    private ViewerTelemetryHudWindow? _hudWindow;
    private ViewerDragGhostWindow? _dragGhostWindow;
    private ViewerTransferProgressWindow? _transferProgressWindow;
    /// <summary>
    /// Current session. StartSession replaces it and StopSessionOnly clears it; the Disconnected
    /// handler compares against it by reference to ignore events from a replaced session.
    /// </summary>
    private PcRemoteClientSession? _session;
    private PcDragDropTransferManager? _transferManager;
    /// <summary>
    /// Incremented on every drag-out border crossing; a probe result is applied only if its
    /// captured number still matches, so a slow probe from an older drag cannot take over a newer
    /// one.
    /// </summary>
    private int _dragOutSeq;
    /// <summary>
    /// Remote entries currently being dragged over the local desktop. Non-null means the surface
    /// host has engaged the drag-out hijack, and moves or releases act on these items.
    /// </summary>
    private List<DragSourceEntryDto>? _activeDragOutItems;
    /// <summary>
    /// Holds the _dragOutSeq of a drag whose mouse button was released before its probe answered,
    /// with the release point in the next two fields; 0 means nothing is pending.
    /// </summary>
    private int _pendingFastFlickReleaseSeq;
    private int _pendingFastFlickX;
    private int _pendingFastFlickY;
    /// <summary>
    /// Time of the last local shell drop-target lookup; lookups during drag-out moves are throttled
    /// to one per 140 ms.
    /// </summary>
    private long _lastLocalHoverResolveMs;
    private bool _enableDragDropFiles = true;
    /// <summary>
    /// Volatile because a thread-pool task writes the resolved target label while the UI-side move
    /// handler reads it.
    /// </summary>
    private volatile string _liveLocalHoverLabel = "松开鼠标即可保存到目标位置";

    private HwndSource? _hwndSource;
    private IntPtr _viewerHwnd;
    /// <summary>
    /// Zero while no global hook is installed; InstallLowLevelKeyboardHook uses that as its guard
    /// against installing twice.
    /// </summary>
    private IntPtr _llKbHookHandle;
    private LowLevelKeyboardProc? _llKbHookProc;
    /// <summary>
    /// Track whether a Win key was forwarded down to the remote, so later keys pressed while it is
    /// held are also captured and carry the Win modifier bit. Cleared on deactivation and on hook
    /// removal.
    /// </summary>
    private bool _remoteLWinDown;
    private bool _remoteRWinDown;
    private bool _clipboardListenerAdded;
    /// <summary>
    /// Last clipboard text applied from, or sent to, the remote. A local clipboard change equal to
    /// it is not sent, which stops the two sides from echoing the same text back and forth.
    /// </summary>
    private string _lastAppliedRemoteClipboard = "";

    /// <summary>
    /// Becomes true on the first decoded frame or the first received frame, whichever is handled
    /// first. Keyboard forwarding, drag-drop and the HUD are all gated on it.
    /// </summary>
    private bool _videoVisible;
    private bool _isFullscreen;
    private bool _isPipMode;
    private bool _isMuted;
    private bool _sendSystemShortcuts = true;
    private bool _syncClipboard = true;
    private bool _fpsPriorityMode;
    private bool _showHud = true;
    private bool _autoLockOnDisconnect;
    private bool _hideTopBarInFullscreen = true;
    private bool _hideRemoteCursor = true;
    private bool _hostMuted;
    private bool _hostPrivacy;
    /// <summary>
    /// While true, the remote's RelativeMouseModeChanged event drives the mouse lock. F8 or an
    /// explicit Absolute or Relative menu choice sets it to false.
    /// </summary>
    private bool _autoFollowRelativeMouse = true;
    private int _activeDisplayId;
    /// <summary>
    /// Throttle state for the 3-second diagnostic stats log; the two counters hold the packet
    /// totals at the last log, so each entry can show how many were sent since then.
    /// </summary>
    private long _lastDiagLogTickMs;
    private long _lastLoggedMouseTx;
    private long _lastLoggedKeyTx;
    private List<DisplayInfoDto> _remoteDisplays = new();
    private string _activeCodec = "hevc";
    private int _targetFps = 120;
    private int _targetBitrateKbps = 100000;
    private int _targetMaxWidth = 3840;
    /// <summary>
    /// Starts true because XAML coerces slider values while InitializeComponent runs.
    /// SldWindowOpacity, for example, goes from 0 up to its Minimum of 35; without the guard that
    /// change would set the window Opacity to 0.35.
    /// </summary>
    private bool _updatingSliders = true;

    /// <summary>
    /// Window state and resize mode captured when entering fullscreen, and restored on exit.
    /// </summary>
    private WindowState _savedWindowState;
    private ResizeMode  _savedResizeMode = ResizeMode.CanResize;
    /// <summary>
    /// Size captured on entering PiP; restoring applies at least 900 × 560.
    /// </summary>
    private double _savedWidth = 1360, _savedHeight = 820;
    /// <summary>
    /// Hides the toolbar 900 ms after the pointer leaves it in fullscreen; the check runs on the UI
    /// thread because it is a DispatcherTimer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _fullscreenBarHideTimer;

    /// <summary>
    /// Copies the initial stream choices from options into the mutable target fields, wires
    /// surface, decoder and window events, and defers session start to Loaded.
    /// </summary>
    public RemoteViewerWindow(RemotePeerInfo peer, HostSettings localSettings, PcClientConnectOptions options)
    {
        InitializeComponent();

        _peer = peer;
        _localSettings = localSettings;
        _options = options;
        _activeCodec = options.PreferredCodec;
        _targetFps = options.TargetFps;
        _targetBitrateKbps = options.BitrateKbps;
        _targetMaxWidth = options.MaxWidth;
        // Compared case-insensitively, so "FPS" or "Fps" also turns on frame-rate priority; any
        // other value means quality priority.
        _fpsPriorityMode = string.Equals(options.StreamPriority, "fps", StringComparison.OrdinalIgnoreCase);
        _isMuted = !options.AudioEnabled;
        _hideRemoteCursor = options.HideRemoteCursor;
        _syncClipboard = localSettings.AllowClipboardSync;

        Title = "CyviVia · " + peer.HostName;
        TxtPeerName.Text = peer.HostName;

        // The host and the decoder share _renderer, so decoded frames draw into the surface HWND
        // that the host creates.
        _videoHost = new VideoSurfaceHwndHost(_renderer);
        _decoder = new PcVideoDecoderEngine(_renderer);
        // The decoder can ask for a keyframe; with no session the request is dropped by the
        // null-conditional call.
        _decoder.RequestKeyframeNeeded += () => _session?.RequestKeyframe();
        _decoder.CodecFallbackRequested += OnDecoderCodecFallback;
        // One of two places that reveal the video; VideoFrameReceived has the same block. The
        // _videoVisible check inside the dispatched action makes the second reveal a no-op.
        _decoder.ResolutionOrDecoderChanged += (w, h, name) =>
        {
            PcClientDiagLogger.Info("Decoder", $"Active='{name}' video={w}x{h} surface={_renderer.SurfaceWidth}x{_renderer.SurfaceHeight}");
            Dispatcher.BeginInvoke(() =>
            {
                if (!_videoVisible)
                {
                    _videoVisible = true;
                    StatusOverlay.Visibility = Visibility.Collapsed;
                    VideoHostContainer.Visibility = Visibility.Visible;
                    _videoHost.FocusSurface();
                    UpdateHudVisibility();
                }
            });
        };

        // The renderer is bound to the surface only once the HWND exists. A failed Initialize is
        // logged but not otherwise handled here.
        _videoHost.SurfaceCreated += (hwnd, w, h) =>
        {
            var ok = _renderer.Initialize(hwnd, w, h);
            PcClientDiagLogger.Info("Renderer", $"D3D11 init ok={ok} hwnd=0x{hwnd:X} size={w}x{h}");
        };
        // Mouse values, normalized position and relative deltas alike, are forwarded unchanged;
        // before a session exists they are dropped.
        _videoHost.MouseEvent += (action, btn, wheel, nx, ny, dx, dy) =>
        {
            _session?.SendMouse(action, btn, wheel, nx, ny, dx, dy);
        };
        // Raw keys from the surface go through the same HandleKeyboardMessage as keys seen by the
        // window hook, so local hotkeys behave the same whichever path delivers them.
        _videoHost.RawKeyEvent += (isDown, vk, scan, isExt) =>
        {
            HandleKeyboardMessage(isDown, vk, scan, isExt);
        };
        // A click on the video activates the viewer and closes the control menu, since an open
        // menu stops the low-level hook from forwarding keys.
        _videoHost.SurfaceClicked += () =>
        {
            if (!IsActive) Activate();
            if (ControlCenterMenu.IsOpen) ControlCenterMenu.IsOpen = false;
        };
        // In fullscreen with the bar hidden, moving to y ≤ 6 at the top of the surface reveals the
        // toolbar. The height check posts ShowFullscreenToolbar only while the bar is collapsed,
        // not on every hover move.
        _videoHost.SurfaceTopHoverY += y =>
        {
            if (_isFullscreen && _hideTopBarInFullscreen && y <= 6)
            {
                if (ToolbarRow.Height.Value < 10)
                    Dispatcher.BeginInvoke(ShowFullscreenToolbar);
            }
        };
        // Only shows the banner; the transfer starts in ExternalFilesDropped. The gate matches the
        // one used by the drop and drag-over handlers.
        _videoHost.ExternalFilesDragEnter += (paths, nx, ny) =>
        {
            if (!_enableDragDropFiles || !_videoVisible || _session?.IsAuthenticated != true) return;
            Dispatcher.BeginInvoke(() =>
            {
                _dragGhostWindow?.ShowTopBannerOverOwner(this,
                    "释放即可传输 " + DescribePathBatch(paths) + " 到 " + _peer.HostName,
                    "将自动识别鼠标下方远程文件夹或桌面并开始传输");
            });
        };
        _videoHost.ExternalFilesDragLeave += () =>
        {
            Dispatcher.BeginInvoke(() => _dragGhostWindow?.HideSmooth());
        };
        // The ghost is hidden whether or not the drop is accepted, and the drop position is passed
        // on as normalized coordinates.
        _videoHost.ExternalFilesDropped += (paths, nx, ny) =>
        {
            Dispatcher.BeginInvoke(() => _dragGhostWindow?.HideSmooth());
            if (!_enableDragDropFiles || !_videoVisible || _session?.IsAuthenticated != true) return;
            _ = HandleLocalDropToRemoteAsync(paths, nx, ny);
        };
        // Fires when a drag started on the remote leaves the surface; it starts the probe that
        // asks the remote whether files are being dragged.
        _videoHost.DragOutBorderCrossed += (sx, sy, cx, cy, tx, ty) =>
        {
            if (!_enableDragDropFiles || !_videoVisible || _session?.IsAuthenticated != true) return;
            HandleRemoteDragOutBorderCrossed(sx, sy, cx, cy, tx, ty);
        };
        // Move and release are not gated here; both handlers act only when drag-out items or a
        // pending probe exist.
        _videoHost.DragOutGlobalMove += (sx, sy) => HandleRemoteDragOutMove(sx, sy);
        _videoHost.DragOutGlobalRelease += (sx, sy, hijacked) => HandleRemoteDragOutRelease(sx, sy, hijacked);
        VideoHostContainer.Child = _videoHost;

        _fullscreenBarHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _fullscreenBarHideTimer.Tick += (_, _) =>
        {
            _fullscreenBarHideTimer.Stop();
            // Re-checks every condition at tick time, so the bar stays if fullscreen ended, hiding
            // was turned off, the pointer came back to the toolbar, or the menu is open.
            if (_isFullscreen && _hideTopBarInFullscreen && !TopToolbar.IsMouseOver && !ControlCenterMenu.IsOpen)
                ToolbarRow.Height = new GridLength(0);
        };
        // Runs before the window is shown, so menu checkmarks and sliders already reflect the
        // constructor's options.
        InitMenuStates();

        // The child windows need a loaded owner, and the session starts only after they exist so
        // that its first progress and stats events find them.
        Loaded += (_, _) =>
        {
            _hudWindow = new ViewerTelemetryHudWindow(this);
            _dragGhostWindow = new ViewerDragGhostWindow(this);
            _transferProgressWindow = new ViewerTransferProgressWindow(this);
            _transferProgressWindow.CancelRequested += () => _transferManager?.CancelCurrent();
            StartSession();
        };
        LocationChanged += (_, _) => { _hudWindow?.RepositionOverOwner(this); _transferProgressWindow?.RepositionOverOwner(this); };
        SizeChanged += (_, _) => { _hudWindow?.RepositionOverOwner(this); _transferProgressWindow?.RepositionOverOwner(this); };
        StateChanged += (_, _) =>
        {
            // Adds a 7 px margin only when maximized as a normal window; fullscreen, which also
            // maximizes, keeps a zero margin.
            var maximizedInWindow = WindowState == WindowState.Maximized && !_isFullscreen;
            RootViewerGrid.Margin = maximizedInWindow ? new Thickness(7) : new Thickness(0);
            UpdateHudVisibility();
        };
        // When focus leaves, key-up events go elsewhere. Clearing the Win tracking, dropping the
        // mouse lock and sending RELEASE_ALL_INPUT keeps keys held at the switch from staying
        // pressed on the remote.
        Deactivated += (_, _) =>
        {
            _remoteLWinDown = false;
            _remoteRWinDown = false;
            if (_videoHost.IsRelativeMouseLocked)
            {
                _videoHost.SetRelativeMouseLock(false);
                SyncMouseModeCheckmarks();
            }
            _session?.SendShortcut("RELEASE_ALL_INPUT");
        };
    }

    /// <summary>
    /// Writes the sliders under the _updatingSliders guard so their handlers neither push a config
    /// nor change opacity or gain, then syncs every checkmark from the fields.
    /// </summary>
    private void InitMenuStates()
    {
        _updatingSliders = true;
        // Clamped to the slider range 8–500 Mbps: 100000 kbps shows 100, while 5000 kbps shows 8
        // even though _targetBitrateKbps stays 5000.
        SldCustomBitrate.Value = Math.Clamp(_targetBitrateKbps / 1000, 8, 500);
        TxtCustomBitrateVal.Text = $"{(int)SldCustomBitrate.Value} Mbps";
        SldWindowOpacity.Value = 100;
        SldRemoteAudioGain.Value = 100;
        _updatingSliders = false;

        SyncQualityCheckmarks();
        SyncAudioVisuals();

        MiSyncClipboard.IsChecked = _syncClipboard;
        MiDragDropFiles.IsChecked = _enableDragDropFiles;
        _videoHost.IsDragDropEnabled = _enableDragDropFiles;
        MiSendSysKeys.IsChecked = _sendSystemShortcuts;
        MiHideRemoteCursor.IsChecked = _hideRemoteCursor;
        MiShowHud.IsChecked = _showHud;
        MiHideBarInFs.IsChecked = _hideTopBarInFullscreen;
        SyncMouseModeCheckmarks();
    }

    /// <summary>
    /// The HWND first exists here, so the message hook, the clipboard listener and the global
    /// keyboard hook are all installed from this override.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        _viewerHwnd = hwnd;
        if (hwnd != IntPtr.Zero)
        {
            try
            {
                int v = 2;
                // Sets a DWM attribute on the window; exceptions are swallowed and the return code
                // is not checked.
                DwmSetWindowAttribute(hwnd, 33, ref v, 4);
            }
            catch { }

            _hwndSource = HwndSource.FromHwnd(hwnd);
            // The hook sees messages before WPF handles them, which lets key messages be marked
            // handled and clipboard updates be caught.
            _hwndSource?.AddHook(WindowMessageHook);
            try { _clipboardListenerAdded = AddClipboardFormatListener(hwnd); }
            catch { }
            InstallLowLevelKeyboardHook();
        }
    }

    /// <summary>
    /// Does nothing while a hook is installed. The delegate is stored in a field before it goes to
    /// native code. If installation fails the handle stays zero and system combinations simply are
    /// not captured.
    /// </summary>
    private void InstallLowLevelKeyboardHook()
    {
        if (_llKbHookHandle != IntPtr.Zero) return;
        try
        {
            _llKbHookProc = LowLevelKeyboardHookProc;
            var hMod = GetModuleHandle(null);
            _llKbHookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _llKbHookProc, hMod, 0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the handle and the Win tracking even if unhooking throws, so a later install and the
    /// next key sequence both start clean.
    /// </summary>
    private void UninstallLowLevelKeyboardHook()
    {
        if (_llKbHookHandle != IntPtr.Zero)
        {
            try { UnhookWindowsHookEx(_llKbHookHandle); } catch { }
            _llKbHookHandle = IntPtr.Zero;
        }
        _llKbHookProc = null;
        _remoteLWinDown = false;
        _remoteRWinDown = false;
    }

    /// <summary>
    /// The video surface is a child HWND, so focus on it counts as the viewer being foreground as
    /// well.
    /// </summary>
    private bool IsViewerWindowForeground()
    {
        if (_viewerHwnd == IntPtr.Zero) return false;
        var fg = GetForegroundWindow();
        if (fg == IntPtr.Zero) return false;
        return fg == _viewerHwnd || IsChild(_viewerHwnd, fg);
    }

    /// <summary>
    /// Captures only the key combinations Windows would act on locally and sends them to the remote
    /// directly, swallowing them. All other keys continue normally and reach the remote through the
    /// message path.
    /// </summary>
    private IntPtr LowLevelKeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // Forwards only while system shortcuts are enabled, video is shown, the session is
            // authenticated, the control menu is closed and the viewer has focus; otherwise every
            // key passes through untouched.
            if (nCode >= 0 && _sendSystemShortcuts && _videoVisible && _session?.IsAuthenticated == true
                && !ControlCenterMenu.IsOpen && IsViewerWindowForeground())
            {
                int msg = wParam.ToInt32();
                bool isDown = msg is WM_KEYDOWN or WM_SYSKEYDOWN;
                bool isUp = msg is WM_KEYUP or WM_SYSKEYUP;
                if (isDown || isUp)
                {
                    var kb = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                        // Software-injected keys are never forwarded.
                        if ((kb.flags & LLKHF_INJECTED) == 0)
                        {
                            // vkCode is narrowed to 16 bits and scanCode to its low byte; the
                            // extended bit travels separately in the flags.
                            ushort vk = (ushort)(kb.vkCode & 0xFFFF);
                            ushort scan = (ushort)(kb.scanCode & 0xFF);
                            bool ext = (kb.flags & LLKHF_EXTENDED) != 0;
                            bool ctrl = (GetAsyncKeyState(0x11) & 0x8000) != 0;
                            // Alt counts as held if either the async state or the hook's ALTDOWN
                            // flag says so.
                            bool alt = (GetAsyncKeyState(0x12) & 0x8000) != 0 || (kb.flags & LLKHF_ALTDOWN) != 0;
                            bool shift = (GetAsyncKeyState(0x10) & 0x8000) != 0;
                            bool isWinKey = vk == 0x5B || vk == 0x5C;
                            bool isBareHotkey = vk is 0x77 or 0x7A;
                            // Local viewer hotkeys (Ctrl+Alt+F, U, G or Right arrow, and bare F8
                            // or F11) are left alone here, so that HandleKeyboardMessage sees them
                            // and acts on them locally.
                            bool isViewerHotkey = (ctrl && alt && (vk is 0x46 or 0x55 or 0x47 or 0x27)) || isBareHotkey;
                            if (!isViewerHotkey)
                            {
                                bool winHeld = _remoteLWinDown || _remoteRWinDown;
                                // Captures the Win keys, any key while a forwarded Win key is
                                // down, Alt with Tab, Esc, F4 or Space, Ctrl+Esc, and Print
                                // Screen. These are the combinations the shell would otherwise
                                // handle before the window saw them.
                                bool shouldSendRemote =
                                    isWinKey ||
                                    winHeld ||
                                    (alt && (vk is 0x09 or 0x1B or 0x73 or 0x20)) ||
                                    (ctrl && vk == 0x1B) ||
                                    vk == 0x2C;
                                if (shouldSendRemote)
                                {
                                    // Win down and up update the tracking, so that once Win is
                                    // released, later keys fall back to the normal message path.
                                    if (vk == 0x5B) _remoteLWinDown = isDown;
                                    else if (vk == 0x5C) _remoteRWinDown = isDown;

                                    // Modifier bitmask sent with every key: Ctrl 1, Alt 2, Shift
                                    // 4, Win 8. Ctrl+Alt held while Tab is pressed gives 3.
                                    byte mods = 0;
                                    if (ctrl) mods |= 1;
                                    if (alt) mods |= 2;
                                    if (shift) mods |= 4;
                                    if (_remoteLWinDown || _remoteRWinDown || isWinKey) mods |= 8;
                                    // Extended keys carry a 0xE000 prefix on the scan code, so
                                    // scan 0x1D with the extended flag is sent as 0xE01D.
                                    if (ext) scan |= 0xE000;

                                    _session?.SendKey(isDown ? KeyAction.Down : KeyAction.Up, mods, vk, scan);
                                    // A non-zero return without calling the next hook swallows the
                                    // key, so the local shell never sees it.
                                    return new IntPtr(1);
                                }
                            }
                        }
                }
            }
        }
        catch { }
        // Also reached when anything above throws, so an error inside the hook never blocks local
        // typing.
        return CallNextHookEx(_llKbHookHandle, nCode, wParam, lParam);
    }

    /// <summary>
    /// Clipboard updates are handled before the connection gate, since OnLocalClipboardChanged
    /// applies its own checks; key messages are forwarded only while video is shown and the session
    /// is authenticated.
    /// </summary>
    private IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            OnLocalClipboardChanged();
            return IntPtr.Zero;
        }

        if (!_videoVisible || _session?.IsAuthenticated != true) return IntPtr.Zero;

        if (msg is WM_KEYDOWN or WM_KEYUP or WM_SYSKEYDOWN or WM_SYSKEYUP)
        {
            bool isDown = msg is WM_KEYDOWN or WM_SYSKEYDOWN;
            ushort vk = (ushort)(wParam.ToInt64() & 0xFFFF);
            // Key messages pack the scan code in lParam bits 16–23 and the extended-key flag in
            // bit 24.
            ushort scan = (ushort)((lParam.ToInt64() >> 16) & 0xFF);
            bool ext = (lParam.ToInt64() & (1L << 24)) != 0;
            if (HandleKeyboardMessage(isDown, vk, scan, ext))
            {
                // Marking the message handled stops WPF from also routing the key to focused
                // controls in the viewer.
                handled = true;
                return IntPtr.Zero;
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns true when it consumed the key. Local hotkeys are checked first, then the
    /// system-shortcut suppression, and everything else is forwarded to the remote. Modifiers come
    /// from GetKeyState because this runs from queued messages.
    /// </summary>
    private bool HandleKeyboardMessage(bool isDown, ushort vk, ushort scan, bool isExtended)
    {
        if (!_videoVisible || _session?.IsAuthenticated != true) return false;

        bool ctrl = (GetKeyState(0x11) & 0x8000) != 0;
        bool alt = (GetKeyState(0x12) & 0x8000) != 0;

        // F8 toggles the relative mouse lock and switches to manual mouse mode, so later remote
        // mode changes no longer override the choice.
        if (isDown && vk == 0x77)
        {
            _autoFollowRelativeMouse = false;
            _videoHost.SetRelativeMouseLock(!_videoHost.IsRelativeMouseLocked);
            SyncMouseModeCheckmarks();
            return true;
        }

        // While the mouse is locked, pressing Ctrl or Alt while the other is held unlocks it. The
        // key itself is consumed and not sent to the remote.
        if (isDown && _videoHost.IsRelativeMouseLocked && ctrl && alt && (vk == 0x11 || vk == 0x12))
        {
            _videoHost.SetRelativeMouseLock(false);
            SyncMouseModeCheckmarks();
            return true;
        }

        // F11 or Ctrl+Alt+F toggles fullscreen, matching the menu gesture.
        if (isDown && (vk == 0x7A || ctrl && alt && vk == 0x46))
        {
            ToggleFullscreen();
            return true;
        }
        if (isDown && ctrl && alt && vk == 0x55)
        {
            TogglePipMode();
            return true;
        }
        // Ctrl+Alt+G toggles hiding the toolbar in fullscreen and applies the new height right
        // away if already fullscreen.
        if (isDown && ctrl && alt && vk == 0x47)
        {
            _hideTopBarInFullscreen = !_hideTopBarInFullscreen;
            MiHideBarInFs.IsChecked = _hideTopBarInFullscreen;
            if (_isFullscreen) ToolbarRow.Height = new GridLength(_hideTopBarInFullscreen ? 0 : 38);
            return true;
        }
        if (isDown && ctrl && alt && vk == 0x27)
        {
            CycleNextDisplay();
            return true;
        }

        // With system shortcuts turned off, the Win keys and Alt+Tab return false, so they stay
        // with the local system instead of going to the remote.
        if (!_sendSystemShortcuts)
        {
            if (vk == 0x5B || vk == 0x5C || (alt && vk == 0x09)) return false;
        }

        byte mods = 0;
        if (ctrl) mods |= 1;
        if (alt) mods |= 2;
        if ((GetKeyState(0x10) & 0x8000) != 0) mods |= 4;
        // The Win bit is set if either Win key is down, using the same bitmask layout as the
        // low-level hook.
        if ((GetKeyState(0x5B) & 0x8000) != 0 || (GetKeyState(0x5C) & 0x8000) != 0) mods |= 8;
        if (isExtended) scan |= 0xE000;
        // Not null-conditional; the IsAuthenticated check at the top already returned when
        // _session was null.
        _session.SendKey(isDown ? KeyAction.Down : KeyAction.Up, mods, vk, scan);
        return true;
    }

    /// <summary>
    /// Always disposes the old session first, then resets the overlay to its connecting state. The
    /// decoder is started before the new session exists, so early frames find it running.
    /// </summary>
    private void StartSession()
    {
        StopSessionOnly();

        _videoVisible = false;
        VideoHostContainer.Visibility = Visibility.Collapsed;
        StatusOverlay.Visibility = Visibility.Visible;
        PinPromptPanel.Visibility = Visibility.Collapsed;
        ErrorButtonsPanel.Visibility = Visibility.Collapsed;
        TxtOverlayTitle.Text = "正在连接 " + _peer.HostName + "...";
        TxtOverlayDetail.Text = "正在探测局域网极速直连与公网 IPv6 / P2P 通道...";
        TxtTopTimer.Text = "00:00:00";
        UpdateHudVisibility();

        _decoder.Start();
        _audioPlayer.Muted = _isMuted;

        // The session gets a callback that reads the decoder's rendered-frame count when it needs
        // it.
        var session = new PcRemoteClientSession(_peer, _localSettings, _options, () => _decoder.ConsumeRenderedFrameCount());
        _session = session;
        // Each session gets its own transfer manager; StopSessionOnly disposes it before the
        // session.
        var transfers = new PcDragDropTransferManager(session);
        transfers.ProgressChanged += prog => Dispatcher.BeginInvoke(() =>
            _transferProgressWindow?.UpdateProgress(this, prog, _peer.HostName));
        _transferManager = transfers;
        // Status text replaces the overlay detail only while the video is hidden, so late status
        // events do not touch a live view.
        session.StatusChanged += status => Dispatcher.BeginInvoke(() => { if (!_videoVisible) TxtOverlayDetail.Text = status; });
        // Host warnings (e.g. an elevated window that input cannot reach) show for 4 s in the top
        // banner over the video, unless a drag ghost or another banner has replaced them. A notice
        // that the host's user turned the privacy screen off also unchecks it here, so the next
        // PushStreamConfig does not turn it back on.
        session.HostNoticeReceived += notice => Dispatcher.BeginInvoke(async () =>
        {
            const string privacyOffPrefix = "[PRIVACY_OFF_BY_PC]";
            if (notice.StartsWith(privacyOffPrefix, StringComparison.Ordinal))
            {
                _hostPrivacy = false;
                MiHostPrivacy.IsChecked = false;
                notice = notice.Substring(privacyOffPrefix.Length).TrimStart();
            }
            _dragGhostWindow?.ShowTopBannerOverOwner(this, "被控端提示", notice);
            var shownCount = _dragGhostWindow?.ShowCount;
            await Task.Delay(4000);
            if (_dragGhostWindow?.ShowCount == shownCount) _dragGhostWindow?.HideSmooth();
        });
        // Shows the PIN panel and clears any previous entry; SubmitEnteredPin hands the typed PIN
        // back to the session.
        session.PinRequired += (hostName, deviceId, nonce) =>
        {
            PcClientDiagLogger.Info("Auth", $"PIN required by '{hostName}' ({deviceId})");
            Dispatcher.BeginInvoke(() =>
            {
                TxtOverlayTitle.Text = "需要输入连接密码 · " + hostName;
                TxtOverlayDetail.Text = "目标电脑已开启 6 位连接密码保护";
                PinPromptPanel.Visibility = Visibility.Visible;
                ErrorButtonsPanel.Visibility = Visibility.Collapsed;
                PwdPinInput.Clear();
                PwdPinInput.Focus();
            });
        };

        session.Connected += (ack, modeLabel) =>
        {
            PcClientDiagLogger.Info("Session", $"Connected OK: host='{ack.HostName}' mode='{modeLabel}' codec='{ack.Codec}' {ack.VideoWidth}x{ack.VideoHeight}@{ack.Fps} displays={ack.Displays?.Count ?? 0} elevated={ack.IsElevated}");
            Dispatcher.BeginInvoke(() =>
            {
                Title = $"CyviVia · {ack.HostName} ({modeLabel})";
                TxtPeerName.Text = ack.HostName;
                TxtOverlayTitle.Text = "已连接到 " + ack.HostName;
                TxtOverlayDetail.Text = "正在初始化 D3D11 硬件零拷贝画面...";
                PinPromptPanel.Visibility = Visibility.Collapsed;
                RouteBadgeDot.ToolTip = "当前通道：" + modeLabel;
                // A null display list is treated as empty, which leaves the tab text at its
                // default.
                UpdateDisplaysList(ack.Displays ?? new List<DisplayInfoDto>(), ack.ActiveDisplayId);
            });
        };

        session.DisplaysUpdated += (displays, activeId) => Dispatcher.BeginInvoke(() => UpdateDisplaysList(displays, activeId));

        // Checking _videoVisible before posting avoids queuing a dispatcher action for every frame
        // once video is shown. Every frame goes to the decoder, including those that arrive before
        // the reveal runs.
        session.VideoFrameReceived += frame =>
        {
            if (!_videoVisible)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!_videoVisible)
                    {
                        _videoVisible = true;
                        StatusOverlay.Visibility = Visibility.Collapsed;
                        VideoHostContainer.Visibility = Visibility.Visible;
                        _videoHost.FocusSurface();
                        UpdateHudVisibility();
                    }
                });
            }

            _decoder.SubmitFrame(frame);
        };

        session.AudioFrameReceived += (sr, ch, pcm) =>
        {
            // Audio is dropped locally while muted; the host is also told through AudioEnabled in
            // PushStreamConfig.
            if (!_isMuted) _audioPlayer.SubmitPcm(sr, ch, pcm);
        };

        session.ClipboardReceived += text =>
        {
            if (!_syncClipboard || string.IsNullOrEmpty(text)) return;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Recorded before Clipboard.SetText, so the WM_CLIPBOARDUPDATE caused by this
                    // write matches in OnLocalClipboardChanged and is not sent back to the remote.
                    _lastAppliedRemoteClipboard = text;
                    Clipboard.SetText(text);
                }
                catch
                {
                }
            });
        };

        // Only followed in automatic mode, and applied only while the viewer is active with video
        // showing, so a background window never grabs the mouse.
        session.RelativeMouseModeChanged += relativeActive =>
        {
            if (!_autoFollowRelativeMouse) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (IsActive && _videoVisible)
                {
                    _videoHost.SetRelativeMouseLock(relativeActive);
                    SyncMouseModeCheckmarks();
                }
            });
        };

        session.StatsUpdated += stats =>
        {
            var nowTick = Environment.TickCount64;
            // Writes a diagnostic log entry at most every 3000 ms; mouse and key deltas count the
            // packets sent since the previous entry.
            if (nowTick - _lastDiagLogTickMs >= 3000)
            {
                _lastDiagLogTickMs = nowTick;
                var mouseTx = session.MousePacketsSent;
                var keyTx = session.KeyPacketsSent;
                var mouseDelta = mouseTx - _lastLoggedMouseTx;
                var keyDelta = keyTx - _lastLoggedKeyTx;
                _lastLoggedMouseTx = mouseTx;
                _lastLoggedKeyTx = keyTx;
                var vp = _renderer.CurrentViewport;
                PcClientDiagLogger.Info("Stats", $"mode={stats.ModeLabel} rxFps={stats.RxFps:0.0} rendFps={stats.RenderFps:0.0} br={stats.BitrateMbps:0.0}M rtt={stats.LatencyMs}ms video={stats.VideoWidth}x{stats.VideoHeight} codec={stats.CodecLabel} vp={vp.Left:0},{vp.Top:0},{vp.Width:0}x{vp.Height:0} mouseRx={_videoHost.MouseEventsReceived} mouseTx={mouseTx}(+{mouseDelta}) keyTx={keyTx}(+{keyDelta}) lastXY=({_videoHost.LastNormX:0.00},{_videoHost.LastNormY:0.00})");
            }

            Dispatcher.BeginInvoke(() =>
            {
                var ts = TimeSpan.FromSeconds(stats.DurationSec);
                string timeStr = $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
                TxtTopTimer.Text = timeStr;

                // Colour by latency: ≤20 ms green, ≤60 amber, else red. Bars 1–2 always take it,
                // bar 3 only up to 80 ms and bar 4 only up to 30 ms. So 25 ms gives four amber
                // bars, 45 ms three, and 100 ms two red bars.
                var sigBrush = new SolidColorBrush(
                    stats.LatencyMs <= 20 ? Color.FromRgb(16, 185, 129) :
                    stats.LatencyMs <= 60 ? Color.FromRgb(245, 158, 11) :
                    Color.FromRgb(239, 68, 68));
                SigBar1.Background = sigBrush;
                SigBar2.Background = sigBrush;
                SigBar3.Background = stats.LatencyMs <= 80 ? sigBrush : new SolidColorBrush(Color.FromRgb(203, 213, 225));
                SigBar4.Background = stats.LatencyMs <= 30 ? sigBrush : new SolidColorBrush(Color.FromRgb(203, 213, 225));

                // Uses the render rate once it is above 0.5, otherwise the receive rate. Sub-1
                // Mbps rates show in Kbps, so 0.85 becomes "850.0 Kbps".
                var displayFps = stats.RenderFps > 0.5 ? stats.RenderFps : stats.RxFps;
                var bitrateText = stats.BitrateMbps >= 1.0 ? $"{stats.BitrateMbps:0.0} Mbps" : $"{(stats.BitrateMbps * 1000.0):0.0} Kbps";
                // Frame time from the displayed rate: 60 fps gives 16.7, shown as "17 ms"; at 1
                // fps or less it shows 0.
                var frameMs = displayFps > 1 ? 1000.0 / displayFps : 0;
                // The route badge is picked from substrings of the session's mode label; any label
                // matching none of them shows as Cloud Relay.
                var routeBadge = stats.ModeLabel.Contains("极速") ? "LAN Direct" :
                                 stats.ModeLabel.Contains("IPv6") ? "IPv6 Direct" :
                                 stats.ModeLabel.Contains("P2P") ? "UDP P2P" : "Cloud Relay";

                // The last HUD line shows the requested bitrate in Mbps, not the measured rate
                // shown above it.
                var hudText = $"{timeStr}\n{routeBadge}\n{displayFps:0} fps\n{bitrateText}\n{stats.LatencyMs} ms\n{frameMs:0} ms frm.\n{stats.LossPercent:0.0}% loss\n{_targetBitrateKbps / 1000} Mbps";
                _hudWindow?.UpdateText(hudText);
                _hudWindow?.RepositionOverOwner(this);
            });
        };

        session.Disconnected += reason => 
        {
            PcClientDiagLogger.Warn("Session", "Disconnected: " + reason);
            Dispatcher.BeginInvoke(() =>
            {
                // A session replaced by reconnect can still raise Disconnected; the reference
                // check keeps it from covering the new session with the error overlay.
                if (!ReferenceEquals(_session, session)) return;
                _videoHost.SetRelativeMouseLock(false);
                _videoVisible = false;
                VideoHostContainer.Visibility = Visibility.Collapsed;
                StatusOverlay.Visibility = Visibility.Visible;
                PinPromptPanel.Visibility = Visibility.Collapsed;
                ErrorButtonsPanel.Visibility = Visibility.Visible;
                TxtOverlayTitle.Text = "远程连接已结束";
                TxtOverlayDetail.Text = reason;
                UpdateHudVisibility();
            });
        };

        session.Start();
    }

    /// <summary>
    /// Maps a failed codec id to a fallback: 3 goes to h264 and 1 to jpeg. Other ids, or a fallback
    /// equal to the current codec, change nothing, which also stops repeated requests from pushing
    /// the same config again.
    /// </summary>
    private void OnDecoderCodecFallback(byte failedCodecId, string reason)
    {
        PcClientDiagLogger.Warn("Decoder", $"Codec fallback requested from codecId={failedCodecId}: {reason}");
        Dispatcher.BeginInvoke(() =>
        {
            var fallback = failedCodecId switch
            {
                3 => "h264",
                1 => "jpeg",
                _ => ""
            };
            if (string.IsNullOrEmpty(fallback) || string.Equals(_activeCodec, fallback, StringComparison.OrdinalIgnoreCase))
                return;
            _activeCodec = fallback;
            SyncQualityCheckmarks();
            PushStreamConfig(restoreDisplay: null);
        });
    }

    /// <summary>
    /// Rebuilds the display tab, the menu headers and the switch submenu. If activeId is not in the
    /// list, the first display is shown instead; ids are zero-based and displayed with one added.
    /// </summary>
    private void UpdateDisplaysList(List<DisplayInfoDto> displays, int activeId)
    {
        _remoteDisplays = displays;
        _activeDisplayId = activeId;
        var activeDisp = displays.FirstOrDefault(d => d.Id == activeId) ?? displays.FirstOrDefault();
        var activeText = activeDisp != null ? $"显示屏 {activeDisp.Id + 1} ({activeDisp.Width}×{activeDisp.Height})" : "显示屏 1";
        BtnDisplayTab.Content = activeText;
        MiDisplayRoot.Header = activeText;

        // Primary screen size is converted from device-independent units to pixels: 1280 × 720 at
        // a 1.5 scale gives 1920 × 1080. If the DPI query throws, the unscaled values stay.
        int localMatchW = (int)SystemParameters.PrimaryScreenWidth;
        int localMatchH = (int)SystemParameters.PrimaryScreenHeight;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            localMatchW = (int)Math.Round(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX);
            localMatchH = (int)Math.Round(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY);
        }
        catch { }
        MiMatchLocalDisplay.Header = $"跟随当前显示屏 ({localMatchW} × {localMatchH})";
        if (activeDisp != null) MiMatchRemoteDisplay.Header = $"跟随被控端 ({activeDisp.Width} × {activeDisp.Height})";

        MiDisplaysSubList.Items.Clear();
        foreach (var disp in displays)
        {
            var mi = new MenuItem
            {
                Header = $"显示屏 {disp.Id + 1}{(disp.IsPrimary ? " (主屏)" : "")} · {disp.Width}×{disp.Height}",
                Style = (Style)FindResource("UuMenuItem"),
                IsChecked = disp.Id == activeId,
                Tag = disp.Id
            };
            // Each item captures its own display. Clicking sets the active id and pushes the
            // config; the checkmarks only change when the host reports back through
            // DisplaysUpdated.
            mi.Click += (_, _) =>
            {
                _activeDisplayId = disp.Id;
                PushStreamConfig();
            };
            MiDisplaysSubList.Items.Add(mi);
        }
        // The switch submenu appears only when there are at least two displays.
        MiDisplaysSubList.Visibility = displays.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Wraps around: with three displays and index 2 active, the next is index 0. An active id that
    /// is not found gives index -1, so the first display is chosen.
    /// </summary>
    private void CycleNextDisplay()
    {
        if (_remoteDisplays.Count <= 1) return;
        var idx = _remoteDisplays.FindIndex(d => d.Id == _activeDisplayId);
        var next = (idx + 1) % _remoteDisplays.Count;
        _activeDisplayId = _remoteDisplays[next].Id;
        PushStreamConfig();
    }

    /// <summary>
    /// Sends the full current stream state to the host, not just the changed field. Does nothing
    /// until the session is authenticated.
    /// </summary>
    private void PushStreamConfig(int? matchW = null, int? matchH = null, bool? restoreDisplay = null)
    {
        if (_session == null || !_session.IsAuthenticated) return;

        // Updates _options as well, so that reconnect and the "+" new-connection button start with
        // the current codec, rate, fps and audio choices.
        _options = _options with
        {
            PreferredCodec = _activeCodec,
            MaxWidth = _targetMaxWidth,
            TargetFps = _targetFps,
            BitrateKbps = _targetBitrateKbps,
            AudioEnabled = !_isMuted,
            StreamPriority = _fpsPriorityMode ? "fps" : "quality",
            HideRemoteCursor = _hideRemoteCursor
        };

        // Resolution matching is sent only when the caller passes a size (local match or a custom
        // resolution); RestoreDisplayMode only when following the remote display. Otherwise both
        // stay null.
        _session.UpdateStreamConfig(new StreamConfigDto
        {
            Codec = _activeCodec,
            MaxWidth = _targetMaxWidth,
            Fps = _targetFps,
            BitrateKbps = _targetBitrateKbps,
            AudioEnabled = !_isMuted,
            DisplayId = _activeDisplayId,
            StreamPriority = _fpsPriorityMode ? "fps" : "quality",
            FpsPriorityFloor = 60,
            HideRemoteCursor = _hideRemoteCursor,
            PrivacyScreen = _hostPrivacy,
            MuteHostAudio = _hostMuted,
            MatchClientWidth = matchW,
            MatchClientHeight = matchH,
            RestoreDisplayMode = restoreDisplay
        });
    }

    /// <summary>
    /// Preset checks are exact matches, so a custom rate such as 75000 kbps leaves every bitrate
    /// preset unchecked.
    /// </summary>
    private void SyncQualityCheckmarks()
    {
        MiQualAuto.IsChecked = _targetBitrateKbps == 50000;
        MiQual200.IsChecked = _targetBitrateKbps == 200000;
        MiQual100.IsChecked = _targetBitrateKbps == 100000;
        MiQual20.IsChecked = _targetBitrateKbps == 20000;

        MiFps144.IsChecked = _targetFps == 144;
        MiFps120.IsChecked = _targetFps == 120;
        MiFps90.IsChecked = _targetFps == 90;
        MiFps60.IsChecked = _targetFps == 60;
        MiFps30.IsChecked = _targetFps == 30;

        MiCodecHevc.IsChecked = _activeCodec == "hevc";
        MiCodecH264.IsChecked = _activeCodec == "h264";
        MiCodecJpeg.IsChecked = _activeCodec == "jpeg";

        MiFpsPriority.IsChecked = _fpsPriorityMode;
    }

    private void SyncAudioVisuals()
    {
        IconAudioOn.Visibility = _isMuted ? Visibility.Collapsed : Visibility.Visible;
        IconAudioOff.Visibility = _isMuted ? Visibility.Visible : Visibility.Collapsed;
        MiSoundEnabled.IsChecked = !_isMuted;
    }

    /// <summary>
    /// Exactly one mouse mode is checked: Auto, or with auto off, Relative when locked and Absolute
    /// when not.
    /// </summary>
    private void SyncMouseModeCheckmarks()
    {
        MiMouseAuto.IsChecked = _autoFollowRelativeMouse;
        MiMouseRelative.IsChecked = !_autoFollowRelativeMouse && _videoHost.IsRelativeMouseLocked;
        MiMouseAbsolute.IsChecked = !_autoFollowRelativeMouse && !_videoHost.IsRelativeMouseLocked;
    }

    /// <summary>
    /// The HUD is shown only when enabled, with video visible, and with the viewer visible and not
    /// minimized; otherwise it is hidden if showing.
    /// </summary>
    private void UpdateHudVisibility()
    {
        if (_hudWindow == null) return;
        if (_showHud && _videoVisible && WindowState != WindowState.Minimized && IsVisible)
        {
            if (!_hudWindow.IsVisible) _hudWindow.Show();
            _hudWindow.RepositionOverOwner(this);
        }
        else if (_hudWindow.IsVisible)
        {
            _hudWindow.Hide();
        }
    }

    /// <summary>
    /// Sends local text changes to the remote. Text that is empty, longer than 64000 characters, or
    /// equal to the last applied or sent text is skipped; clipboard access errors are swallowed.
    /// </summary>
    private void OnLocalClipboardChanged()
    {
        if (!_syncClipboard || _session?.IsAuthenticated != true) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            var text = Clipboard.GetText();
            if (string.IsNullOrEmpty(text) || text.Length > 64000) return;
            if (string.Equals(text, _lastAppliedRemoteClipboard, StringComparison.Ordinal)) return;
            _lastAppliedRemoteClipboard = text;
            _session.SendClipboard(text);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The menu is a ContextMenu but opens on left click by toggling IsOpen, placed under the
    /// button.
    /// </summary>
    private void BtnControlCenter_Click(object sender, RoutedEventArgs e)
    {
        ControlCenterMenu.PlacementTarget = BtnControlCenter;
        ControlCenterMenu.IsOpen = !ControlCenterMenu.IsOpen;
    }

    private void BtnDisplayTab_Click(object sender, RoutedEventArgs e)
    {
        CycleNextDisplay();
    }

    /// <summary>
    /// Opens a separate viewer window with its own session. It inherits this window's current
    /// options plus the PIN and relay-only choice from the dialog.
    /// </summary>
    private void BtnNewConnection_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ManualConnectDialog { Owner = this };
        if (dlg.ShowDialog() == true && dlg.ResolvedPeer is not null)
        {
            var nextOpt = _options with { InitialPin = dlg.EnteredPin, ForceRelayOnly = dlg.ForceRelayOnly };
            new RemoteViewerWindow(dlg.ResolvedPeer, _localSettings, nextOpt).Show();
        }
    }

    private void SignalTimer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _showHud = !_showHud;
        MiShowHud.IsChecked = _showHud;
        UpdateHudVisibility();
    }

    /// <summary>
    /// Mutes the local player right away and tells the host to stop or start sending audio through
    /// PushStreamConfig.
    /// </summary>
    private void BtnQuickAudio_Click(object sender, RoutedEventArgs e)
    {
        _isMuted = !_isMuted;
        _audioPlayer.Muted = _isMuted;
        SyncAudioVisuals();
        PushStreamConfig();
    }

    private void SldRemoteAudioGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSliders) return;
        // Slider 0–200 maps to a gain of 0.0–2.0; 150 gives 1.5.
        _audioPlayer.VolumeGain = (float)(e.NewValue / 100.0);
    }

    /// <summary>
    /// Asks the host to match the local primary screen in pixels. The width cap is at least 1280,
    /// so a 1024-wide screen sends 1024 × h but caps width at 1280.
    /// </summary>
    private void MiMatchLocalDisplay_Click(object sender, RoutedEventArgs e)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        int w = (int)Math.Round(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX);
        int h = (int)Math.Round(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY);
        _targetMaxWidth = Math.Max(1280, w);
        MiMatchLocalDisplay.IsChecked = true;
        MiMatchRemoteDisplay.IsChecked = false;
        PushStreamConfig(w, h);
    }

    /// <summary>
    /// Restores the full 3840 width cap and asks the host to restore its own display mode.
    /// </summary>
    private void MiMatchRemoteDisplay_Click(object sender, RoutedEventArgs e)
    {
        _targetMaxWidth = 3840;
        MiMatchLocalDisplay.IsChecked = false;
        MiMatchRemoteDisplay.IsChecked = true;
        PushStreamConfig(restoreDisplay: true);
    }

    /// <summary>
    /// Tags look like "2560x1440"; a tag that is malformed or not numeric is ignored.
    /// </summary>
    private void MiCustomResolution_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag)
        {
            var parts = tag.Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
            {
                _targetMaxWidth = w;
                MiMatchLocalDisplay.IsChecked = false;
                MiMatchRemoteDisplay.IsChecked = false;
                PushStreamConfig(w, h);
            }
        }
    }

    private void MiNextDisplay_Click(object sender, RoutedEventArgs e) => CycleNextDisplay();

    /// <summary>
    /// A preset of 50000 kbps moves the slider to 50 under the guard, so the slider handler does
    /// not push a second, duplicate config.
    /// </summary>
    private void MiBitratePreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && int.TryParse(mi.Tag?.ToString(), out int kbps))
        {
            _targetBitrateKbps = kbps;
            _updatingSliders = true;
            SldCustomBitrate.Value = Math.Clamp(kbps / 1000, 8, 500);
            TxtCustomBitrateVal.Text = $"{kbps / 1000} Mbps";
            _updatingSliders = false;
            SyncQualityCheckmarks();
            PushStreamConfig();
        }
    }

    /// <summary>
    /// Slider value is in whole Mbps: 75 becomes 75000 kbps. Preset checks clear unless the value
    /// equals a preset.
    /// </summary>
    private void SldCustomBitrate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSliders) return;
        int mbps = (int)Math.Round(e.NewValue);
        TxtCustomBitrateVal.Text = $"{mbps} Mbps";
        _targetBitrateKbps = mbps * 1000;
        SyncQualityCheckmarks();
        PushStreamConfig();
    }

    private void MiFpsPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && int.TryParse(mi.Tag?.ToString(), out int fps))
        {
            _targetFps = fps;
            SyncQualityCheckmarks();
            PushStreamConfig();
        }
    }

    private void MiCodec_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string codec)
        {
            _activeCodec = codec;
            SyncQualityCheckmarks();
            PushStreamConfig();
        }
    }

    private void MiFpsPriority_Click(object sender, RoutedEventArgs e)
    {
        _fpsPriorityMode = !_fpsPriorityMode;
        SyncQualityCheckmarks();
        PushStreamConfig();
    }

    private void MiWinFit_Click(object sender, RoutedEventArgs e)
    {
        MiWinFit.IsChecked = true;
        MiWinActual.IsChecked = false;
        if (_isPipMode) TogglePipMode();
    }

    private void MiWinActual_Click(object sender, RoutedEventArgs e)
    {
        MiWinFit.IsChecked = false;
        MiWinActual.IsChecked = true;
        if (_isPipMode) TogglePipMode();
        if (WindowState != WindowState.Maximized) WindowState = WindowState.Maximized;
    }

    private void MiWinPip_Click(object sender, RoutedEventArgs e) => TogglePipMode();

    /// <summary>
    /// Fullscreen is left first, so the saved size is the windowed size. PiP makes the window
    /// topmost at 680 × 410; leaving restores at least 900 × 560 and resets opacity to full.
    /// </summary>
    private void TogglePipMode()
    {
        if (_isFullscreen) ToggleFullscreen();
        _isPipMode = !_isPipMode;
        MiWinPip.IsChecked = _isPipMode;
        if (_isPipMode)
        {
            _savedWidth = Width;
            _savedHeight = Height;
            WindowState = WindowState.Normal;
            Topmost = true;
            Width = 680;
            Height = 410;
        }
        else
        {
            Topmost = false;
            Width = Math.Max(900, _savedWidth);
            Height = Math.Max(560, _savedHeight);
            Opacity = 1.0;
            _updatingSliders = true;
            SldWindowOpacity.Value = 100;
            _updatingSliders = false;
        }
    }

    /// <summary>
    /// Slider 35–100 maps to opacity 0.35–1.0; the clamp keeps the window from becoming fully
    /// transparent.
    /// </summary>
    private void SldWindowOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSliders) return;
        Opacity = Math.Clamp(e.NewValue / 100.0, 0.35, 1.0);
    }

    /// <summary>
    /// Only read in StopSessionOnly, which sends LOCK_PC before disposing an authenticated session.
    /// </summary>
    private void MiAutoLockAfterEnd_Click(object sender, RoutedEventArgs e)
    {
        _autoLockOnDisconnect = !_autoLockOnDisconnect;
        MiAutoLockAfterEnd.IsChecked = _autoLockOnDisconnect;
    }

    private void MiHostMuteRun_Click(object sender, RoutedEventArgs e)
    {
        _hostMuted = !_hostMuted;
        MiHostMuteRun.IsChecked = _hostMuted;
        PushStreamConfig();
    }

    private void MiHostPrivacy_Click(object sender, RoutedEventArgs e)
    {
        _hostPrivacy = !_hostPrivacy;
        MiHostPrivacy.IsChecked = _hostPrivacy;
        PushStreamConfig();
    }

    /// <summary>
    /// Read by both the low-level hook and HandleKeyboardMessage; turning it off keeps Win and
    /// Alt+Tab local on both paths.
    /// </summary>
    private void MiSendSysKeys_Click(object sender, RoutedEventArgs e)
    {
        _sendSystemShortcuts = !_sendSystemShortcuts;
        MiSendSysKeys.IsChecked = _sendSystemShortcuts;
    }

    private void MiSyncClipboard_Click(object sender, RoutedEventArgs e)
    {
        _syncClipboard = !_syncClipboard;
        MiSyncClipboard.IsChecked = _syncClipboard;
    }

    /// <summary>
    /// Disabling also drops any remote drag that is being carried and releases the surface host's
    /// hijack, so nothing is transferred.
    /// </summary>
    private void MiDragDropFiles_Click(object sender, RoutedEventArgs e)
    {
        _enableDragDropFiles = !_enableDragDropFiles;
        MiDragDropFiles.IsChecked = _enableDragDropFiles;
        _videoHost.IsDragDropEnabled = _enableDragDropFiles;
        if (!_enableDragDropFiles)
        {
            _activeDragOutItems = null;
            _videoHost.CancelRemoteDragOutHijack();
            _dragGhostWindow?.HideSmooth();
        }
    }

    /// <summary>
    /// Offers Copy only for file drops while connected with video showing; everything else shows a
    /// no-drop cursor.
    /// </summary>
    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (_enableDragDropFiles && _videoVisible && _session?.IsAuthenticated == true && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else e.Effects = DragDropEffects.None;
    }

    /// <summary>
    /// Drops that reach the WPF window rather than the surface carry no video position, so the
    /// centre (0.5, 0.5) of the active display is used.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!_enableDragDropFiles || !_videoVisible || _session?.IsAuthenticated != true) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
        {
            e.Handled = true;
            _dragGhostWindow?.HideSmooth();
            _ = HandleLocalDropToRemoteAsync(paths, 0.5f, 0.5f);
        }
    }

    /// <summary>
    /// Session and manager are captured locally, so a session replaced during the awaits does not
    /// change this upload. The remote is asked which folder lies under the drop point; with no
    /// answer, the directory is empty and a default label is used.
    /// </summary>
    private async Task HandleLocalDropToRemoteAsync(string[] localPaths, float normX, float normY)
    {
        var session = _session;
        var mgr = _transferManager;
        if (session is null || mgr is null || !session.IsAuthenticated || localPaths.Length == 0) return;

        PcClientDiagLogger.Info("DragDrop", $"Local->Remote drop: count={localPaths.Length} at ({normX:0.00},{normY:0.00}) disp={_activeDisplayId}");
        var targetResp = await session.RequestDropTargetAsync(_activeDisplayId, normX, normY, 2600).ConfigureAwait(false);
        var remoteDir = targetResp?.TargetDir ?? "";
        var remoteLabel = !string.IsNullOrWhiteSpace(targetResp?.DisplayLabel) ? targetResp!.DisplayLabel : "CyviVia 接收目录";
        PcClientDiagLogger.Info("DragDrop", $"Resolved remote drop target: dir='{remoteDir}' label='{remoteLabel}' kind='{targetResp?.TargetKind ?? "fallback"}'");
        // Continues off the UI thread because of ConfigureAwait(false); progress reaches the UI
        // through the manager's ProgressChanged handler in StartSession.
        await mgr.UploadToRemoteAsync(localPaths, remoteDir, remoteLabel).ConfigureAwait(false);
    }

    /// <summary>
    /// A new number makes any older probe stale, and clearing the items and the pending release
    /// resets earlier drag-out state. The probe runs on the thread pool; its result is applied on
    /// the UI thread.
    /// </summary>
    private void HandleRemoteDragOutBorderCrossed(float startNx, float startNy, float curNx, float curNy, int screenX, int screenY)
    {
        var session = _session;
        if (session is null || !session.IsAuthenticated) return;

        var seq = Interlocked.Increment(ref _dragOutSeq);
        _activeDragOutItems = null;
        _pendingFastFlickReleaseSeq = 0;
        _ = Task.Run(async () =>
        {
            var probe = await session.ProbeDragOutAsync(_activeDisplayId, startNx, startNy, curNx, curNy, 2200).ConfigureAwait(false);
            if (probe is null || !probe.HasFiles || probe.Items.Count == 0) return;

            PcClientDiagLogger.Info("DragDrop", $"Remote->Local drag-out detected: items={probe.Items.Count} from '{probe.SourceLabel}'");
            await Dispatcher.InvokeAsync(() =>
            {
                if (seq != Volatile.Read(ref _dragOutSeq)) return;
                // Fast flick: the button was released before the probe answered. The stored
                // release point is used, and files download only if it lies outside the viewer.
                if (_pendingFastFlickReleaseSeq == seq)
                {
                    _pendingFastFlickReleaseSeq = 0;
                    var releaseX = _pendingFastFlickX;
                    var releaseY = _pendingFastFlickY;
                    if (!IsScreenPointInsideViewer(releaseX, releaseY))
                        _ = HandleRemoteDropToLocalAsync(probe.Items, releaseX, releaseY);
                    return;
                }
                // The hijack engages only if the button is still held when the probe answers;
                // otherwise the drag has already ended and the result is dropped.
                if (_videoHost.IsLeftButtonHeld)
                {
                    _activeDragOutItems = probe.Items;
                    _liveLocalHoverLabel = "松开鼠标即可保存到本机目标位置";
                    _videoHost.EngageRemoteDragOutHijack();
                    _dragGhostWindow?.ShowFollowingScreenCursor(
                        this,
                        screenX,
                        screenY,
                        "拖放 " + DescribeRemoteEntries(probe.Items) + " 到本机",
                        _liveLocalHoverLabel);
                }
            });
        });
    }

    /// <summary>
    /// Moves the ghost with the cursor. Inside the viewer it shows a cancel hint; outside, it shows
    /// the last resolved local target label.
    /// </summary>
    private void HandleRemoteDragOutMove(int screenX, int screenY)
    {
        var items = _activeDragOutItems;
        if (items is null || items.Count == 0) return;

        bool insideViewer = IsScreenPointInsideViewer(screenX, screenY);
        string body = insideViewer
            ? "拖回远程窗口区域将取消传输"
            : _liveLocalHoverLabel;
        _dragGhostWindow?.ShowFollowingScreenCursor(
            this,
            screenX,
            screenY,
            "拖放 " + DescribeRemoteEntries(items) + " 到本机",
            body);

        if (!insideViewer)
        {
            long nowTick = Environment.TickCount64;
            // Shell lookup runs at most every 140 ms on the thread pool, and its label appears on
            // a later move, so the ghost text may lag the cursor by a move.
            if (nowTick - _lastLocalHoverResolveMs >= 140)
            {
                _lastLocalHoverResolveMs = nowTick;
                var fallback = !string.IsNullOrWhiteSpace(_localSettings.FileTransferDirectory)
                    ? _localSettings.FileTransferDirectory
                    : Core.Network.FileTransferEngine.DefaultReceiveFolder;
                _ = Task.Run(() =>
                {
                    var resolved = ShellDropTargetResolver.ResolveDropTargetSmart(screenX, screenY, fallback);
                    _liveLocalHoverLabel = "松开保存到：" + resolved.DisplayLabel;
                });
            }
        }
    }

    /// <summary>
    /// After a hijacked drag, releasing outside the viewer starts the download and releasing inside
    /// cancels it. If the hijack never engaged, the release is recorded for the probe to pick up.
    /// </summary>
    private void HandleRemoteDragOutRelease(int screenX, int screenY, bool wasHijacked)
    {
        _dragGhostWindow?.HideSmooth();
        if (wasHijacked)
        {
            var items = _activeDragOutItems;
            _activeDragOutItems = null;
            if (items is not null && items.Count > 0 && !IsScreenPointInsideViewer(screenX, screenY))
                _ = HandleRemoteDropToLocalAsync(items, screenX, screenY);
        }
        else
        {
            _pendingFastFlickReleaseSeq = Volatile.Read(ref _dragOutSeq);
            _pendingFastFlickX = screenX;
            _pendingFastFlickY = screenY;
        }
    }

    /// <summary>
    /// The local target under the release point is resolved on the thread pool, falling back to the
    /// configured transfer folder or the default receive folder, and the download then starts.
    /// </summary>
    private async Task HandleRemoteDropToLocalAsync(List<DragSourceEntryDto> items, int screenX, int screenY)
    {
        var mgr = _transferManager;
        if (mgr is null || items.Count == 0) return;

        var fallback = !string.IsNullOrWhiteSpace(_localSettings.FileTransferDirectory)
            ? _localSettings.FileTransferDirectory
            : Core.Network.FileTransferEngine.DefaultReceiveFolder;
        var target = await Task.Run(() => ShellDropTargetResolver.ResolveDropTargetSmart(screenX, screenY, fallback)).ConfigureAwait(false);
        PcClientDiagLogger.Info("DragDrop", $"Resolved local drop target: dir='{target.TargetDir}' label='{target.DisplayLabel}' kind='{target.TargetKind}'");
        await mgr.DownloadFromRemoteAsync(items, target.TargetDir, target.DisplayLabel).ConfigureAwait(false);
    }

    /// <summary>
    /// Bounds are inclusive on all four sides; a zero HWND or a failed GetWindowRect counts as
    /// outside.
    /// </summary>
    private bool IsScreenPointInsideViewer(int screenX, int screenY)
        => _viewerHwnd != IntPtr.Zero
           && GetWindowRect(_viewerHwnd, out var vr)
           && screenX >= vr.Left
           && screenX <= vr.Right
           && screenY >= vr.Top
           && screenY <= vr.Bottom;

    /// <summary>
    /// Trailing separators are trimmed first, so a folder path ending in '\' still yields the
    /// folder's name rather than an empty string.
    /// </summary>
    private static string DescribePathBatch(string[] paths)
        => paths.Length == 1 ? Path.GetFileName(paths[0].TrimEnd('\\', '/')) : $"{paths.Length} 个项目";

    private static string DescribeRemoteEntries(List<DragSourceEntryDto> items)
        => items.Count == 1 ? items[0].Name : $"{items.Count} 个远程项目";

    /// <summary>
    /// Auto mode unlocks now and lets the remote's RelativeMouseModeChanged decide from then on.
    /// </summary>
    private void MiMouseAuto_Click(object sender, RoutedEventArgs e)
    {
        _autoFollowRelativeMouse = true;
        _videoHost.SetRelativeMouseLock(false);
        SyncMouseModeCheckmarks();
    }

    private void MiMouseAbsolute_Click(object sender, RoutedEventArgs e)
    {
        _autoFollowRelativeMouse = false;
        _videoHost.SetRelativeMouseLock(false);
        SyncMouseModeCheckmarks();
    }

    private void MiMouseRelative_Click(object sender, RoutedEventArgs e)
    {
        _autoFollowRelativeMouse = false;
        _videoHost.SetRelativeMouseLock(true);
        SyncMouseModeCheckmarks();
    }

    /// <summary>
    /// The XAML tag string goes to the remote unchanged as the shortcut name.
    /// </summary>
    private void MenuShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string sc) _session?.SendShortcut(sc);
    }

    private void MenuRefreshKeyframe_Click(object sender, RoutedEventArgs e)
    {
        _session?.RequestKeyframe();
    }

    private void MiShowHud_Click(object sender, RoutedEventArgs e)
    {
        _showHud = !_showHud;
        MiShowHud.IsChecked = _showHud;
        UpdateHudVisibility();
    }

    private void MiHideBarInFs_Click(object sender, RoutedEventArgs e)
    {
        _hideTopBarInFullscreen = !_hideTopBarInFullscreen;
        MiHideBarInFs.IsChecked = _hideTopBarInFullscreen;
        if (_isFullscreen) ToolbarRow.Height = new GridLength(_hideTopBarInFullscreen ? 0 : 38);
    }

    /// <summary>
    /// Writes an entry first when the log file is missing, so the shell has a file to open; errors
    /// are swallowed.
    /// </summary>
    private void MiOpenDiagLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var logPath = PcClientDiagLogger.LogFilePath;
            if (!File.Exists(logPath))
                PcClientDiagLogger.Info("Diag", "User opened PC client diagnostic log.");

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = logPath,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private void MiCopyDiagLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the tail of the diagnostic log returned by ReadTailText(16000); clipboard
            // errors are swallowed.
            Clipboard.SetText(PcClientDiagLogger.ReadTailText(16000));
        }
        catch
        {
        }
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// In fullscreen the maximize button leaves fullscreen instead of toggling the maximized state.
    /// </summary>
    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        if (_isFullscreen) ToggleFullscreen();
        else WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void MiHideRemoteCursor_Click(object sender, RoutedEventArgs e)
    {
        _hideRemoteCursor = !_hideRemoteCursor;
        MiHideRemoteCursor.IsChecked = _hideRemoteCursor;
        PushStreamConfig();
    }

    /// <summary>
    /// Entering saves state and resize mode, ends PiP, removes the chrome caption and resize border
    /// and maximizes borderless; the toolbar collapses at once if hiding is on. Leaving shows the
    /// bar and restores the chrome, style, resize mode and state.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (!_isFullscreen)
        {
            _savedWindowState = WindowState;
            _savedResizeMode = ResizeMode;
            if (_isPipMode)
            {
                _isPipMode = false;
                Topmost = false;
                MiWinPip.IsChecked = false;
            }
            ViewerChrome.CaptionHeight = 0;
            ViewerChrome.ResizeBorderThickness = new Thickness(0);
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            RootViewerGrid.Margin = new Thickness(0);
            _isFullscreen = true;
            MiFullscreen.Header = "退出全屏";
            IconFsEnter.Visibility = Visibility.Collapsed;
            IconFsExit.Visibility = Visibility.Visible;
            if (_hideTopBarInFullscreen)
            {
                _fullscreenBarHideTimer.Stop();
                ToolbarRow.Height = new GridLength(0);
            }
        }
        else
        {
            _fullscreenBarHideTimer.Stop();
            _isFullscreen = false;
            ToolbarRow.Height = new GridLength(38);
            ViewerChrome.CaptionHeight = 38;
            ViewerChrome.ResizeBorderThickness = new Thickness(6);
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = _savedResizeMode;
            WindowState = _savedWindowState;
            MiFullscreen.Header = "全屏";
            IconFsEnter.Visibility = Visibility.Visible;
            IconFsExit.Visibility = Visibility.Collapsed;
        }
        UpdateHudVisibility();
    }

    /// <summary>
    /// Shows the bar and restarts the 900 ms hide timer; moving onto the toolbar stops the timer.
    /// </summary>
    private void ShowFullscreenToolbar()
    {
        ToolbarRow.Height = new GridLength(38);
        _fullscreenBarHideTimer.Stop();
        _fullscreenBarHideTimer.Start();
    }

    private void TopToolbar_MouseEnter(object sender, MouseEventArgs e)
    {
        if (_isFullscreen) _fullscreenBarHideTimer.Stop();
    }

    /// <summary>
    /// Leaving the toolbar starts a fresh 900 ms countdown; the tick still checks whether the menu
    /// is open.
    /// </summary>
    private void TopToolbar_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_isFullscreen && _hideTopBarInFullscreen)
        {
            _fullscreenBarHideTimer.Stop();
            _fullscreenBarHideTimer.Start();
        }
    }

    private void BtnSubmitPin_Click(object sender, RoutedEventArgs e)
    {
        SubmitEnteredPin();
    }

    private void PwdPinInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SubmitEnteredPin();
    }

    /// <summary>
    /// The PIN is trimmed and an empty entry is ignored. The panel hides while the session
    /// verifies; a new PinRequired shows it again.
    /// </summary>
    private void SubmitEnteredPin()
    {
        var pin = PwdPinInput.Password.Trim();
        if (string.IsNullOrEmpty(pin)) return;
        PinPromptPanel.Visibility = Visibility.Collapsed;
        TxtOverlayDetail.Text = "正在验证密码...";
        _session?.SubmitPin(pin);
    }

    /// <summary>
    /// Reconnect reuses the peer and the latest _options; StartSession disposes the current session
    /// first.
    /// </summary>
    private void BtnReconnect_Click(object sender, RoutedEventArgs e) => StartSession();
    private void BtnDisconnect_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Drag state is cancelled and the transfer manager disposed before the session. The old
    /// session is detached from _session first, then gets RELEASE_ALL_INPUT, optionally LOCK_PC,
    /// and is disposed. Each step's exceptions are swallowed, so teardown always completes.
    /// </summary>
    private void StopSessionOnly()
    {
        _activeDragOutItems = null;
        _videoHost.CancelRemoteDragOutHijack();
        _dragGhostWindow?.HideSmooth();
        var mgr = _transferManager;
        _transferManager = null;
        if (mgr is not null)
        {
            try { mgr.Dispose(); } catch { }
        }
        var oldSession = _session;
        _session = null;
        if (oldSession != null)
        {
            try { oldSession.SendShortcut("RELEASE_ALL_INPUT"); }
            catch { }
            if (_autoLockOnDisconnect && oldSession.IsAuthenticated)
            {
                try
                {
                    oldSession.SendShortcut("LOCK_PC");
                    // Waits 40 ms between sending LOCK_PC and disposing the session.
                    Thread.Sleep(40);
                }
                catch
                {
                }
            }
            try { oldSession.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// The global hook and mouse lock are removed first, then the session, the child windows and
    /// the clipboard listener. The decoder and audio player are disposed before the renderer the
    /// decoder was given.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        _fullscreenBarHideTimer.Stop();
        UninstallLowLevelKeyboardHook();
        _videoHost.SetRelativeMouseLock(false);
        StopSessionOnly();
        if (_dragGhostWindow != null)
        {
            try { _dragGhostWindow.Close(); }
            catch { }
            _dragGhostWindow = null;
        }
        if (_transferProgressWindow != null)
        {
            try { _transferProgressWindow.Close(); }
            catch { }
            _transferProgressWindow = null;
        }
        if (_hudWindow != null)
        {
            try { _hudWindow.Close(); }
            catch { }
            _hudWindow = null;
        }
        if (_clipboardListenerAdded)
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (h != IntPtr.Zero)
                    RemoveClipboardFormatListener(h);
            }
            catch { }
            _clipboardListenerAdded = false;
        }
        _hwndSource?.RemoveHook(WindowMessageHook);
        try { _decoder.Dispose(); } catch { }
        try { _audioPlayer.Dispose(); } catch { }
        try { _renderer.Dispose(); } catch { }
        base.OnClosing(e);
    }
}
