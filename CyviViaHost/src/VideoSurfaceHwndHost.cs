/*
 * Hosts a native child window inside a WPF layout and turns its Win32 messages into input events.
 * Mouse positions become coordinates normalized to the renderer's current video viewport, keys
 * become virtual-key and scan codes, and raw mouse deltas replace positions while the relative
 * lock is on. Files dragged in from the shell arrive through an OLE drop target or through
 * WM_DROPFILES, and each is reported with the normalized point under the pointer. A left press
 * starts a drag-out sequence: crossing the edge raises DragOutBorderCrossed, a call to
 * EngageRemoteDragOutHijack switches moves to screen coordinates, and the release reports where it
 * happened and whether the drag was taken over. DestroyWindowCore undoes the lock and the drop
 * registration before the window is destroyed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Interop;
using CyviVia.Core.Client;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Host
{
    /// <summary>
    /// Owns at most one child HWND at a time, kept in _hwnd. Every event is raised synchronously
    /// from the window procedure or from the OLE drop callbacks, so handlers run inside message
    /// processing.
    /// </summary>
    public sealed class VideoSurfaceHwndHost : HwndHost
    {
        /// <summary>
        /// Every instance in the process shares this class name, and EnsureWindowClassRegistered
        /// registers it only once.
        /// </summary>
        private const string WindowClassName = "CyviViaVideoSurfaceHostClass_v6";
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;
        private const int WS_TABSTOP = 0x00010000;

        private const uint CS_VREDRAW = 0x0001;
        private const uint CS_HREDRAW = 0x0002;
        private const uint CS_DBLCLKS = 0x0008;
        private const uint CS_OWNDC = 0x0020;

        private const int WM_SIZE = 0x0005;
        private const int WM_SETCURSOR = 0x0020;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_INPUT = 0x00FF;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WM_MOUSEHWHEEL = 0x020E;
        private const int WM_CAPTURECHANGED = 0x0215;

        private const int WM_DROPFILES = 0x0233;

        private const int WM_COPYDATA = 0x004A;
        private const int WM_COPYGLOBALDATA = 0x0049;
        private const uint MSGFLT_ALLOW = 0x0001;
        private const int HTCLIENT = 1;

        private const int MA_ACTIVATE = 1;

        private const int IDC_ARROW = 32512;
        private const int IDC_HAND = 32649;

        private const uint DROPEFFECT_NONE = 0;
        private const uint DROPEFFECT_COPY = 1;
        private const short CF_HDROP = 15;

        private const uint RIM_TYPEMOUSE = 0;
        private const uint RID_INPUT = 0x10000003;
        /// <summary>
        /// Raw mouse flag bit: packets with this bit set carry absolute coordinates, and
        /// HandleRawMouseInput ignores them.
        /// </summary>
        private const ushort MOUSE_MOVE_ABSOLUTE = 0x01;
        private const uint RIDEV_REMOVE = 0x00000001;

        /// <summary>
        /// Window class registration is process-wide, so the guard flag and the lock are static and
        /// shared by all instances.
        /// </summary>
        private static readonly object ClassRegLock = new object();
        private static bool _classRegistered;
        /// <summary>
        /// The delegate stays referenced from this static field so the garbage collector cannot
        /// reclaim it while Windows still holds the function pointer made from it.
        /// </summary>
        private static WndProcDelegate? _staticWndProcDelegate;

        /// <summary>
        /// Supplies CurrentViewport for coordinate mapping and is resized on every accepted
        /// WM_SIZE.
        /// </summary>
        private readonly D3D11VideoRenderer _renderer;
        /// <summary>
        /// Zero whenever no window exists, and most native helpers check for that first.
        /// </summary>
        private nint _hwnd;
        private nint _arrowCursor;
        private nint _dragCopyCursor;
        private bool _relativeLocked;
        /// <summary>
        /// Records that this class called ShowCursor(false). ShowCursor keeps a display counter, so
        /// every hide must be matched by exactly one show.
        /// </summary>
        private bool _cursorHidden;

        /// <summary>
        /// Incremented with Interlocked and read with Interlocked.Read, so other threads can poll
        /// these totals without a lock.
        /// </summary>
        private long _mouseEventsReceived;
        private long _keyEventsReceived;

        /// <summary>
        /// Receives the OLE drag callbacks for the surface. DragOver gets no data object, so the
        /// paths read in DragEnter are cached, and every point is mapped through the owner's
        /// viewport mapping.
        /// </summary>
        private sealed class SurfaceOleDropTarget : IOleDropTarget
        {
            private readonly VideoSurfaceHwndHost _owner;
            /// <summary>
            /// Tick of the last hover move that DragOver forwarded; it drives the 16 ms throttle.
            /// </summary>
            private long _lastHoverMoveTickMs;
            private string[] _cachedPaths = Array.Empty<string>();

            public SurfaceOleDropTarget(VideoSurfaceHwndHost owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// When drop is disabled, the cache is cleared and DROPEFFECT_NONE is returned so the
            /// shell shows the no-drop cursor. A data object that yields no CF_HDROP paths is
            /// rejected the same way. An accepted drag raises a MouseMove at the entry point before
            /// ExternalFilesDragEnter, so listeners already have the pointer there.
            /// </summary>
            public int DragEnter(System.Runtime.InteropServices.ComTypes.IDataObject? pDataObj, uint grfKeyState, POINTL pt, ref uint pdwEffect)
            {
                if (!_owner.IsDragDropEnabled)
                {
                    _cachedPaths = Array.Empty<string>();
                    pdwEffect = DROPEFFECT_NONE;
                    return 0;
                }
                _cachedPaths = ExtractPathsFromDataObject(pDataObj);
                if (_cachedPaths.Length > 0)
                {
                    // 拥抱系统原生拖拽视觉效果（绿色文件选中框以及鼠标跟随图标）
                    pdwEffect = DROPEFFECT_COPY;
                    // OLE gives pt in screen coordinates, which are converted to client
                    // coordinates before normalizing.
                    var (nx, ny) = _owner.MapScreenPointToNormalized(pt.X, pt.Y);
                    _owner._lastNormX = nx;
                    _owner._lastNormY = ny;
                    _owner.MouseEvent?.Invoke(MouseAction.MouseMove, MouseButtonCode.None, 0, nx, ny, 0, 0);
                    _owner.ExternalFilesDragEnter?.Invoke(_cachedPaths, nx, ny);
                }
                else
                {
                    pdwEffect = DROPEFFECT_NONE;
                }
                return 0;
            }

            /// <summary>
            /// Returns DROPEFFECT_COPY on every call so the copy cursor stays, and updates the last
            /// normalized point each time. The move and DragOver events are forwarded at most once
            /// per 16 ms: after a forward at T, calls at T+10 and T+20 forward only the one at
            /// T+20.
            /// </summary>
            public int DragOver(uint grfKeyState, POINTL pt, ref uint pdwEffect)
            {
                if (!_owner.IsDragDropEnabled || _cachedPaths.Length == 0)
                {
                    pdwEffect = DROPEFFECT_NONE;
                    return 0;
                }
                // 拥抱系统原生拖拽视觉效果（绿色文件选中框以及鼠标跟随图标）
                pdwEffect = DROPEFFECT_COPY;
                var (nx, ny) = _owner.MapScreenPointToNormalized(pt.X, pt.Y);
                _owner._lastNormX = nx;
                _owner._lastNormY = ny;
                long now = Environment.TickCount64;
                if (now - _lastHoverMoveTickMs >= 16)
                {
                    _lastHoverMoveTickMs = now;
                    _owner.MouseEvent?.Invoke(MouseAction.MouseMove, MouseButtonCode.None, 0, nx, ny, 0, 0);
                    _owner.ExternalFilesDragOver?.Invoke(nx, ny);
                }
                return 0;
            }

            /// <summary>
            /// Clearing the cache makes any later DragOver that arrives without a fresh DragEnter
            /// reject the drag.
            /// </summary>
            public int DragLeave()
            {
                _cachedPaths = Array.Empty<string>();
                _owner.ExternalFilesDragLeave?.Invoke();
                return 0;
            }

            /// <summary>
            /// Reads the data object again and uses the cached paths only when that read yields
            /// none; the cache is cleared either way. If drop is disabled or no paths exist, the
            /// drop is refused and ExternalFilesDragLeave is raised, so listeners that saw
            /// DragEnter still get an end. Unlike the other callbacks, a drop sends no MouseMove.
            /// </summary>
            public int Drop(System.Runtime.InteropServices.ComTypes.IDataObject? pDataObj, uint grfKeyState, POINTL pt, ref uint pdwEffect)
            {
                string[] paths = ExtractPathsFromDataObject(pDataObj);
                if (paths.Length == 0) paths = _cachedPaths;
                _cachedPaths = Array.Empty<string>();

                if (_owner.IsDragDropEnabled && paths.Length > 0)
                {
                    pdwEffect = DROPEFFECT_COPY;
                    var (nx, ny) = _owner.MapScreenPointToNormalized(pt.X, pt.Y);
                    _owner._lastNormX = nx;
                    _owner._lastNormY = ny;
                    _owner.ExternalFilesDropped?.Invoke(paths, nx, ny);
                }
                else
                {
                    pdwEffect = DROPEFFECT_NONE;
                    _owner.ExternalFilesDragLeave?.Invoke();
                }
                return 0;
            }
        }

        public nint NativeHandle => _hwnd;
        public bool IsRelativeMouseLocked => _relativeLocked;

        /// <summary>
        /// Arguments are the new handle, client width and client height, raised once per
        /// BuildWindowCore after drop registration.
        /// </summary>
        public event Action<nint, int, int>? SurfaceCreated;
        /// <summary>
        /// Arguments are action, button, wheel delta, normalized X, normalized Y, relative dX and
        /// relative dY. The value -1 stands in for both normalized coordinates on wheel events, on
        /// relative moves and on buttons pressed while locked.
        /// </summary>
        public event Action<MouseAction, MouseButtonCode, short, float, float, short, short>? MouseEvent;
        /// <summary>
        /// Arguments are key down, virtual-key code, scan code and the extended-key flag.
        /// </summary>
        public event Action<bool, ushort, ushort, bool>? RawKeyEvent;
        // 视频区域顶部热区探测事件：鼠标在画面上移动时抛出鼠标 Y 坐标，用于动态悬浮胶囊的悬停探测
        public event Action<int>? SurfaceTopHoverY;
        // 用户点击视频区域事件：用于空白区域主动失焦回收键盘
        public event Action? SurfaceClicked;

        /// <summary>
        /// True from WM_LBUTTONDOWN until WM_LBUTTONUP or until capture is lost.
        /// </summary>
        public bool IsLeftButtonHeld => _leftButtonDown;
        public long MouseEventsReceived => Interlocked.Read(ref _mouseEventsReceived);
        public long KeyEventsReceived => Interlocked.Read(ref _keyEventsReceived);
        /// <summary>
        /// Last mapped point in 0..1, or -1 until the first mouse position has been mapped.
        /// </summary>
        public float LastNormX => _lastNormX;
        public float LastNormY => _lastNormY;

        /// <summary>
        /// Used until BuildWindowCore reads the parent's client area. These sizes drive both the
        /// outside test and the fallback mapping.
        /// </summary>
        private int _clientW = 1280;
        private int _clientH = 720;
        private float _lastNormX = -1.0f;
        private float _lastNormY = -1.0f;

        // 画面拖出：左键按下起始坐标与归一化坐标
        private bool _leftButtonDown;
        /// <summary>
        /// Press point in client pixels, used for the 12-pixel drag-out threshold. The normalized
        /// copies are passed to DragOutBorderCrossed.
        /// </summary>
        private int _dragStartClientX;
        private int _dragStartClientY;
        private float _dragStartNormX = -1.0f;
        private float _dragStartNormY = -1.0f;
        /// <summary>
        /// Set once the border crossing has been raised for the current press, so that event fires
        /// at most once per press.
        /// </summary>
        private bool _dragOutProbed;
        // 画面拖出：以被控电脑传来的「鼠标锁定」长包作为绝对参考，将主控原屏的相对运动映射为绝对坐标下发，禁止对传输链路进行删除与修改
        private bool _dragOutHijacked;

        // 窗口级显式拖放支持 (确保多任务器/WPF根Window禁用WM_DROPFILES后，被控端画面区域依然原生支持直接接收拖放文件，并完美指定在接收人按下的那一格！)
        private SurfaceOleDropTarget? _oleDropTarget;
        /// <summary>
        /// True only after RegisterDragDrop succeeded, and DestroyWindowCore revokes the drop
        /// target only in that case.
        /// </summary>
        private bool _oleDragRegistered;
        public event Action<string[], float, float>? ExternalFilesDragEnter; // paths, normX, normY
        public event Action<float, float>? ExternalFilesDragOver;             // normX, normY
        public event Action? ExternalFilesDragLeave;
        public event Action<string[], float, float>? ExternalFilesDropped;    // paths, normX, normY

        // 画面拖出：当本地鼠标按下左键并跨越出被控端画面区域边沿的一瞬间，向外抛出原始原屏归一化坐标和全局屏幕坐标以启动外部跨窗口拖出任务
        public event Action<float, float, float, float, int, int>? DragOutBorderCrossed;
        // 画面拖出：实时监听并抛出主控端的全局屏幕鼠标移动轨迹
        public event Action<int, int>? DragOutGlobalMove;
        // 画面拖出：鼠标释放时抛出拖出任务的成败状态以及释放的目标屏幕坐标
        public event Action<int, int, bool>? DragOutGlobalRelease;

        // 允许外部（例如左侧功能栏的文件传输开关）动态开启或关闭拖放接收
        public bool IsDragDropEnabled { get; set; } = true;

        /// <summary>
        /// Loads the shared system arrow and hand cursors once. The hand marks a hijacked drag-out,
        /// and a zero handle is checked before each use.
        /// </summary>
        public VideoSurfaceHwndHost(D3D11VideoRenderer renderer)
        {
            _renderer = renderer;
            _arrowCursor = LoadCursor(nint.Zero, new nint(IDC_ARROW));
            _dragCopyCursor = LoadCursor(nint.Zero, new nint(IDC_HAND));
        }

        /// <summary>
        /// Does nothing unless a left press is in progress. Once engaged, moves turn into
        /// DragOutGlobalMove and the release sends no MouseUp.
        /// </summary>
        public void EngageRemoteDragOutHijack()
        {
            if (_leftButtonDown)
            {
                _dragOutHijacked = true;
                if (_dragCopyCursor != nint.Zero) SetCursor(_dragCopyCursor);
            }
        }

        /// <summary>
        /// Clears the takeover even while the button is still down. Later moves then go back to
        /// MouseEvent, and the release sends a normal MouseUp.
        /// </summary>
        public void CancelRemoteDragOutHijack()
        {
            _dragOutHijacked = false;
            if (_arrowCursor != nint.Zero) SetCursor(_arrowCursor);
        }

        /// <summary>
        /// Keyboard focus is needed so that the WM_KEY messages reach WndProc; without a window
        /// this does nothing.
        /// </summary>
        public void FocusSurface()
        {
            if (_hwnd != 0)
            {
                _ = SetFocus(_hwnd);
            }
        }

        /// <summary>
        /// Setting the current value again returns early, so raw input registration and the
        /// ShowCursor counter are never changed twice. Without a window only the flag flips, and
        /// BuildWindowCore applies the lock once the window exists. Locking registers raw mouse
        /// input, confines the cursor to the window and hides it; unlocking undoes all three, and
        /// ClipCursor(0) frees the cursor.
        /// </summary>
        public void SetRelativeMouseLock(bool locked)
        {
            if (_relativeLocked == locked) return;
            _relativeLocked = locked;

            PcClientDiagLogger.Info("Input", $"RelativeMouseLock -> {locked}");

            if (_hwnd == 0) return;

            if (locked)
            {
                RegisterRawMouse(_hwnd, enable: true);
                ClipToSurface();
                if (!_cursorHidden)
                {
                    ShowCursor(false);
                    _cursorHidden = true;
                }
            }
            else
            {
                RegisterRawMouse(_hwnd, enable: false);
                ClipCursor(0);
                if (_cursorHidden)
                {
                    ShowCursor(true);
                    _cursorHidden = false;
                }
            }
        }

        /// <summary>
        /// The lock keeps two first-time builds from registering the class twice. Error 1410 is the
        /// Win32 code for a class name that is already registered, so an existing registration
        /// counts as done. Any other failure leaves the flag false, and the next build tries again.
        /// </summary>
        private static void EnsureWindowClassRegistered()
        {
            lock (ClassRegLock)
            {
                if (_classRegistered) return;

                // 静态缓存 WndProc 委托实例，彻底阻止老句柄意外覆盖导致的 6 Invalid Instance
                _staticWndProcDelegate = DefWindowProcW;

                // CS_DBLCLKS is why a second quick press arrives as WM_LBUTTONDBLCLK. The null
                // background brush means the class never erases the area.
                WNDCLASSEX wc = new()
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)),
                    style = CS_HREDRAW | CS_VREDRAW | CS_DBLCLKS | CS_OWNDC,
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_staticWndProcDelegate),
                    cbClsExtra = 0,
                    cbWndExtra = 0,
                    hInstance = GetModuleHandle(null),
                    hIcon = nint.Zero,
                    hCursor = LoadCursor(nint.Zero, new nint(IDC_ARROW)),
                    hbrBackground = nint.Zero,
                    lpszMenuName = null,
                    lpszClassName = WindowClassName,
                    hIconSm = nint.Zero,
                };

                ushort atom = RegisterClassExW(ref wc);
                // Read immediately after the call, before any other platform call can overwrite
                // the last error.
                int err = Marshal.GetLastWin32Error();

                if (atom != 0 || err == 1410)
                {
                    _classRegistered = true;
                }
                else
                {
                    PcClientDiagLogger.Error("Surface", $"RegisterClassExW failed: win32Err={err}");
                }
            }
        }

        /// <summary>
        /// Sizes the child from the parent's client area with a 64-pixel minimum: a 40x500 parent
        /// gives 64x500. If the custom class fails, a plain static window of the same size is
        /// created instead. Drop registration and SurfaceCreated then run for whichever handle
        /// exists.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            EnsureWindowClassRegistered();

            GetClientRect(hwndParent.Handle, out RECT r);
            _clientW = Math.Max(64, r.Right - r.Left);
            _clientH = Math.Max(64, r.Bottom - r.Top);

            // 使用原生子窗口属性（WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_TABSTOP），避免 0x80000000 WS_POPUP 下 HandleRef 封装越界异常
            int style = WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_TABSTOP;
            _hwnd = CreateWindowExW(
                0,
                WindowClassName,
                "CyviViaVideoSurface",
                style,
                0, 0,
                _clientW, _clientH,
                hwndParent.Handle,
                nint.Zero,
                GetModuleHandle(null),
                nint.Zero
            );

            if (_hwnd == nint.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                PcClientDiagLogger.Error("Surface", $"CreateWindowExW failed (win32Err={err}), falling back to static+SS_NOTIFY");
                _hwnd = CreateWindowExW(
                    0,
                    "static",
                    "",
                    WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS,
                    0, 0,
                    _clientW, _clientH,
                    hwndParent.Handle,
                    nint.Zero,
                    nint.Zero,
                    nint.Zero
                );
            }

            PcClientDiagLogger.Info("Surface", $"Created child HWND=0x{_hwnd.ToInt64():X} size={_clientW}x{_clientH} class={WindowClassName}");

            RegisterDragDropOnSurface(_hwnd);
            // A lock set before the window existed only flipped the flag; it is applied now.
            if (_relativeLocked) { _relativeLocked = false; SetRelativeMouseLock(true); }
            SurfaceCreated?.Invoke(_hwnd, _clientW, _clientH);
            return new HandleRef(this, _hwnd);
        }

        /// <summary>
        /// The message filter lets lower-integrity processes deliver drop and copy-data messages to
        /// this window; filter failures are ignored. Outside an elevated process, OLE is
        /// initialized and the drop target registered, and success returns at once. When elevated,
        /// or when OLE registration returns a failure or throws, DragAcceptFiles enables the
        /// WM_DROPFILES path instead.
        /// </summary>
        private void RegisterDragDropOnSurface(nint hwnd)
        {
            if (hwnd == nint.Zero) return;
            try
            {
                _ = ChangeWindowMessageFilterEx(hwnd, WM_DROPFILES, MSGFLT_ALLOW, nint.Zero);
                _ = ChangeWindowMessageFilterEx(hwnd, WM_COPYDATA, MSGFLT_ALLOW, nint.Zero);
                _ = ChangeWindowMessageFilterEx(hwnd, WM_COPYGLOBALDATA, MSGFLT_ALLOW, nint.Zero);
            }
            catch
            {
            }

            bool elevated = FirewallHelper.IsAdministrator();
            if (!elevated)
            {
                try
                {
                    OleInitialize(nint.Zero);
                    _oleDropTarget = new SurfaceOleDropTarget(this);
                    int hr = RegisterDragDrop(hwnd, _oleDropTarget);
                    if (hr == 0)
                    {
                        _oleDragRegistered = true;
                        PcClientDiagLogger.Info("DragDrop", "Registered native Win32 OLE IDropTarget on D3D11 video surface.");
                        return;
                    }
                }
                catch (Exception oleEx)
                {
                    PcClientDiagLogger.Warn("DragDrop", $"OLE RegisterDragDrop fallback to WM_DROPFILES: {oleEx.Message}");
                }
            }

            try
            {
                DragAcceptFiles(hwnd, true);
                PcClientDiagLogger.Info("DragDrop", $"Registered WM_DROPFILES fallback on video surface (elevated={elevated}).");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lock is released first, while _hwnd is still set, so raw input is unregistered, the
        /// clip is lifted and the cursor counter is restored. The drop target is revoked before
        /// DestroyWindow, and _hwnd is zeroed afterwards so helpers stop touching the dead handle.
        /// </summary>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            SetRelativeMouseLock(false);
            if (hwnd.Handle != nint.Zero)
            {
                if (_oleDragRegistered)
                {
                    try { _ = RevokeDragDrop(hwnd.Handle); } catch { }
                    _oleDragRegistered = false;
                }
                _oleDropTarget = null;
                DestroyWindow(hwnd.Handle);
            }
            _hwnd = nint.Zero;
        }

        /// <summary>
        /// Messages handled here set handled and return directly; every other message goes to the
        /// base implementation.
        /// </summary>
        protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            switch (msg)
            {
                // Reporting HTCLIENT everywhere gives the window no non-client area, so all mouse
                // input arrives as client messages.
                case WM_NCHITTEST:
                    handled = true;
                    return (nint)HTCLIENT;

                case WM_MOUSEACTIVATE:
                    SetFocus(hwnd);
                    // 当用户点击画面区域时，主动获取焦点并下发点击通知（用户可在空白区域点击失焦回收键盘）
                    SurfaceClicked?.Invoke();
                    handled = true;
                    return (nint)MA_ACTIVATE;

                // Width is the low word of lParam and height the high word: 0x02D00500 gives
                // 1280x720. Sizes of 16 pixels or less are ignored, so collapsed layouts never
                // resize the renderer. The clip is refreshed because the window bounds have moved.
                case WM_SIZE:
                {
                    int w = (short)(lParam.ToInt64() & 0xFFFF);
                    int h = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
                    if (w > 16 && h > 16)
                    {
                        _clientW = w;
                        _clientH = h;
                        _renderer.Resize(w, h);
                        if (_relativeLocked) ClipToSurface();
                    }
                    break;
                }

                // Returning 1 stops default processing from applying the class cursor. The choice
                // is no cursor while locked, the hand during a hijack, and the arrow otherwise.
                case WM_SETCURSOR:
                    if (_relativeLocked)
                    {
                        SetCursor(nint.Zero);
                        handled = true;
                        return (nint)1;
                    }
                    else if (_dragOutHijacked && _dragCopyCursor != nint.Zero)
                    {
                        SetCursor(_dragCopyCursor);
                        handled = true;
                        return (nint)1;
                    }
                    else if (_arrowCursor != nint.Zero)
                    {
                        SetCursor(_arrowCursor);
                        handled = true;
                        return (nint)1;
                    }
                    break;

                // The scan code is bits 16 to 23 of lParam and the extended flag is bit 24: lParam
                // 0x011C0001 gives scan 0x1C, extended. Marking the message handled keeps
                // DefWindowProc, including its Alt handling, from acting on these keys.
                case WM_KEYDOWN:
                case WM_KEYUP:
                case WM_SYSKEYDOWN:
                case WM_SYSKEYUP:
                {
                    bool isDown = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
                    ushort vk = (ushort)(wParam.ToInt64() & 0xFFFF);
                    ushort scan = (ushort)((lParam.ToInt64() >> 16) & 0xFF);
                    bool extended = (lParam.ToInt64() & 0x01000000) != 0;
                    Interlocked.Increment(ref _keyEventsReceived);
                    RawKeyEvent?.Invoke(isDown, vk, scan, extended);
                    handled = true;
                    return nint.Zero;
                }

                // Raw input is consumed only while locked; otherwise it goes to default
                // processing.
                case WM_INPUT:
                    if (_relativeLocked)
                    {
                        HandleRawMouseInput(lParam);
                        handled = true;
                        return nint.Zero;
                    }
                    break;

                // While capture is held, coordinates may be negative or larger than the client
                // size. The outside test allows a 4-pixel margin, so with width 1280, X 1284 still
                // counts as inside and 1285 as outside.
                case WM_MOUSEMOVE:
                    GetClientXY(lParam, out int mx, out int my);
                    // 抛出鼠标 Y 以探测悬浮拖拽体验下视频顶部的动态悬浮胶囊收缩
                    SurfaceTopHoverY?.Invoke(my);
                    // While locked, positions are ignored because movement arrives as WM_INPUT
                    // deltas.
                    if (!_relativeLocked)
                    {
                        bool outside = mx < -4 || my < -4 || mx > _clientW + 4 || my > _clientH + 4;

                        // 如果已经从对方画面拖出控件界面边沿（DragOutHijacked=true），则只抛出全局屏幕坐标轨迹，不再下发画面内的鼠标移动
                        if (_leftButtonDown && _dragOutHijacked)
                        {
                            var pt = ClientPointToScreen(hwnd, mx, my);
                            DragOutGlobalMove?.Invoke(pt.X, pt.Y);
                            handled = true;
                            return nint.Zero;
                        }

                        // 144 is 12 pixels squared. A press at (2,2) dragged to (-5,3) gives
                        // 49+1=50, which is outside but short of the threshold, so nothing is
                        // raised. The event carries the press point, the last mapped point from
                        // before this move, and the screen point.
                        if (_leftButtonDown && outside && !_dragOutProbed && IsDragDropEnabled)
                        {
                            int dx = mx - _dragStartClientX;
                            int dy = my - _dragStartClientY;
                            if (dx * dx + dy * dy >= 144)
                            {
                                _dragOutProbed = true;
                                var pt = ClientPointToScreen(hwnd, mx, my);
                                DragOutBorderCrossed?.Invoke(_dragStartNormX, _dragStartNormY, _lastNormX, _lastNormY, pt.X, pt.Y);
                            }
                        }

                        // Outside points are still forwarded unless hijacked. Mapping clamps them
                        // to 0..1, so the reported point stays on the viewport edge.
                        if (!outside || !_dragOutHijacked)
                        {
                            var (nx, ny) = MapToNormalized(mx, my);
                            _lastNormX = nx;
                            _lastNormY = ny;
                            Interlocked.Increment(ref _mouseEventsReceived);
                            MouseEvent?.Invoke(MouseAction.MouseMove, MouseButtonCode.None, 0, nx, ny, 0, 0);
                        }
                    }
                    handled = true;
                    return nint.Zero;

                // Each press resets the drag-out state. Capture keeps moves and the release
                // arriving after the pointer leaves the window, and that is what makes the outside
                // test possible.
                case WM_LBUTTONDOWN:
                {
                    // 获取焦点并通知点击（用户可在空白区域点击失焦回收键盘）
                    SetFocus(hwnd);
                    SurfaceClicked?.Invoke();

                    GetClientXY(lParam, out int lx, out int ly);
                    var (nx, ny) = MapToNormalized(lx, ly);
                    _leftButtonDown = true;
                    _dragStartClientX = lx;
                    _dragStartClientY = ly;
                    _dragStartNormX = nx;
                    _dragStartNormY = ny;
                    _dragOutProbed = false;
                    _dragOutHijacked = false;
                    EmitButton(MouseAction.MouseDown, MouseButtonCode.Left, lParam);
                    SetCapture(hwnd);
                    handled = true;
                    return nint.Zero;
                }

                // The flags are saved and cleared before ReleaseCapture, so the WM_CAPTURECHANGED
                // it triggers finds no held button and does nothing.
                case WM_LBUTTONUP:
                {
                    GetClientXY(lParam, out int rx, out int ry);
                    bool wasHijacked = _dragOutHijacked;
                    bool wasProbed = _dragOutProbed;
                    bool outside = rx < -4 || ry < -4 || rx > _clientW + 4 || ry > _clientH + 4;

                    _leftButtonDown = false;
                    _dragOutHijacked = false;
                    _dragOutProbed = false;

                    if (wasHijacked)
                    {
                        // 对方窗口接管状态下：不向被控端发送左键抬起 MouseUp 事件，只抛出释放位置交由外部完成投送
                        ReleaseCapture();
                        if (_arrowCursor != nint.Zero) SetCursor(_arrowCursor);
                        var pt = ClientPointToScreen(hwnd, rx, ry);
                        DragOutGlobalRelease?.Invoke(pt.X, pt.Y, true);
                    }
                    else
                    {
                        // A normal release sends MouseUp before releasing capture. If the edge was
                        // crossed and the pointer is still outside, listeners also get a release
                        // marked false.
                        EmitButton(MouseAction.MouseUp, MouseButtonCode.Left, lParam);
                        ReleaseCapture();
                        if (wasProbed && outside)
                        {
                            var pt = ClientPointToScreen(hwnd, rx, ry);
                            DragOutGlobalRelease?.Invoke(pt.X, pt.Y, false);
                        }
                    }
                    handled = true;
                    return nint.Zero;
                }

                // Capture was taken elsewhere while the button was held. The state is cleared
                // without sending MouseUp, and only a hijacked drag reports a release, at the
                // current screen cursor position.
                case WM_CAPTURECHANGED:
                    if (_leftButtonDown)
                    {
                        bool wasHijacked = _dragOutHijacked;
                        _leftButtonDown = false;
                        _dragOutHijacked = false;
                        _dragOutProbed = false;
                        // 对方窗口接管期间丢失捕获时：以当前屏幕光标位置抛出拖出释放
                        if (wasHijacked && GetCursorPos(out POINT cp))
                        {
                            if (_arrowCursor != nint.Zero) SetCursor(_arrowCursor);
                            DragOutGlobalRelease?.Invoke(cp.X, cp.Y, true);
                        }
                    }
                    break;
                // wParam is the drop handle, and DragQueryPoint returns the point in client
                // coordinates. The drop goes to the view's center (0.5, 0.5) when no point is
                // available. DragFinish runs in finally, so the handle is freed even if a listener
                // throws.
                case WM_DROPFILES:
                {
                    if (IsDragDropEnabled && wParam != nint.Zero)
                    {
                        try
                        {
                            string[] paths = ExtractPathsFromHDrop(wParam);
                            if (paths.Length > 0)
                            {
                                float nx = 0.5f, ny = 0.5f;
                                if (DragQueryPoint(wParam, out POINT pt))
                                {
                                    var mapped = MapToNormalized(pt.X, pt.Y);
                                    nx = mapped.Item1;
                                    ny = mapped.Item2;
                                }
                                ExternalFilesDropped?.Invoke(paths, nx, ny);
                            }
                        }
                        finally
                        {
                            DragFinish(wParam);
                        }
                    }
                    handled = true;
                    return nint.Zero;
                }
                // With CS_DBLCLKS the second press of a double click arrives here instead of as
                // WM_LBUTTONDOWN. It is forwarded as another left MouseDown with capture, so the
                // following WM_LBUTTONUP has a press to pair with.
                case WM_LBUTTONDBLCLK:
                    SetFocus(hwnd);
                    // 当用户双击鼠标左键按下时，主动通知点击状态（用户可在空白区域点击失焦回收键盘）
                    SurfaceClicked?.Invoke();
                    EmitButton(MouseAction.MouseDown, MouseButtonCode.Left, lParam);
                    SetCapture(hwnd);
                    handled = true;
                    return nint.Zero;

                // Right and middle presses take no capture, so their releases outside the window
                // are not seen here.
                case WM_RBUTTONDOWN:
                    SetFocus(hwnd);
                    // 当用户单击右键按下时，主动通知点击状态（用户可在空白区域点击失焦回收键盘）
                    SurfaceClicked?.Invoke();
                    EmitButton(MouseAction.MouseDown, MouseButtonCode.Right, lParam);
                    handled = true;
                    return nint.Zero;

                case WM_RBUTTONUP:
                    EmitButton(MouseAction.MouseUp, MouseButtonCode.Right, lParam);
                    handled = true;
                    return nint.Zero;

                case WM_MBUTTONDOWN:
                    SetFocus(hwnd);
                    // 当用户单击中键按下时，主动通知点击状态（用户可在空白区域点击失焦回收键盘）
                    SurfaceClicked?.Invoke();
                    EmitButton(MouseAction.MouseDown, MouseButtonCode.Middle, lParam);
                    handled = true;
                    return nint.Zero;

                case WM_MBUTTONUP:
                    EmitButton(MouseAction.MouseUp, MouseButtonCode.Middle, lParam);
                    handled = true;
                    return nint.Zero;

                // The wheel delta is the signed high word of wParam: 0xFF880000 gives -120, one
                // notch toward the user. No position is sent.
                case WM_MOUSEWHEEL:
                {
                    short d = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
                    Interlocked.Increment(ref _mouseEventsReceived);
                    MouseEvent?.Invoke(MouseAction.MouseWheel, MouseButtonCode.None, d, -1.0f, -1.0f, 0, 0);
                    handled = true;
                    return nint.Zero;
                }

                case WM_MOUSEHWHEEL:
                {
                    short d = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
                    Interlocked.Increment(ref _mouseEventsReceived);
                    MouseEvent?.Invoke(MouseAction.MouseHWheel, MouseButtonCode.None, d, -1.0f, -1.0f, 0, 0);
                    handled = true;
                    return nint.Zero;
                }
            }

            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        /// <summary>
        /// Every button is counted. While locked, no position is sent because the cursor is hidden
        /// and clipped; otherwise the click point is mapped and stored as the last point.
        /// </summary>
        private void EmitButton(MouseAction action, MouseButtonCode btn, nint lParam)
        {
            Interlocked.Increment(ref _mouseEventsReceived);
            if (_relativeLocked)
            {
                MouseEvent?.Invoke(action, btn, 0, -1.0f, -1.0f, 0, 0);
                return;
            }
            GetClientXY(lParam, out int x, out int y);
            var (nx, ny) = MapToNormalized(x, y);
            _lastNormX = nx;
            _lastNormY = ny;
            MouseEvent?.Invoke(action, btn, 0, nx, ny, 0, 0);
        }

        /// <summary>
        /// Treats the viewport as a rectangle in client pixels. With Left=160 and Width=960, x=640
        /// maps to 0.5, and x=100 maps to -0.0625, which is clamped to 0. Before the renderer has a
        /// viewport of more than 1 pixel, the whole client area is used: x=320 with width 1280
        /// gives 0.25.
        /// </summary>
        private (float, float) MapToNormalized(int x, int y)
        {
            VideoViewportRect v = _renderer.CurrentViewport;
            if (v.Width <= 1f || v.Height <= 1f)
            {
                float nxFallback = _clientW > 1 ? Math.Clamp((float)x / _clientW, 0f, 1f) : 0.5f;
                float nyFallback = _clientH > 1 ? Math.Clamp((float)y / _clientH, 0f, 1f) : 0.5f;
                return (nxFallback, nyFallback);
            }
            float nx = Math.Clamp((x - v.Left) / v.Width, 0f, 1f);
            float ny = Math.Clamp((y - v.Top) / v.Height, 0f, 1f);
            return (nx, ny);
        }

        /// <summary>
        /// The short casts sign-extend each word, so 0xFFF6 becomes -10. That is how points left of
        /// or above the window appear while capture is held.
        /// </summary>
        private static void GetClientXY(nint lParam, out int x, out int y)
        {
            long v = lParam.ToInt64();
            x = (short)(v & 0xFFFF);
            y = (short)((v >> 16) & 0xFFFF);
        }

        /// <summary>
        /// The clip uses the window rectangle in screen coordinates, shrunk by 2 pixels on each
        /// side when it is larger than 8 pixels. (100,100)-(1380,820) becomes (102,102)-(1378,818).
        /// </summary>
        private void ClipToSurface()
        {
            if (_hwnd == 0) return;
            if (GetWindowRect(_hwnd, out RECT rc))
            {
                // 避开边框缩边：仅当区域（宽高）大于极小面积时才向中心收缩物理边界
                if (rc.Right - rc.Left > 8 && rc.Bottom - rc.Top > 8)
                {
                    rc.Left += 2;
                    rc.Top += 2;
                    rc.Right -= 2;
                    rc.Bottom -= 2;
                }
                _ = ClipCursor(ref rc);
            }
        }

        /// <summary>
        /// Uses the two-call pattern. The first call passes no buffer, returns 0 and sets cbSize.
        /// The second must return exactly cbSize bytes copied. Only relative mouse packets with
        /// movement pass, and the deltas are clamped to short, so 40000 becomes 32767. The buffer
        /// is freed in finally, including on every early return.
        /// </summary>
        private void HandleRawMouseInput(nint hRawInput)
        {
            uint cbSize = 0;
            uint headerSize = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
            if (GetRawInputData(hRawInput, RID_INPUT, nint.Zero, ref cbSize, headerSize) != 0 || cbSize == 0)
                return;

            nint buffer = Marshal.AllocHGlobal((int)cbSize);
            try
            {
                if (GetRawInputData(hRawInput, RID_INPUT, buffer, ref cbSize, headerSize) != cbSize)
                    return;

                RAWINPUTHEADER header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
                if (header.dwType != RIM_TYPEMOUSE) return;

                // The mouse data follows the header directly, at headerSize bytes into the buffer.
                RAWMOUSE mouse = Marshal.PtrToStructure<RAWMOUSE>(IntPtr.Add(buffer, (int)headerSize));
                if ((mouse.usFlags & MOUSE_MOVE_ABSOLUTE) != 0) return;

                if (mouse.lLastX == 0 && mouse.lLastY == 0) return;

                short dx = (short)Math.Clamp(mouse.lLastX, short.MinValue, short.MaxValue);
                short dy = (short)Math.Clamp(mouse.lLastY, short.MinValue, short.MaxValue);

                Interlocked.Increment(ref _mouseEventsReceived);
                MouseEvent?.Invoke(MouseAction.MouseMoveRelative, MouseButtonCode.None, 0, -1.0f, -1.0f, dx, dy);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Usage page 1 with usage 2 is the HID generic-desktop mouse. Enabling targets this
        /// window; RIDEV_REMOVE requires a zero target window.
        /// </summary>
        private static void RegisterRawMouse(nint hwnd, bool enable)
        {
            RAWINPUTDEVICE rid = new()
            {
                usUsagePage = 0x01,
                usUsage = 0x02,
                dwFlags = enable ? 0u : RIDEV_REMOVE,
                hwndTarget = enable ? hwnd : nint.Zero,
            };
            RegisterRawInputDevices(new[] { rid }, 1u, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        /// <summary>
        /// Drag-out events report screen coordinates, so client points from the message are
        /// converted here.
        /// </summary>
        private static POINT ClientPointToScreen(nint hwnd, int cx, int cy)
        {
            POINT p = new() { X = cx, Y = cy };
            ClientToScreen(hwnd, ref p);
            return p;
        }

        /// <summary>
        /// Without a window, the screen point is mapped without conversion.
        /// </summary>
        private (float, float) MapScreenPointToNormalized(int screenX, int screenY)
        {
            POINT p = new() { X = screenX, Y = screenY };
            if (_hwnd != nint.Zero) _ = ScreenToClient(_hwnd, ref p);
            return MapToNormalized(p.X, p.Y);
        }

        /// <summary>
        /// Index 0xFFFFFFFF asks DragQueryFileW for the file count, and counts above 10000 are
        /// treated as none. For each file, the return value is the number of characters copied and
        /// is used as the string length. Files that return zero are skipped.
        /// </summary>
        private static string[] ExtractPathsFromHDrop(nint hDrop)
        {
            uint count = DragQueryFileW(hDrop, 0xFFFFFFFF, null!, 0);
            if (count == 0 || count > 10000) return Array.Empty<string>();
            var list = new System.Collections.Generic.List<string>((int)count);
            StringBuilder sb = new StringBuilder(1024);
            for (uint i = 0; i < count; i++)
            {
                sb.Clear();
                uint needed = DragQueryFileW(hDrop, i, sb, (uint)sb.Capacity);
                if (needed > 0) list.Add(sb.ToString(0, (int)needed));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Asks for CF_HDROP in global memory. GetData throws when the format is absent, and the
        /// catch turns that into an empty array. ReleaseStgMedium frees the medium after the paths
        /// have been copied into managed strings.
        /// </summary>
        private static string[] ExtractPathsFromDataObject(System.Runtime.InteropServices.ComTypes.IDataObject? dataObj)
        {
            if (dataObj == null) return Array.Empty<string>();
            var fmt = new System.Runtime.InteropServices.ComTypes.FORMATETC
            {
                cfFormat = CF_HDROP,
                ptd = nint.Zero,
                dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL
            };
            try
            {
                dataObj.GetData(ref fmt, out System.Runtime.InteropServices.ComTypes.STGMEDIUM medium);
                try
                {
                    if (medium.tymed == System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL && medium.unionmember != nint.Zero)
                    {
                        return ExtractPathsFromHDrop(medium.unionmember);
                    }
                }
                finally
                {
                    ReleaseStgMedium(ref medium);
                }
            }
            catch { }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Sequential layout that matches WNDCLASSEXW. The string fields are marshaled as Unicode
        /// pointers because of CharSet.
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

        private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassExW(ref WNDCLASSEX lpwcx);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint CreateWindowExW(
            int exStyle, string className, string windowName,
            int style, int x, int y, int width, int height,
            nint hwndParent, nint hMenu, nint hInstance, nint lpParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern nint SetFocus(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hwnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hwnd, out RECT lpRect);

        /// <summary>
        /// The ref overload confines the cursor, and the IntPtr overload lets zero pass a null
        /// pointer, which releases the clip.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ClipCursor(ref RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool ClipCursor(IntPtr lpRect);

        [DllImport("user32.dll")]
        private static extern int ShowCursor(bool bShow);

        [DllImport("user32.dll")]
        private static extern nint LoadCursor(nint hInstance, nint lpCursorName);

        [DllImport("user32.dll")]
        private static extern nint SetCursor(nint hCursor);

        [DllImport("user32.dll")]
        private static extern nint SetCapture(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("ole32.dll")]
        private static extern int OleInitialize(nint pvReserved);

        [DllImport("ole32.dll")]
        private static extern int RegisterDragDrop(nint hwnd, IOleDropTarget pDropTarget);

        [DllImport("ole32.dll")]
        private static extern int RevokeDragDrop(nint hwnd);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM pmedium);

        [DllImport("shell32.dll")]
        private static extern void DragAcceptFiles(nint hwnd, bool fAccept);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFileW(nint hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

        [DllImport("shell32.dll")]
        private static extern bool DragQueryPoint(nint hDrop, out POINT lppt);

        [DllImport("shell32.dll")]
        private static extern void DragFinish(nint hDrop);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ChangeWindowMessageFilterEx(nint hWnd, uint msg, uint action, nint pChangeFilterStruct);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(nint hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(nint hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(nint hRawInput, uint uiCommand, nint pData, ref uint pcbSize, uint cbSizeHeader);

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The screen point that OLE passes by value to IDropTarget methods.
        /// </summary>
        private struct POINTL
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Declares the standard OLE IDropTarget interface ID. PreserveSig returns the HRESULT as
        /// an int, and every implementation above returns 0 for success.
        /// </summary>
        [ComImport]
        [Guid("00000122-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleDropTarget
        {
            [PreserveSig]
            int DragEnter([In] System.Runtime.InteropServices.ComTypes.IDataObject? pDataObj, [In] uint grfKeyState, [In] POINTL pt, [In, Out] ref uint pdwEffect);
            [PreserveSig]
            int DragOver([In] uint grfKeyState, [In] POINTL pt, [In, Out] ref uint pdwEffect);
            [PreserveSig]
            int DragLeave();
            [PreserveSig]
            int Drop([In] System.Runtime.InteropServices.ComTypes.IDataObject? pDataObj, [In] uint grfKeyState, [In] POINTL pt, [In, Out] ref uint pdwEffect);
        }

        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public nint hwndTarget;
        }

        /// <summary>
        /// The nint fields make the size depend on process bitness, which is why headerSize is
        /// measured with Marshal.SizeOf instead of being fixed.
        /// </summary>
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public nint hDevice;
            public nint wParam;
        }

        /// <summary>
        /// Only usFlags, lLastX and lLastY are read, and they must sit at the offsets the raw input
        /// data uses.
        /// </summary>
        private struct RAWMOUSE
        {
            public ushort usFlags;
            public ushort usPad;
            public uint ulButtons;
            public uint ulRawButtons;
            public int lLastX;
            public int lLastY;
            public uint ulExtraInformation;
        }
    }
}
