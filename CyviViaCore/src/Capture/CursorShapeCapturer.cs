/*
 * Turns the host's mouse pointer into data a viewer can draw. It produces either a 10-byte header
 * plus PNG packet, returned only when shape, hotspot, visibility or the relative-mouse bit
 * changed, or raw BGRA pixels with the pointer's screen position for the GPU video path. Both
 * polling methods first refresh a map from live system cursor handles to privately loaded copies
 * of the user's scheme files, then pick the mapped handle, advance a shared animation step, and
 * check a cache keyed by handle and step before rendering. Rendering draws the cursor over black
 * and over white and recovers alpha from the difference. A separate heuristic uses the clip
 * rectangle, the foreground window size, the process name and recent text input to decide whether
 * a game holds the mouse, and sets a flag bit in the packet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Capture;

/// <summary>
/// The polling methods, Reset and Dispose mutate the dictionaries and handle fields without locks,
/// so calls that touch them need to come from one thread at a time. Only the text-input and
/// suppression tick fields go through Volatile.
/// </summary>
public sealed class CursorShapeCapturer : IDisposable
{

    public int SchemeReloadCount { get; private set; }
    /// <summary>
    /// Setting it does no work by itself. The next scheme refresh sees the flip and resyncs at
    /// once, skipping the 30 second throttle. While it is true, the refresh makes no CopyIcon
    /// fallbacks, and failed renders fall back to the private Arrow image.
    /// </summary>
    public bool IsSystemCursorHiddenByHost { get; set; }
    /// <summary>
    /// Holds PNG packets per (handle, animation step). Stored payloads carry byte 9 equal to
    /// CursorFormatPng alone, and WithRelativeFlag adds the relative bit on the way out. Hash and
    /// hotspot are kept so a cache hit can be compared with the last send without rendering.
    /// </summary>
    private readonly Dictionary<(nint Handle, uint AniStep), (byte[] Payload, ulong Hash, int HotX, int HotY)> _frameCache = new();
    /// <summary>
    /// Raw BGRA counterpart with the same key shape, used only by TryGetLiveCursorBgra. It is
    /// cleared on a full scheme reload and in Dispose, but not by Reset.
    /// </summary>
    private readonly Dictionary<(nint Handle, uint AniStep), (byte[] BgraPixels, ulong Hash, int Width, int Height, int HotX, int HotY)> _bgraCache = new();
    /// <summary>
    /// Animation state shared by both polling paths. _aniStep is the frame index passed to
    /// DrawIconEx, _lastAniTickMs is when it last advanced, and _knownStatic stops stepping for the
    /// current handle once step 1 failed to draw or drew the step-0 image again. A handle change
    /// resets all three.
    /// </summary>
    private uint _aniStep;
    private bool _knownStatic;
    private long _lastAniTickMs;
    /// <summary>
    /// Maps a live system cursor handle to the owned private copy drawn in its place. It is rebuilt
    /// on every full reload and re-keyed by RebindLiveSystemHandles, which adds the handle each id
    /// currently loads as.
    /// </summary>
    private readonly Dictionary<nint, nint> _systemToPrivateCursor = new();
    /// <summary>
    /// Maps a cursor id from SystemCursorPairs to its owned private handle. An empty map means
    /// nothing is loaded, which forces the refresh into a full load.
    /// </summary>
    private readonly Dictionary<int, nint> _idcToPrivateCursor = new();
    /// <summary>
    /// Holds every handle created by LoadImageW or CopyIcon during a reload. ReleasePrivateCursors
    /// destroys each one, so the handles in both maps stay valid only until the next full reload.
    /// </summary>
    private readonly List<nint> _ownedPrivateCursors = new();
    /// <summary>
    /// Throttle and change detection for the scheme refresh: the last sync time, the name=path
    /// signature of the registry values, and the hidden state at that sync.
    /// </summary>
    private DateTime _lastRegistrySyncUtc = DateTime.MinValue;
    private string _lastCursorSchemeSignature = string.Empty;
    private bool _lastHiddenSyncState;
    /// <summary>
    /// Records what the viewer was last sent. A poll returns null only when the previous packet was
    /// visible and the relative flag, hash and hotspot all match. Both hotspot fields start at -1,
    /// so no real hotspot matches before the first send.
    /// </summary>
    private ulong _lastSentHash;
    private bool _lastVisible;
    private bool _lastRelativeMouse;
    private bool _hasSentOnce;
    /// <summary>
    /// Deadlines in Environment.TickCount64 milliseconds. They are accessed through Volatile so
    /// that writes from NotifyUnicodeTextInput and SuppressGameRelativeMouseForMs are seen by the
    /// poller. Zero means never set.
    /// </summary>
    private long _lastUnicodeTextTickMs;
    private long _suppressGameRelativeUntilTickMs;
    /// <summary>
    /// The effective handle seen on the previous poll by either path, which drives the animation
    /// reset. It is set to zero after a hidden-cursor packet, so the next visible handle counts as
    /// new.
    /// </summary>
    private nint _lastHandle = nint.Zero;
    private int _lastHotX = -1;
    private int _lastHotY = -1;

    /// <summary>
    /// Byte 9 of every packet. The format value is 1 for PNG, and 0x10 is ORed in when a game seems
    /// to hold the mouse, giving 0x11.
    /// </summary>
    public const byte CursorFormatPng = 1;
    public const byte CursorFlagRelativeMouse = 0x10;

    public CursorShapeCapturer()
    {
        // Loads the scheme at once. The sync time starts at MinValue, so this first call always
        // passes the 30 second check.
        RefreshCustomCursorSchemeMap();
    }

    /// <summary>
    /// Compute the relative mouse state from the cursor visibility and the
    /// current cursor clip rect. Extracted as a pure static method so it can
    /// be tested with controlled inputs.
    /// </summary>
    public static bool ComputeRelativeMouseState(
        bool cursorVisible,
        int clipWidth,
        int clipHeight,
        int screenWidth,
        int screenHeight)
    {
        // A hidden system cursor is the strongest signal we have.
        if (!cursorVisible) return true;

        // Locked-cursor heuristic: small clip rect = locked, definitely
        // a game in relative-mouse mode.
        if (clipWidth > 0 && clipHeight > 0
            && screenWidth > 0 && screenHeight > 0
            && clipWidth <= 120 && clipHeight <= 120)
        {
            // Both tests must hold: a clip of at most 120x120, and narrower or shorter than a
            // third of the screen. On 1920x1080 a 100x100 clip gives 100 < 640, so the result is
            // true. On a 300x200 screen the same clip is not below 100 or 66, so the result is
            // false.
            if (clipWidth < screenWidth / 3 || clipHeight < screenHeight / 3)
                return true;
        }

        // A visible cursor with a full-screen clip, or with zero sizes that skip the clip test,
        // counts as normal desktop use.
        return false;
    }

    public static bool ComputeSmartGameRelativeMouseState(
        bool cursorVisible,
        int clipWidth,
        int clipHeight,
        int screenWidth,
        int screenHeight,
        bool isFullscreenForeground,
        bool isKnownDesktopApp,
        bool recentUnicodeTextInput)
    {
        // This runs before the visibility check, so a game that confines the pointer to a tiny box
        // is reported even while a cursor is shown. DetectGameRelativeMouse relies on this for the
        // visible case.
        if (clipWidth > 0 && clipHeight > 0
            && screenWidth > 0 && screenHeight > 0
            && clipWidth <= 120 && clipHeight <= 120)
        {
            if (clipWidth < screenWidth / 3 || clipHeight < screenHeight / 3)
                return true;
        }

        if (cursorVisible)
            return false;

        // A hidden pointer during recent Unicode text input is never treated as capture, whatever
        // the clip or window size says.
        if (recentUnicodeTextInput)
            return false;

        // With a hidden cursor in an unlisted process, any clip more than 8 pixels short of the
        // screen counts as capture. On 1920x1080, a 1900x1080 clip gives 1900 < 1912, which is
        // true. A 1915x1080 clip passes both checks and falls through.
        if (!isKnownDesktopApp && clipWidth > 0 && clipHeight > 0
            && screenWidth > 0 && screenHeight > 0)
        {
            if (clipWidth < screenWidth - 8 || clipHeight < screenHeight - 8)
                return true;
        }

        // Last resort for a hidden cursor with no confining clip: capture is assumed only for a
        // full-screen foreground window from a process not on the desktop-app list.
        return isFullscreenForeground && !isKnownDesktopApp;
    }

    /// <summary>
    /// Gathers live inputs for ComputeSmartGameRelativeMouseState. It returns false whenever
    /// detection is suppressed, the secure desktop is active, or any call throws.
    /// </summary>
    private bool DetectGameRelativeMouse(bool cursorVisible)
    {
        const int SM_CXSCREEN = 0;
        const int SM_CYSCREEN = 1;
        const uint MONITOR_DEFAULTTONEAREST = 2;

        try
        {
            if (IsGameRelativeMouseSuppressed || DesktopSwitchHelper.IsCurrentlyOnSecureDesktop())
                return false;

            // Screen size is floored at 640x480, so a zero from GetSystemMetrics still leaves
            // positive sizes that pass the > 0 checks.
            var screenW = Math.Max(640, GetSystemMetrics(SM_CXSCREEN));
            var screenH = Math.Max(480, GetSystemMetrics(SM_CYSCREEN));
            var clipW = screenW;
            var clipH = screenH;
            // If GetClipCursor fails, the clip is taken as the whole screen, which fails every
            // clip rule.
            if (GetClipCursor(out var clip))
            {
                clipW = clip.Right - clip.Left;
                clipH = clip.Bottom - clip.Top;
            }

            // With a visible pointer only the small-clip rule can fire, so the foreground-window
            // and process lookups are skipped.
            if (cursorVisible)
                return ComputeSmartGameRelativeMouseState(true, clipW, clipH, screenW, screenH,
                    false, false, false);

            var recentUnicodeText = Volatile.Read(ref _lastUnicodeTextTickMs);
            // Text input within the last 4500 ms counts as recent. A stored tick of 0 means
            // NotifyUnicodeTextInput was never called.
            var typedRecently = recentUnicodeText > 0
                && Environment.TickCount64 - recentUnicodeText < 4500L;

            var foregroundFullscreen = false;
            var knownDesktopApp = false;
            var fg = GetForegroundWindow();
            if (fg != nint.Zero)
            {
                if (GetWindowRect(fg, out var wr))
                {
                    var ww = wr.Right - wr.Left;
                    var wh = wr.Bottom - wr.Top;
                    var monW = screenW;
                    var monH = screenH;
                    var monitor = MonitorFromWindow(fg, MONITOR_DEFAULTTONEAREST);
                    if (monitor != nint.Zero)
                    {
                        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                        if (GetMonitorInfo(monitor, ref mi))
                        {
                            monW = Math.Max(640, mi.rcMonitor.Right - mi.rcMonitor.Left);
                            monH = Math.Max(480, mi.rcMonitor.Bottom - mi.rcMonitor.Top);
                        }
                    }
                    // Full screen means within 6 pixels of the nearest monitor in both directions;
                    // a 2560x1440 monitor accepts a window of at least 2554x1434. Without monitor
                    // info, the primary screen size is used.
                    foregroundFullscreen = ww >= monW - 6 && wh >= monH - 6;
                }

                GetWindowThreadProcessId(fg, out var pid);
                if (pid != 0)
                {
                    try
                    {
                        // GetProcessById or ProcessName can throw for an exited or inaccessible
                        // process. The empty catch then leaves knownDesktopApp false, so such a
                        // window is treated as a possible game.
                        using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
                        knownDesktopApp = NonGameDesktopProcesses.Contains(proc.ProcessName);
                    }
                    catch
                    {
                    }
                }
            }

            return ComputeSmartGameRelativeMouseState(false, clipW, clipH, screenW, screenH,
                foregroundFullscreen, knownDesktopApp, typedRecently);
        }
        catch
        {
            // Detection failures must not break the host.
        }

        return false;
    }

    public void NotifyUnicodeTextInput()
    {
        // Stores the current tick. DetectGameRelativeMouse treats the following 4.5 seconds as
        // recent typing.
        Volatile.Write(ref _lastUnicodeTextTickMs, Environment.TickCount64);
    }

    /// <summary>
    /// Suppresses game relative-mouse detection for the given duration.
    /// Overlapping calls keep the later deadline.
    /// </summary>
    public void SuppressGameRelativeMouseForMs(long durationMs)
    {
        // Zero or negative durations are ignored. The deadline only moves forward: a 500 ms call
        // made early in an earlier 2000 ms window keeps the later end.
        if (durationMs <= 0) return;
        var until = Environment.TickCount64 + durationMs;
        var current = Volatile.Read(ref _suppressGameRelativeUntilTickMs);
        if (until > current)
            Volatile.Write(ref _suppressGameRelativeUntilTickMs, until);
    }

    /// <summary>
    /// Compares against the monotonic tick count, so wall-clock changes neither extend nor cut the
    /// window.
    /// </summary>
    public bool IsGameRelativeMouseSuppressed =>
        Environment.TickCount64 < Volatile.Read(ref _suppressGameRelativeUntilTickMs);

    /// <summary>
    /// Case-insensitive process names without the extension, as ProcessName reports them. A match
    /// blocks the large-clip and full-screen rules but not the small-clip rule.
    /// </summary>
    private static readonly HashSet<string> NonGameDesktopProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc", "360chrome",
        "360se", "qqbrowser", "wechat", "weixin", "qq", "tim", "dingtalk", "feishu", "lark",
        "telegram", "discord", "slack", "code", "cursor", "antigravity", "devenv", "idea64",
        "pycharm64", "webstorm64", "rider64", "clion64", "goland64", "notepad", "notepad++",
        "sublime_text", "obsidian", "typora", "windowsterminal", "powershell", "pwsh", "cmd",
        "applicationframehost", "searchhost", "shellexperiencehost", "startmenuexperiencehost",
        "lockapp", "cyviviahost", "logonui", "consent", "credentialuibroker", "dwm", "sihost",
        "ctfmon", "winlogon", "wps", "winword", "excel", "powerpnt", "onenote", "acrobat",
        "foxitpdfreader", "potplayermini64", "vlc", "mpv"
    };

    // Common system cursor IDs.
    private static readonly (string Name, int Id)[] SystemCursorPairs =
    {
            ("Arrow", 32512),
            ("IBeam", 32513),
            ("Wait", 32514),
            ("Crosshair", 32515),
            ("UpArrow", 32516),
            ("SizeNWSE", 32642),
            ("SizeNESW", 32643),
            ("SizeWE", 32644),
            ("SizeNS", 32645),
            ("SizeAll", 32646),
            ("No", 32648),
            ("Hand", 32649),
            ("AppStarting", 32650),
            ("Help", 32651)
        };

    /// <summary>
    /// Forgets send and animation state, so the next PollShapePacketIfChanged call sends a packet
    /// even for an unchanged shape. The scheme map, the owned handles and _bgraCache are left as
    /// they are.
    /// </summary>
    public void Reset()
    {
        _frameCache.Clear();
        _lastHandle = nint.Zero;
        _aniStep = 0;
        _knownStatic = false;
        _lastAniTickMs = 0;
        _lastSentHash = 0;
        _lastVisible = false;
        _lastRelativeMouse = false;
        _lastHotX = -1;
        _lastHotY = -1;
        _hasSentOnce = false;
    }


    /// <summary>
    /// 从当前活动用户的 Control Panel\Cursors 加载光标配色，并把系统光标句柄映射到
    /// 本进程持有的私有副本。至多每 30 秒刷新一次；宿主隐藏状态变化时立即刷新。
    /// </summary>
    private void RefreshCustomCursorSchemeMap()
    {
            // Continues only if the host hidden state changed since the last sync or 30 seconds
            // have passed. Otherwise it returns without reading the registry.
            var hidden = IsSystemCursorHiddenByHost;
            var modeChanged = hidden != _lastHiddenSyncState;
            if (!modeChanged && (DateTime.UtcNow - _lastRegistrySyncUtc).TotalSeconds < 30.0)
                return;

            _lastHiddenSyncState = hidden;
            // While hidden with a map already loaded, no registry read or reload happens and only
            // the live handle keys are refreshed. A reload in this state could add no CopyIcon
            // fallbacks.
            if (hidden && _idcToPrivateCursor.Count > 0)
            {
                _lastRegistrySyncUtc = DateTime.UtcNow;
                RebindLiveSystemHandles();
                return;
            }
            _lastRegistrySyncUtc = DateTime.UtcNow;

            try
            {
                using var key = DesktopSwitchHelper.OpenActiveUserSubKey(@"Control Panel\Cursors");
                // Builds name=path| pairs for every table entry in table order. Any path change,
                // including a value appearing or vanishing, changes the signature.
                var signature = new System.Text.StringBuilder(512);
                var paths = new string?[SystemCursorPairs.Length];
                for (var i = 0; i < SystemCursorPairs.Length; i++)
                {
                    var path = key?.GetValue(SystemCursorPairs[i].Name) as string;
                    paths[i] = path;
                    signature.Append(SystemCursorPairs[i].Name)
                        .Append('=')
                        .Append(path?.Trim() ?? "")
                        .Append('|');
                }

                var newSignature = signature.ToString();
                // With the same scheme, the same hidden mode and an existing map, the owned
                // handles are kept and only the system handle keys are refreshed. A mode change
                // always forces a full reload.
                if (!modeChanged
                    && _idcToPrivateCursor.Count > 0
                    && string.Equals(newSignature, _lastCursorSchemeSignature, StringComparison.Ordinal))
                {
                    RebindLiveSystemHandles();
                    return;
                }

                _lastCursorSchemeSignature = newSignature;

                // Full reload. Owned handles are destroyed and both caches are cleared, since
                // cached entries are keyed by those handles and a destroyed handle value could be
                // reused by a later load.
                ReleasePrivateCursors();
                _frameCache.Clear();
                _bgraCache.Clear();
                // Counts full reloads only. Throttled returns and rebind-only passes leave it
                // unchanged.
                SchemeReloadCount++;

                for (var i = 0; i < SystemCursorPairs.Length; i++)
                {
                    int idc = SystemCursorPairs[i].Id;
                    // With a null instance, LoadCursorW returns the system's shared cursor for the
                    // id, and that handle becomes the map key.
                    var systemHandle = LoadCursorById(nint.Zero, new nint(idc));
                    nint privateHandle = nint.Zero;
                    var rawPath = paths[i];
                    if (!string.IsNullOrWhiteSpace(rawPath))
                    {
                        // Registry paths may contain environment variables. A missing file leaves
                        // privateHandle at zero instead of failing.
                        var expanded = Environment.ExpandEnvironmentVariables(rawPath.Trim());
                        if (File.Exists(expanded))
                        {
                            privateHandle = LoadImageW(nint.Zero, expanded,
                                IMAGE_CURSOR, 0, 0, LR_LOADFROMFILE);
                        }
                    }

                    // Fall back to a private copy of the system cursor so GDI capture
                    // still has pixels to draw. Do not copy the system handle while the
                    // host hides the cursor: that can reintroduce a permanently visible
                    // cursor after Windows reload.
                    if (privateHandle == nint.Zero && !hidden && systemHandle != nint.Zero)
                        privateHandle = CopyIcon(systemHandle);

                    // An id that ends up with no handle is left out of both maps, so that cursor
                    // is drawn from its live system handle.
                    if (privateHandle != nint.Zero)
                    {
                        _idcToPrivateCursor[idc] = privateHandle;
                        _ownedPrivateCursors.Add(privateHandle);
                        if (systemHandle != nint.Zero)
                            _systemToPrivateCursor[systemHandle] = privateHandle;
                    }
                }
            }
            catch
            {
                // Cursor scheme synchronization is transport-only. Never let host
                // input/media delivery fail because the current desktop is busy.
            }
    }

    /// <summary>
    /// 对已解析的专属句柄重新取一次 LoadCursorW。LogonUI 临时激活或重放宿主 Hide 后，
    /// Windows 可能把真实鼠标句柄换回默认箭头。句柄数量固定且不分配资源。
    /// </summary>
    private void RebindLiveSystemHandles()
    {
        // Walks only ids that already have a private handle and creates or destroys nothing, so
        // the owned list stays valid. Earlier system handle keys stay in the map next to the new
        // ones.
        foreach (var (_, idc) in SystemCursorPairs)
        {
            if (!_idcToPrivateCursor.TryGetValue(idc, out var privateHandle)
                || privateHandle == nint.Zero)
            {
                continue;
            }

            var systemHandle = LoadCursorById(nint.Zero, new nint(idc));
            if (systemHandle != nint.Zero)
                _systemToPrivateCursor[systemHandle] = privateHandle;
        }
    }

    /// <summary>
    /// Destroys every owned handle and empties both maps, leaving nothing mapped until the next
    /// full load. DestroyCursor errors are swallowed so one bad handle does not stop the rest.
    /// </summary>
    private void ReleasePrivateCursors()
    {
        foreach (var h in _ownedPrivateCursors)
        {
            try { DestroyCursor(h); }
            catch { /* ignore */ }
        }
        _ownedPrivateCursors.Clear();
        _systemToPrivateCursor.Clear();
        _idcToPrivateCursor.Clear();
    }

    /// <summary>
    /// Polls the current cursor each time we capture a frame. Returns the
    /// wire payload if the cursor shape has changed (or first time / forced),
    /// or null if it is the same as last time (in which case no packet needs
    /// to be sent — the client keeps drawing the cursor in its last shape).
    /// </summary>
    public byte[]? PollShapePacketIfChanged(bool forceSend = false)
    {
        // Must run before any cache lookup, because a full reload clears _frameCache.
        RefreshCustomCursorSchemeMap();

        var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        // Visible requires a successful GetCursorInfo, the showing flag and a non-null handle. A
        // failed call counts as hidden.
        bool visible = GetCursorInfo(ref ci) && (ci.flags & CURSOR_SHOWING) != 0 && ci.hCursor != nint.Zero;
        bool relativeMouse = DetectGameRelativeMouse(visible);

        if (!visible)
        {
            // For a hidden cursor, a header-only packet goes out on the first poll, on a
            // visible-to-hidden change, or when the relative flag flips. Repeated hidden polls
            // return null.
            bool stateChanged = !_hasSentOnce || _lastVisible || relativeMouse != _lastRelativeMouse;
            if (stateChanged || forceSend)
            {
                _hasSentOnce = true;
                _lastVisible = false;
                _lastRelativeMouse = relativeMouse;
                // Clearing the hash and handle makes the next visible poll restart animation at
                // step 0 and always send.
                _lastSentHash = 0;
                _lastHandle = nint.Zero;
                // The packet is ten bytes with zero sizes, visible byte 0, and byte 9 set to 1 or
                // 0x11 by the relative flag.
                return BuildHeaderOnly(0, 0, 0, 0, false, relativeMouse);
            }
            return null;
        }

        // Map the system cursor handle to the user's preferred (custom) cursor
        // when one is configured.
        var effective = _systemToPrivateCursor.TryGetValue(ci.hCursor, out var mapped)
            ? mapped
            : ci.hCursor;

        // Animation counter: animated cursors (App Starting, Working in
        // background, etc.) advance one frame roughly every 100ms. When we
        // see the same handle on consecutive polls at least 95ms apart,
        // increment _aniStep so the next render calls DrawIconEx with the
        // new step.
        //
        // Without this, cursors keep rotating on the host but we keep
        // serving step 0, and the viewer sees a frozen "loading" cursor.
        var nowTickMs = Environment.TickCount64;
        // A new effective handle restarts animation at step 0. For an animated cursor polled every
        // 100 ms the steps go 0, 1, 2 and so on, until a step fails to draw and wraps to 0.
        if (effective != _lastHandle)
        {
            _lastHandle = effective;
            _aniStep = 0;
            _knownStatic = false;
            _lastAniTickMs = nowTickMs;
            // Soft cap on cache size. A single session sees O(cursor-shapes)
            // distinct handles (Arrow, IBeam, Hand, ...); 96 entries covers
            // O(cursor-shapes × ani-steps) generously even for animated
            // loading rings. Beyond this we clear the cache — simple
            // approach that doesn't need an LRU class.
            if (_frameCache.Count > 96)
                _frameCache.Clear();
        }
        else if (!_knownStatic && (nowTickMs - _lastAniTickMs) >= 95)
        {
            // The step advances at most once per poll, so polling slower than the animation skips
            // frames rather than catching up.
            _aniStep++;
            _lastAniTickMs = nowTickMs;
        }

        if (_frameCache.TryGetValue((effective, _aniStep), out var cached))
        {
            // A cache hit needs no rendering. It returns null if nothing the viewer sees would
            // change; otherwise it records the send and returns the cached payload with the
            // current relative bit.
            if (!forceSend && _hasSentOnce && _lastVisible && relativeMouse == _lastRelativeMouse
                && cached.Hash == _lastSentHash
                && cached.HotX == _lastHotX && cached.HotY == _lastHotY)
            {
                return null;
            }
            _hasSentOnce = true;
            _lastVisible = true;
            _lastRelativeMouse = relativeMouse;
            _lastSentHash = cached.Hash;
            _lastHotX = cached.HotX;
            _lastHotY = cached.HotY;
            return WithRelativeFlag(cached.Payload, relativeMouse);
        }

        // Null here means the handle could not be drawn at this step, or it drew no visible pixel.
        var rendered = RenderCursorHandle(effective, _aniStep);
        // A single-frame cursor ignores the step and draws its one image at step 1 as well; that
        // counts as a failed draw there.
        if (_aniStep == 1 && rendered is { } step1 && _frameCache.TryGetValue((effective, 0), out var step0) && step0.Hash == step1.Hash)
            rendered = null;

        if (rendered is null && _aniStep > 0)
        {
            // A failure at step 1 means a single-frame cursor, so stepping stops until the handle
            // changes. A failure at a later step is taken as the animation wrapping: a 12-frame
            // cursor fails at step 12 and restarts at 0.
            if (_aniStep == 1)
                _knownStatic = true;
            _aniStep = 0;
            // The step could not be drawn: the cursor is static or the animation
            // wrapped around. Fall back to step 0, served from the cache when
            // possible.
            if (_frameCache.TryGetValue((effective, 0), out var cached0))
            {
                if (!forceSend && _hasSentOnce && _lastVisible && relativeMouse == _lastRelativeMouse
                    && cached0.Hash == _lastSentHash
                    && cached0.HotX == _lastHotX && cached0.HotY == _lastHotY)
                {
                    return null;
                }
                _hasSentOnce = true;
                _lastVisible = true;
                _lastRelativeMouse = relativeMouse;
                _lastSentHash = cached0.Hash;
                _lastHotX = cached0.HotX;
                _lastHotY = cached0.HotY;
                return WithRelativeFlag(cached0.Payload, relativeMouse);
            }
            rendered = RenderCursorHandle(effective, 0);
        }

        // If the mapped private copy failed, the raw system handle is tried at step 0. Its result
        // is still cached under the effective handle below.
        if (rendered is null && effective != ci.hCursor)
        {
            rendered = RenderCursorHandle(ci.hCursor, 0);
        }

        // Lock/logon transitions produce brief reload windows where both mapped and
        // raw handles fail even though IDC_ARROW has a private image. In that state
        // render the canonical arrow rather than sending a gap; the next desktop
        // synchronization restores the configured shape.
        if (rendered is null && IsSystemCursorHiddenByHost
            && _idcToPrivateCursor.TryGetValue(32512, out var arrowPrivate))
        {
            // Uses the Arrow entry of SystemCursorPairs, trying the current step and then step 0.
            var arrowFrame = RenderCursorHandle(arrowPrivate, _aniStep) ?? RenderCursorHandle(arrowPrivate, 0);
            if (arrowFrame is not null)
                rendered = arrowFrame;
        }

        if (rendered is null)
        {
            // Cursor handle isn't drawable — keep the last shape and let the
            // client keep using it.
            return null;
        }

        var frame = rendered.Value;
        // Stored under (effective, _aniStep), where the step may have been reset to 0 above.
        _frameCache[(effective, _aniStep)] = (frame.Payload, frame.Hash, frame.HotX, frame.HotY);

        // Same change test as for a cache hit: a re-render that yields identical pixels and
        // hotspot is not resent.
        if (!forceSend && _hasSentOnce && _lastVisible && relativeMouse == _lastRelativeMouse
            && frame.Hash == _lastSentHash
            && frame.HotX == _lastHotX && frame.HotY == _lastHotY)
        {
            return null;
        }
        _hasSentOnce = true;
        _lastVisible = true;
        _lastRelativeMouse = relativeMouse;
        _lastSentHash = frame.Hash;
        _lastHotX = frame.HotX;
        _lastHotY = frame.HotY;
        return WithRelativeFlag(frame.Payload, relativeMouse);
    }

    /// <summary>
    /// GPU 视频通路：返回当前光标的裸线性 BGRA 与全局屏幕坐标，供增量合成。
    /// 光标被隐藏时返回 Visible=false；句柄不可绘制时返回 false。
    /// </summary>
    public bool TryGetLiveCursorBgra(out GpuCursorSnapshot snapshot)
    {
        // Runs first, because a full reload clears _bgraCache and destroys the handles its keys
        // refer to.
        RefreshCustomCursorSchemeMap(); // 同样的防抖 —— 至多每 30 s 调用一次

        var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!(GetCursorInfo(ref ci) && (ci.flags & CURSOR_SHOWING) != 0 && ci.hCursor != nint.Zero))
        {
            // A hidden cursor still returns true, with Visible false and null pixels. Unlike the
            // packet path, no relative-mouse detection runs here.
            snapshot = new GpuCursorSnapshot(false, null, 0, 0, 0, 0, 0, 0, 0);
            return true;
        }

        var effective = _systemToPrivateCursor.TryGetValue(ci.hCursor, out var mapped)
            ? mapped
            : ci.hCursor;

        var nowTickMs = Environment.TickCount64;
        // Uses the same animation state as PollShapePacketIfChanged. When both run each frame,
        // whichever runs first after 95 ms advances the step, and the other sees it unchanged.
        if (effective != _lastHandle)
        {
            _lastHandle = effective;
            _aniStep = 0;
            _knownStatic = false;
            _lastAniTickMs = nowTickMs;
            if (_bgraCache.Count > 96) _bgraCache.Clear();
        }
        else if (!_knownStatic && (nowTickMs - _lastAniTickMs) >= 95)
        {
            _aniStep++;
            _lastAniTickMs = nowTickMs;
        }

        // The screen position comes from this poll's GetCursorInfo, so a cache hit still reports
        // where the pointer is now.
        if (_bgraCache.TryGetValue((effective, _aniStep), out var cached))
        {
            snapshot = new GpuCursorSnapshot(true, cached.BgraPixels, cached.Width, cached.Height,
                cached.HotX, cached.HotY, ci.ptScreenPos.X, ci.ptScreenPos.Y, cached.Hash);
            return true;
        }

        var rendered = RenderCursorBgraOnly(effective, _aniStep);
        // As in the packet path, a step-1 image equal to step 0 marks a single-frame cursor.
        if (_aniStep == 1 && rendered is { } bgra1 && _bgraCache.TryGetValue((effective, 0), out var bgra0) && bgra0.Hash == bgra1.Hash)
            rendered = null;
        if (rendered is null && _aniStep > 0)
        {
            if (_aniStep == 1) _knownStatic = true;
            _aniStep = 0;
            if (_bgraCache.TryGetValue((effective, 0), out var cached0))
            {
                snapshot = new GpuCursorSnapshot(true, cached0.BgraPixels, cached0.Width, cached0.Height,
                    cached0.HotX, cached0.HotY, ci.ptScreenPos.X, ci.ptScreenPos.Y, cached0.Hash);
                return true;
            }
            rendered = RenderCursorBgraOnly(effective, 0);
        }

        if (rendered is null && effective != ci.hCursor)
            rendered = RenderCursorBgraOnly(ci.hCursor, 0);

        // Same fallbacks as the packet path: the raw handle at step 0, then the private Arrow
        // while the host hides the cursor.
        if (rendered is null && IsSystemCursorHiddenByHost
            && _idcToPrivateCursor.TryGetValue(32512, out var lockArrow))
        {
            rendered = RenderCursorBgraOnly(lockArrow, _aniStep) ?? RenderCursorBgraOnly(lockArrow, 0);
        }

        if (rendered is null)
        {
            // The out value is default and says nothing about the pointer; the false return is the
            // signal.
            snapshot = default;
            return false; // 该句柄不可绘制 — 保持当前光标不变
        }

        var r = rendered.Value;
        _bgraCache[(effective, _aniStep)] = (r.BgraPixels, r.Hash, r.Width, r.Height, r.HotX, r.HotY);
        snapshot = new GpuCursorSnapshot(true, r.BgraPixels, r.Width, r.Height,
            r.HotX, r.HotY, ci.ptScreenPos.X, ci.ptScreenPos.Y, r.Hash);
        return true;
    }

    /// <summary>
    /// 以黑/白两种背景各执行一次 DrawIconEx 来还原 Alpha，直接返回线性 BGRA，
    /// 不做 PNG 编码。
    /// </summary>
    private static RenderedBgraCursor? RenderCursorBgraOnly(nint hCursor, uint aniStep = 0)
    {
        if (hCursor == nint.Zero) return null;
        var sourceCursor = hCursor;
        var createdSourceCursor = nint.Zero;
        try
        {
            int hotX = 0, hotY = 0;
            // The default size is the system cursor width clamped to 32..96, used when icon info
            // cannot be read.
            var systemSize = Math.Clamp(GetSystemMetrics(SM_CXCURSOR), 32, 96);
            var width = systemSize;
            var height = width;

            // If GetIconInfo fails on the given handle, a CopyIcon clone owned by this process is
            // tried instead. The outer finally destroys that clone.
            var hasIconInfo = GetIconInfo(sourceCursor, out var ii);
            if (!hasIconInfo)
            {
                createdSourceCursor = CopyIcon(hCursor);
                if (createdSourceCursor != nint.Zero)
                {
                    sourceCursor = createdSourceCursor;
                    hasIconInfo = GetIconInfo(sourceCursor, out ii);
                }
            }
            if (hasIconInfo)
            {
                hotX = ii.xHotspot;
                hotY = ii.yHotspot;
                try
                {
                    if (ii.hbmColor != nint.Zero)
                    {
                        if (GetObjectBitmap(ii.hbmColor, Marshal.SizeOf<BITMAP>(), out var c) > 0)
                        {
                            width = Math.Clamp(c.bmWidth, 16, 128);
                            height = Math.Clamp(c.bmHeight, 16, 128);
                        }
                    }
                    else if (ii.hbmMask != nint.Zero
                        && GetObjectBitmap(ii.hbmMask, Marshal.SizeOf<BITMAP>(), out var m) > 0)
                    {
                        // A monochrome mask stacks the AND and XOR halves, so a 32x64 mask gives a
                        // 32x32 cursor.
                        width = Math.Clamp(m.bmWidth, 16, 128);
                        height = Math.Clamp(m.bmHeight / 2, 16, 128);
                    }
                }
                finally
                {
                    if (ii.hbmColor != nint.Zero) DeleteObject(ii.hbmColor);
                    if (ii.hbmMask != nint.Zero) DeleteObject(ii.hbmMask);
                }
            }

            // 小于系统光标尺寸的 1x 光标按系统光标尺寸放大。
            var outW = width;
            var outH = height;
            if (width <= 32 && systemSize > 32)
            {
                outW = Math.Clamp(systemSize, 32, 96);
                // For width 32 and system size 48, outW is 48 and outH is round(32 * 1.5) = 48.
                // The hotspot is scaled by the same ratios at the end.
                outH = Math.Clamp((int)Math.Round(height * (outW / (double)width)), 32, 96);
            }

            // Drawing once over black and once over white lets each pixel's alpha be recovered
            // from how much the background shows through.
            using var black = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
            using var white = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(black))
            {
                g.Clear(Color.Black);
                var hdc = g.GetHdc();
                try
                {
                    var drawn = DrawIconEx(hdc, 0, 0, sourceCursor, outW, outH, aniStep,
                        nint.Zero, DI_NORMAL);
                    // A failed draw at step 0 on the caller's handle gets one retry through a
                    // CopyIcon clone, which the white pass then also uses. At later steps the
                    // failure is returned, which callers read as the animation ending.
                    if (!drawn && aniStep == 0 && createdSourceCursor == nint.Zero)
                    {
                        createdSourceCursor = CopyIcon(hCursor);
                        if (createdSourceCursor != nint.Zero)
                        {
                            sourceCursor = createdSourceCursor;
                            drawn = DrawIconEx(hdc, 0, 0, sourceCursor, outW, outH, 0,
                                nint.Zero, DI_NORMAL);
                        }
                    }
                    if (!drawn) return null;
                }
                finally { g.ReleaseHdc(hdc); }
            }
            using (var g = Graphics.FromImage(white))
            {
                g.Clear(Color.White);
                var hdc = g.GetHdc();
                try
                {
                    // The white pass uses the same handle and step, and any failure discards the
                    // black result.
                    if (!DrawIconEx(hdc, 0, 0, sourceCursor, outW, outH, aniStep, nint.Zero, DI_NORMAL))
                        return null;
                }
                finally { g.ReleaseHdc(hdc); }
            }

            var rect = new Rectangle(0, 0, outW, outH);
            var blackData = black.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var whiteData = white.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            unchecked
            {
                const ulong fnvOffset = 14695981039346656037UL;
                const ulong fnvPrime = 1099511628211UL;
                var hash = fnvOffset;
                var visiblePixels = 0;
                var bgra = new byte[outW * outH * 4];
                try
                {
                    // Rows are copied as one block of width * 4 bytes per row, which matches the
                    // stride of a 32-bit locked bitmap.
                    var byteCount = outW * outH * 4;
                    var blackPixels = new byte[byteCount];
                    var whitePixels = new byte[byteCount];
                    System.Runtime.InteropServices.Marshal.Copy(blackData.Scan0, blackPixels, 0, byteCount);
                    System.Runtime.InteropServices.Marshal.Copy(whiteData.Scan0, whitePixels, 0, byteCount);

                    for (var i = 0; i < byteCount; i += 4)
                {
                    int blackB = blackPixels[i], blackG = blackPixels[i + 1], blackR = blackPixels[i + 2];
                    int whiteB = whitePixels[i], whiteG = whitePixels[i + 1], whiteR = whitePixels[i + 2];
                    var dr = whiteR - blackR;
                    var dg = whiteG - blackG;
                    var db = whiteB - blackB;
                    byte r, g, b, a;
                    // Per pixel, in B, G, R order, the values are the white pass minus the black
                    // pass. A difference of 254 or more in every channel means the background
                    // shows through fully, so the pixel is transparent.
                    if (db >= 254 && dg >= 254 && dr >= 254)
                    {
                        r = 0; g = 0; b = 0; a = 0;
                    }
                    else if (db < -10 || dg < -10 || dr < -10)
                    {
                        // Reached when any channel is more than 10 darker on white than on black,
                        // which is where the background was inverted. Such pixels become opaque
                        // white.
                        r = 255; g = 255; b = 255; a = 255;
                        visiblePixels++;
                    }
                    else
                    {
                        // For partial coverage, alpha is 255 minus the mean difference. A red
                        // pixel at half opacity reads R128 G0 B0 on black and R255 G127 B127 on
                        // white, so each difference is 127 and alpha is 128.
                        var alpha = 255 - ((db + dg + dr) / 3);
                        alpha = Math.Clamp(alpha, 0, 255);
                        if (alpha <= 2)
                        {
                            r = 0; g = 0; b = 0; a = 0;
                        }
                        else
                        {
                            // Black-pass values are the color scaled by alpha/255, so scaling back
                            // restores the color: 128 * 255 / 128 = 255 for the red above.
                            r = (byte)Math.Clamp(blackR * 255 / alpha, 0, 255);
                            g = (byte)Math.Clamp(blackG * 255 / alpha, 0, 255);
                            b = (byte)Math.Clamp(blackB * 255 / alpha, 0, 255);
                            a = (byte)alpha;
                            visiblePixels++;
                        }
                    }
                    bgra[i] = b; bgra[i + 1] = g; bgra[i + 2] = r; bgra[i + 3] = a;
                    // Each finished pixel is folded in as one 32-bit value with the 64-bit FNV-1a
                    // offset and prime. Only pixel data is hashed, so callers compare the hotspot
                    // separately.
                    hash ^= (ulong)b | ((ulong)g << 8) | ((ulong)r << 16) | ((ulong)a << 24);
                    hash *= fnvPrime;
                }
                }
                finally
                {
                    black.UnlockBits(blackData);
                    white.UnlockBits(whiteData);
                }
                // An all-transparent result counts as undrawable, so callers move on to their
                // fallbacks.
                if (visiblePixels == 0) return null;
                // The hotspot is scaled by the output/source ratio and clamped to the image, so
                // (10,6) at 32 pixels becomes (15,9) at 48.
                var targetHotX = Math.Clamp((int)Math.Round(hotX * (outW / (double)width)), 0, outW);
                var targetHotY = Math.Clamp((int)Math.Round(hotY * (outH / (double)height)), 0, outH);
                return new RenderedBgraCursor(bgra, hash, outW, outH, targetHotX, targetHotY, visiblePixels);
            }
        }
        catch
        {
            // Any GDI or GDI+ exception becomes null, the same as an undrawable handle.
            return null;
        }
        finally
        {
            // Destroys only the clone this call created; the caller's handle is never released
            // here.
            if (createdSourceCursor != nint.Zero)
                DestroyIcon(createdSourceCursor);
        }
    }

    /// <summary>
    /// ScreenX and ScreenY are the pointer position, not the image origin; subtracting HotX and
    /// HotY gives the top-left corner.
    /// </summary>
    public readonly record struct GpuCursorSnapshot(bool Visible, byte[]? BgraPixels, int Width, int Height,
        int HotX, int HotY, int ScreenX, int ScreenY, ulong Hash);
    /// <summary>
    /// OpaquePixels counts pixels with alpha above 2, including inverted pixels forced to white.
    /// </summary>
    private readonly record struct RenderedBgraCursor(
        byte[] BgraPixels,
        ulong Hash,
        int Width,
        int Height,
        int HotX,
        int HotY,
        int OpaquePixels);

    /// <summary>
    /// Pure-function rendering of a cursor handle into a wire-style payload
    /// (10-byte header followed by a PNG). Exposed so other helpers can render
    /// any cursor handle without going through CursorInfo.
    /// </summary>
    public static RenderedCursorFrame? RenderCursorHandle(nint hCursor, uint aniStep = 0)
    {
        if (hCursor == nint.Zero)
            return null;

        // 拥有此句柄的进程（例如把光标句柄共享给本进程的 explorer.exe）会拒绝
        // GetIconInfo / DrawIconEx 调用 —— 两者都返回 FALSE。此时改为 CopyIcon，
        // 把图标克隆到本进程的缓冲区拥有权下，从而让渲染能够真正成功。
        var sourceCursor = hCursor;
        var createdSourceCursor = nint.Zero;

    try
    {
        int hotX = 0, hotY = 0;
        // Same size and icon-info logic as RenderCursorBgraOnly, but here the hotspot is scaled
        // together with the size before drawing.
        var systemSize = Math.Clamp(GetSystemMetrics(SM_CXCURSOR), 32, 96);
        var width = systemSize;
        var height = width;
        var hasIconInfo = GetIconInfo(sourceCursor, out var ii);
        if (!hasIconInfo)
        {
            createdSourceCursor = CopyIcon(hCursor);
            if (createdSourceCursor != nint.Zero)
            {
                sourceCursor = createdSourceCursor;
                hasIconInfo = GetIconInfo(sourceCursor, out ii);
            }
        }
        if (hasIconInfo)
        {
            hotX = ii.xHotspot;
            hotY = ii.yHotspot;

            try
            {
                if (ii.hbmColor != nint.Zero)
                {
                    // 要么变成图标，要么变成光标 —— 用这个就足以推断真实宽度。
                    if (GetObjectBitmap(ii.hbmColor, Marshal.SizeOf<BITMAP>(), out var c) > 0)
                    {
                        width = Math.Clamp(c.bmWidth, 16, 128);
                        height = Math.Clamp(c.bmHeight, 16, 128);
                    }
                }
                else if (ii.hbmMask != nint.Zero)
                {
                    // 单色光标的真实高度等于掩码图高度的一半 —— 上半部分是
                    // AND 掩码，下半部分是 XOR 掩码。
                    if (GetObjectBitmap(ii.hbmMask, Marshal.SizeOf<BITMAP>(), out var m) > 0)
                    {
                        width = Math.Clamp(m.bmWidth, 16, 128);
                        height = Math.Clamp(m.bmHeight / 2, 16, 128);
                    }
                }
            }
            finally
            {
                if (ii.hbmColor != nint.Zero) DeleteObject(ii.hbmColor);
                if (ii.hbmMask != nint.Zero) DeleteObject(ii.hbmMask);
            }
        }

        // 小于系统光标尺寸的 1x 光标按系统光标尺寸放大，热点随之缩放。
        // PNG 负载本身已自描述尺寸，因此放大不会影响现有协议。
        if (width <= 32 && systemSize > 32)
        {
            var scaledWidth = Math.Clamp(systemSize, 32, 96);
            var scaledHeight = Math.Clamp((int)Math.Round(height * (scaledWidth / (double)width)), 32, 96);
            // The hotspot is scaled by the same ratios as the size, so going from 32 to 48 turns
            // (10,6) into (15,9).
            hotX = (int)Math.Round(hotX * (scaledWidth / (double)width));
            hotY = (int)Math.Round(hotY * (scaledHeight / (double)height));
            width = scaledWidth;
            height = scaledHeight;
        }

        // 黑背景与白背景的 DrawIconEx 对比可以还原 Alpha，而不会把 Windows 光标
        // 掩码强行改成完全不透明的白色矩形。
        using var black = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var white = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(black))
        {
            g.Clear(Color.Black);
            var hdc = g.GetHdc();
            try
            {
                var drawn = DrawIconEx(hdc, 0, 0, sourceCursor,
                    width, height, aniStep, nint.Zero, DI_NORMAL);
                if (!drawn && aniStep == 0 && createdSourceCursor == nint.Zero)
                {
                    createdSourceCursor = CopyIcon(hCursor);
                    if (createdSourceCursor != nint.Zero)
                    {
                        sourceCursor = createdSourceCursor;
                        drawn = DrawIconEx(hdc, 0, 0, sourceCursor,
                            width, height, 0, nint.Zero, DI_NORMAL);
                    }
                }
                if (!drawn) return null;
            }
            finally { g.ReleaseHdc(hdc); }
        }
        using (var g = Graphics.FromImage(white))
        {
            g.Clear(Color.White);
            var hdc = g.GetHdc();
            try
            {
                if (!DrawIconEx(hdc, 0, 0, sourceCursor, width, height,
                    aniStep, nint.Zero, DI_NORMAL))
                {
                    return null;
                }
            }
            finally { g.ReleaseHdc(hdc); }
        }

        // A third bitmap receives the recovered pixels and is the one encoded as PNG.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, width, height);
        var blackData = black.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var whiteData = white.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var targetData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        const ulong fnvOffset = 14695981039346656037UL;
        const ulong fnvPrime = 1099511628211UL;
        var hash = fnvOffset;
        var visiblePixels = 0;
        try
        {
            unchecked
            {
                var byteCount = width * height * 4;
                var blackPixels = new byte[byteCount];
                var whitePixels = new byte[byteCount];
                var outPixels = new byte[byteCount];
                System.Runtime.InteropServices.Marshal.Copy(blackData.Scan0, blackPixels, 0, byteCount);
                System.Runtime.InteropServices.Marshal.Copy(whiteData.Scan0, whitePixels, 0, byteCount);

                for (var i = 0; i < byteCount; i += 4)
                {
                    int blackB = blackPixels[i], blackG = blackPixels[i + 1], blackR = blackPixels[i + 2];
                    int whiteB = whitePixels[i], whiteG = whitePixels[i + 1], whiteR = whitePixels[i + 2];
                    var dr = whiteR - blackR;
                    var dg = whiteG - blackG;
                    var db = whiteB - blackB;

                    byte r, g, b, a;
                    // Same per-pixel recovery and hash as RenderCursorBgraOnly, so both paths
                    // yield the same hash for the same image at the same size.
                    if (db >= 254 && dg >= 254 && dr >= 254)
                    {
                        r = 0; g = 0; b = 0; a = 0;
                    }
                    else if (db < -10 || dg < -10 || dr < -10)
                    {
                        // DrawIconEx 把 XOR 区域反转而不是渲染成绝对颜色，因此
                        // 这种反色会固定显示为白色。I-Beam 与拖拽光标依赖这种
                        // 反转，所以不能将其丢弃。
                        r = 255; g = 255; b = 255; a = 255;
                        visiblePixels++;
                    }
                    else
                    {
                        var alpha = 255 - ((db + dg + dr) / 3);
                        alpha = Math.Clamp(alpha, 0, 255);
                        if (alpha <= 2)
                        {
                            r = 0; g = 0; b = 0; a = 0;
                        }
                        else
                        {
                            r = (byte)Math.Clamp(blackR * 255 / alpha, 0, 255);
                            g = (byte)Math.Clamp(blackG * 255 / alpha, 0, 255);
                            b = (byte)Math.Clamp(blackB * 255 / alpha, 0, 255);
                            a = (byte)alpha;
                            visiblePixels++;
                        }
                    }

                    outPixels[i] = b;
                    outPixels[i + 1] = g;
                    outPixels[i + 2] = r;
                    outPixels[i + 3] = a;
                    hash ^= (ulong)b | ((ulong)g << 8) | ((ulong)r << 16) | ((ulong)a << 24);
                    hash *= fnvPrime;
                }
                System.Runtime.InteropServices.Marshal.Copy(outPixels, 0, targetData.Scan0, byteCount);
            }
        }
        finally
        {
            black.UnlockBits(blackData);
            white.UnlockBits(whiteData);
            bitmap.UnlockBits(targetData);
        }
        // Fully transparent output is treated as undrawable, and no PNG is built.
        if (visiblePixels == 0)
            return null;

        using var ms = new System.IO.MemoryStream(4096);
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        var png = ms.ToArray();
        // The clamp keeps the hotspot non-negative and inside the image, and sizes stay at or
        // below 128, so the ushort casts below cannot wrap.
        var outHotX = Math.Clamp(hotX, 0, width);
        var outHotY = Math.Clamp(hotY, 0, height);

        // Packet layout: width, height, hotX and hotY as big-endian 16-bit values in bytes 0-7,
        // then the visible byte, the format/flag byte, and the PNG bytes.
        var pkt = new byte[10 + png.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(0, 2), (ushort)width);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2, 2), (ushort)height);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(4, 2), (ushort)outHotX);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(6, 2), (ushort)outHotY);
        // The visible byte is 1 because a frame exists only for a drawable cursor. Byte 9 holds
        // the PNG format alone, and WithRelativeFlag adds the relative bit when sending.
        pkt[8] = 1;
        pkt[9] = CursorFormatPng;
        Buffer.BlockCopy(png, 0, pkt, 10, png.Length);
        // The hash covers the recovered pixels, not the PNG bytes.
        return new RenderedCursorFrame(pkt, hash, width, height, outHotX, outHotY, visiblePixels);
    }
    catch
    {
        return null;
    }
    finally
    {
        if (createdSourceCursor != nint.Zero)
            DestroyIcon(createdSourceCursor);
    }
    }

    /// <summary>
    /// Payload is the whole wire packet; Hash, HotX and HotY are what a poll compares with the last
    /// send.
    /// </summary>
    public readonly record struct RenderedCursorFrame(
        byte[] Payload,
        ulong Hash,
        int Width,
        int Height,
        int HotX,
        int HotY,
        int OpaquePixels);

    /// <summary>
    /// Destroys the owned private cursors and empties both caches, whose keys would otherwise refer
    /// to destroyed handles.
    /// </summary>
    public void Dispose()
    {
        ReleasePrivateCursors();
        _frameCache.Clear();
        _bgraCache.Clear();
    }

    /// <summary>
    /// Returns the given array unchanged when byte 9 already matches, so a non-relative send hands
    /// out the cache's own array. Otherwise a patched clone is returned, and the cached payload
    /// keeps its PNG-only byte.
    /// </summary>
    private static byte[] WithRelativeFlag(byte[] basePayload, bool relativeMouse)
    {
        var flags = (byte)(CursorFormatPng | (relativeMouse ? CursorFlagRelativeMouse : 0));
        if (basePayload.Length >= 10 && basePayload[9] == flags)
            return basePayload;

        var clone = (byte[])basePayload.Clone();
        if (clone.Length >= 10)
            clone[9] = flags;
        return clone;
    }

    /// <summary>
    /// Builds a header with no image. PollShapePacketIfChanged uses it for a hidden cursor, with
    /// every size set to zero.
    /// </summary>
    private static byte[] BuildHeaderOnly(int w, int h, int hotX, int hotY, bool visible, bool relativeMouse = false)
    {
        var pkt = new byte[10];
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(0, 2), (ushort)w);
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2, 2), (ushort)h);
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(4, 2), (ushort)hotX);
        BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(6, 2), (ushort)hotY);
        pkt[8] = (byte)(visible ? 1 : 0);
        pkt[9] = (byte)(CursorFormatPng | (relativeMouse ? CursorFlagRelativeMouse : 0));
        return pkt;
    }

    // ---- P/Invoke ----------------------------------------------------

    private const int CURSOR_SHOWING = 0x00000001;
    /// <summary>
    /// The system cursor width, used as the default size and as the upscale target for small
    /// cursors.
    /// </summary>
    private const int SM_CXCURSOR = 13;
    /// <summary>
    /// Draws both mask and image, which the two-background alpha recovery depends on.
    /// </summary>
    private const uint DI_NORMAL = 0x0003;
    private const uint IMAGE_CURSOR = 0x0002;
    private const uint LR_LOADFROMFILE = 0x0010;

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetCursorInfo(ref CURSORINFO pci);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetClipCursor(out RECT lpRect);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern int GetSystemMetrics(int nIndex);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", SetLastError = false)]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// Takes an integer cursor id passed as a pointer, which is how the table ids are loaded.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "LoadCursorW", SetLastError = false)]
    private static extern nint LoadCursorById(nint hInstance, nint lpCursorName);
    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern nint LoadImageW(nint hInst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern nint CopyIcon(nint hIcon);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool DestroyIcon(nint hIcon);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool DestroyCursor(nint hCursor);
    /// <summary>
    /// Returns new mask and color bitmaps that the caller must delete; both render methods do so in
    /// a finally.
    /// </summary>
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);
    /// <summary>
    /// istepIfAniCur selects the animation frame, and is where _aniStep reaches Windows.
    /// </summary>
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon,
        int cxWidth, int cyWidth, uint istepIfAniCur, nint hbrFlickerFreeDraw, uint diFlags);
    [DllImport("gdi32.dll", SetLastError = false)]
    private static extern bool DeleteObject(nint hObject);
    /// <summary>
    /// Fills a BITMAP; a positive return means the size fields are valid.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW", SetLastError = false)]
    private static extern int GetObjectBitmap(nint h, int c, out BITMAP pv);

    /// <summary>
    /// cbSize must hold the struct size before GetCursorInfo, as both polling methods set it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public POINT ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        /// <summary>
        /// A Win32 BOOL, marshalled as a 4-byte bool, which keeps the hotspot and handle offsets
        /// aligned.
        /// </summary>
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }
    /// <summary>
    /// cbSize must hold the struct size before GetMonitorInfo; only rcMonitor is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
