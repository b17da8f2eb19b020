/*
 * Hides the local mouse pointer by swapping every standard system cursor slot for a fully
 * transparent cursor, and brings the pointers back by reloading the system cursors and then the
 * active user's custom cursor files. SetHidden does both jobs under one process-wide lock. While
 * cursors are hidden, a flag file in the temp folder records that state. The static constructor
 * and a ProcessExit handler look for that file, so pointers left hidden by a killed process come
 * back on the next start or at exit. RestoreSystemCursorsNative picks a restore path by token: a
 * direct call for a normal user, or, when running as SYSTEM, a child process or impersonation
 * followed by a registry-driven reload.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyviVia.Core.SystemUtils
{
    /// <summary>
    /// 远控期间隐藏【本机】鼠标光标：把各标准系统光标临时替换为全透明光标，
    /// 恢复时经 SystemParametersInfo(SPI_SETCURSORS) 重载系统光标，必要时再重载活动用户的自定义光标。
    /// </summary>
    public sealed class HostCursorHider : IDisposable
    {
        // 全进程共享的锁，串行化隐藏/恢复操作。
        private static readonly object _globalLock = new();

        // 远控崩溃恢复哨兵：SetHidden(true) 隐藏光标时落盘，SetHidden(false) 正常恢复后删除。
        // 进程若被强杀 (taskkill /F, 崩溃)，finally 链被绕过 —— 下次启动 cctor 发现哨兵立即恢复，
        // 避免用户的本机鼠标永久失踪。
        private static readonly string _crashRecoveryFlagPath =
            Path.Combine(Path.GetTempPath(), "CyviVia_cursor_hidden.flag");

        /// <summary>
        /// Runs once per process before the first use of the type. A flag file left behind means an
        /// earlier process hid the cursors and never restored them, so they are restored here
        /// before anything else can hide them again.
        /// </summary>
        static HostCursorHider()
        {
            // 启动期崩溃恢复：上次进程被杀且残留哨兵 → 立刻恢复光标
            try
            {
                if (File.Exists(_crashRecoveryFlagPath))
                {
                    RestoreSystemCursorsNative();
                    File.Delete(_crashRecoveryFlagPath);
                }
            }
            catch { /* 静态构造吞异常，绝不阻塞启动 */ }

            // ProcessExit 兜底：正常退出也保险一次
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // This handler uses the same check as the constructor. If SetHidden(false) already
                // deleted the flag, exit does nothing.
                try
                {
                    if (File.Exists(_crashRecoveryFlagPath))
                    {
                        RestoreSystemCursorsNative();
                        File.Delete(_crashRecoveryFlagPath);
                    }
                }
                catch { }
            };
        }

        // SetSystemCursor 需要的系统光标资源 ID（标准集，与 user32 定义一致）。
        private static readonly (string Name, uint Id)[] StandardCursorSlots =
        {
            ("Arrow",          32512),
            ("IBeam",          32513),
            ("Wait",           32514),
            ("Crosshair",      32515),
            ("UpArrow",        32516),
            ("SizeNWSE",       32642),
            ("SizeNESW",       32643),
            ("SizeWE",         32644),
            ("SizeNS",         32645),
            ("SizeAll",        32646),
            ("No",             32648),
            ("Hand",           32649),
            ("AppStarting",    32650),
            ("Help",           32651),
            ("Pin",            32671),
            ("Person",         32672),
        };

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateCursor(IntPtr hInst, int xHotSpot, int yHotSpot,
            int nWidth, int nHeight, byte[] pvANDPlane, byte[] pvXORPlane);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadImageW(IntPtr hInst, string lpszName, uint uType,
            int cxDesired, int cyDesired, uint fuLoad);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetSystemCursor(IntPtr hcur, uint id);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyCursor(IntPtr hCursor);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam,
            IntPtr pvParam, uint fWinIni);

        [DllImport("user32.dll")] private static extern uint GetDpiForSystem();

        private const uint SPI_SETCURSORS = 0x0057;
        private const uint IMAGE_CURSOR = 2;
        private const uint LR_LOADFROMFILE = 0x0010;
        private const uint LR_DEFAULTSIZE = 0x0040;

        /// <summary>
        /// The field is volatile, so readers outside the lock still see the latest state.
        /// </summary>
        public bool IsHidden => _isHidden;

        private volatile bool _isHidden;
        private bool _disposed;

        /// <summary>
        /// 隐藏/恢复本机光标。处于安全桌面时不隐藏。
        /// </summary>
        public bool SetHidden(bool hide)
        {
            // The lock is static, so hide and restore calls from every instance are serialized,
            // not just calls on this one.
            lock (_globalLock)
            {
                // After Dispose, hiding is refused but restoring is still allowed, and Dispose
                // depends on that.
                if (_disposed && hide) return false;
                // Asking for the current state returns true at once, with no cursor or flag-file
                // work. The state is per instance, so another instance's hide is not seen here.
                if (_isHidden == hide) return true;

                if (hide)
                {
                    // Secure Desktop / 登录桌面 / UAC：不隐藏
                    if (DesktopSwitchHelper.IsCurrentlyOnSecureDesktop()) return false;

                    // 透明光标：32x32 1bpp，AND 层全 1、XOR 层全 0，每层 128 字节。
                    var andPlane = new byte[(32 * 32) / 8];
                    // Every AND bit is 1 and every XOR bit is 0, so each screen pixel under the
                    // cursor stays unchanged. Each plane is 32*32/8 = 128 bytes.
                    Array.Fill(andPlane, (byte)0xFF);

                    var xorPlane = new byte[(32 * 32) / 8];
                    // 每条系统光标新建独立句柄（SetSystemCursor 成功后由系统接管）
                    int swapped = 0;
                    foreach (var (_, id) in StandardCursorSlots)
                    {
                        // A new handle is made for every slot because a successful SetSystemCursor
                        // hands the handle to the system, so one handle cannot be reused across
                        // slots.
                        var h = CreateCursor(nint.Zero, 0, 0, 32, 32, andPlane, xorPlane);
                        if (h == nint.Zero) continue;
                        // A slot that fails keeps its old cursor, and its unused handle is
                        // destroyed so it does not leak.
                        if (SetSystemCursor(h, id)) { swapped++; } else { DestroyCursor(h); }
                    }
                    // Partial success still counts as hidden. For example, 14 of 16 slots swapped
                    // gives true and writes the flag. With zero swaps, the state stays false and
                    // no flag is written.
                    if (swapped > 0)
                    {
                        _isHidden = true;

                        // 崩溃哨兵：进程若被强杀，cctor 下次启动会发现此文件并全量恢复光标
                        try { File.WriteAllText(_crashRecoveryFlagPath, Environment.ProcessId.ToString()); }
                        catch { }

                        return true;
                    }
                    return false;
                }
                else
                {
                    // 恢复系统光标，并清理崩溃恢复哨兵。
                    RestoreSystemCursorsNative();
                    _isHidden = false;

                    try
                    {
                        if (File.Exists(_crashRecoveryFlagPath))
                            File.Delete(_crashRecoveryFlagPath);
                    }
                    catch { }
                    return true;
                }
            }
        }

        /// <summary>以当前令牌直接执行 SPI_SETCURSORS。</summary>
        public static void RestoreSystemCursorsDirectInCurrentUserToken()
        {
            // SPI_SETCURSORS reloads the system cursor set for the user whose token is in effect.
            // Under SYSTEM, that is not the desktop user.
            try { SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0); } catch { }
        }

        /// <summary>
        /// 恢复活动用户的光标。非 SYSTEM 进程直接恢复；SYSTEM 进程先以 --restore-cursors 子进程
        /// 在活动用户会话恢复，失败才退到跨会话 Impersonate 执行体，再重载用户自定义光标。
        /// </summary>
        public static void RestoreSystemCursorsNative()
        {
            try
            {
                // A non-SYSTEM process already runs as the desktop user, so the direct reload is
                // enough.
                if (!DesktopSwitchHelper.IsRunningAsLocalSystem())
                {
                    RestoreSystemCursorsDirectInCurrentUserToken();
                    return;
                }

                // The child-process route is used only when this executable is CyviViaHost.exe,
                // since it relaunches itself with --restore-cursors. A successful child returns
                // here and skips the registry reload below.
                var exePath = Environment.ProcessPath;
                // 优先子进程在活动用户会话内恢复，失败才退回跨会话 Impersonate 执行体。
                if (!string.IsNullOrWhiteSpace(exePath) &&
                    Path.GetFileName(exePath).Equals("CyviViaHost.exe", StringComparison.OrdinalIgnoreCase) &&
                    DesktopSwitchHelper.TryRunInActiveUserProcess(exePath, "--restore-cursors", 2500))
                {
                    return;
                }
                // The fallback reloads the system cursors as the active user and then reapplies
                // that user's custom cursor files one slot at a time.
                DesktopSwitchHelper.TryRunImpersonatingActiveUser(() =>
                    SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0));
                ReloadCustomCursorsFromActiveUserRegistry();
            }
            catch { }
        }

        /// <summary>
        /// 按活动用户 Cursors 注册表中的自定义文件路径，逐槽位重新加载标准光标，返回成功加载的数量。
        /// </summary>
        public static int ReloadCustomCursorsFromActiveUserRegistry()
        {
            int restored = 0;
            try
            {
                using var key = DesktopSwitchHelper.OpenActiveUserSubKey(@"Control Panel\Cursors");
                if (key == null) return 0;

                // CursorBaseSize 是 Windows「更改鼠标指针大小」底层设置，按该尺寸加载光标资源。
                int baseSize = 32;
                try
                {
                    if (key.GetValue("CursorBaseSize") is { } sizeObj)
                    {
                        int parsed = Convert.ToInt32(sizeObj);
                        if (parsed >= 16 && parsed <= 256) baseSize = parsed;
                    }
                }
                catch { }

                // System DPI is used only within 96..480. Otherwise 96 is used, which means a
                // scale of 1.
                int dpi = 96;
                try
                {
                    uint sysDpi = GetDpiForSystem();
                    if (sysDpi >= 96 && sysDpi <= 480) dpi = (int)sysDpi;
                }
                catch { }

                // Only sizes above 32 get an explicit pixel size. For example, base 48 at 144 DPI
                // gives Math.Round(48 * 1.5) = 72. A base of 32 or less gives 0, so LR_DEFAULTSIZE
                // lets the system choose the size.
                int targetSize = baseSize > 32
                    ? (int)Math.Round(baseSize * (dpi / 96.0))
                    : 0;
                uint loadFlags = LR_LOADFROMFILE | (targetSize == 0 ? LR_DEFAULTSIZE : 0u);
                string userProfile = DesktopSwitchHelper.GetActiveUserProfileDirectory();

                foreach (var (name, id) in StandardCursorSlots)
                {
                    // Registry value names match the slot names in StandardCursorSlots. Slots with
                    // no string value keep the cursor set by SPI_SETCURSORS.
                    if (key.GetValue(name) is not string raw) continue;
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var rawPath = raw.Trim();

                    // The raw value can hold environment tokens, and they must resolve to the
                    // active user's folders, not this process's.
                    var path = ExpandActiveUserPath(rawPath, userProfile);
                    if (!File.Exists(path)) continue;

                    var cursor = LoadImageW(IntPtr.Zero, path, IMAGE_CURSOR,
                        targetSize, targetSize, loadFlags);
                    // If the scaled load fails, the file is tried once more at the default size
                    // before the slot is skipped.
                    if (cursor == IntPtr.Zero && targetSize != 0)
                    {
                        cursor = LoadImageW(IntPtr.Zero, path, IMAGE_CURSOR, 0, 0,
                            LR_LOADFROMFILE | LR_DEFAULTSIZE);
                    }
                    if (cursor == IntPtr.Zero) continue;

                    // On success the system owns the handle. On failure it is destroyed here.
                    if (SetSystemCursor(cursor, id))
                        restored++;
                    else
                        DestroyCursor(cursor);
                }
            }
            catch { }
            // The return counts only slots that were actually replaced. An exception partway
            // through returns the count reached so far.
            return restored;
        }

        /// <summary>
        /// Under SYSTEM, this process's own environment points at its own profile. So the
        /// user-folder tokens are first replaced with paths under the given profile directory, for
        /// example %APPDATA%\a.cur becomes profile\AppData\Roaming\a.cur. With an empty profile,
        /// only the process's own variables are expanded.
        /// </summary>
        internal static string ExpandActiveUserPath(string rawPath, string userProfileDir)
        {
            var path = rawPath;
            if (!string.IsNullOrWhiteSpace(userProfileDir))
            {
                path = path.Replace("%USERPROFILE%", userProfileDir, StringComparison.OrdinalIgnoreCase);
                path = path.Replace("%LOCALAPPDATA%", Path.Combine(userProfileDir, "AppData", "Local"),
                    StringComparison.OrdinalIgnoreCase);
                path = path.Replace("%APPDATA%", Path.Combine(userProfileDir, "AppData", "Roaming"),
                    StringComparison.OrdinalIgnoreCase);
            }
            return Environment.ExpandEnvironmentVariables(path);
        }

        /// <summary>
        /// _disposed is set first, so the SetHidden call below cannot hide again. That call
        /// restores only if this instance still records the cursors as hidden.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // 无条件恢复
            SetHidden(false);
        }
    }
}
