/*
 * Maps a screen point on the host either to a destination folder for incoming files or to the list
 * of files selected under that point for an outgoing drag. The Smart entry points decide where the
 * work runs. Under LocalSystem they launch this same executable with --shell-drag in the active
 * user's session, where RunHelperMain runs the CurrentUser worker and writes its result as JSON to
 * a temporary file that TryRunHelper reads back and deletes. Otherwise the worker runs in-process
 * on an STA thread. Both workers classify the window under the point by class name, then reach the
 * Explorer or desktop view through ShellWindows, IServiceProvider, IShellBrowser and IFolderView,
 * with UI Automation picking out a subfolder item. Every failure collapses into a fallback
 * directory or an empty result rather than an exception.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyviVia.Core.Protocol;

namespace CyviVia.Core.SystemUtils;

/// <summary>
/// 桌面模式下把"鼠标落点屏幕坐标"解析成真实的远端 Shell 容器目录。
///
/// Shell 窗口只可能落在 host 本地的用户桌面会话里，而本进程在 host 侧可能跑在
/// Session 0（LocalSystem），直接枚举不到用户会话的 Shell 窗口。因此解析走双跑法：
///
/// 优先：以 LocalSystem 运行时启 --shell-drag &lt;verb&gt; 子进程，经
/// <see cref="DesktopSwitchHelper.TryRunInActiveUserProcess"/> 用用户令牌在
/// 用户会话里跑 Shell COM 查询，结果写到临时 JSON 回传。
/// 回退：非 LocalSystem 或 helper 失败时，直接在当前进程起 STA 线程跑同一段 COM 逻辑。
///
/// COM 类型声明为本类的私有嵌套类型。UIA 查 ListItem 名字用于解析到落点下的子文件夹，
/// 任何失败都回退到所在目录或 fallbackDir。
/// </summary>
public static class ShellDropTargetResolver
{
    /// <summary>
    /// Flag for GetAncestor that walks up to the top-level root window, so a hit on any nested
    /// child control is classified by its outer Explorer or desktop frame.
    /// </summary>
    private const uint GA_ROOT = 2;
    private const uint SVGIO_SELECTION = 1;            // 仅 IFolderView.Items(SVGIO_SELECTION) 用
    /// <summary>
    /// Display-name form passed to IShellItem.GetDisplayName; items that have no file-system path
    /// fail this request and are skipped by ExtractSelectedPathsFromFolderView.
    /// </summary>
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    private const int SWC_DESKTOP = 0x00000008;        // IShellWindows.FindWindowSW: 桌面 Shell（非浏览器）
    /// <summary>
    /// Asks FindWindowSW to return the desktop window as a dispatch object, which
    /// TryExtractFolderView then queries for IServiceProvider.
    /// </summary>
    private const int SWFO_NEEDDISPATCH = 1;
    /// <summary>
    /// UI Automation property and control-type ids read by TryHitTestSubfolderUnderPoint; the
    /// ListItem id is compared against the value returned for the control-type property.
    /// </summary>
    private const int UIA_ControlTypePropertyId = 30003;
    private const int UIA_NamePropertyId = 30005;
    private const int UIA_ListItemControlTypeId = 50007;

    /// <summary>
    /// Class, service and interface ids used with Type.GetTypeFromCLSID, QueryService, GetFolder,
    /// Items and SHGetKnownFolderPath. They are copied into locals before use because those calls
    /// take the Guid by reference.
    /// </summary>
    private static readonly Guid CLSID_ShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
    private static readonly Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid IID_IShellBrowser = new("000214E2-0000-0000-C000-000000000046");
    private static readonly Guid IID_IPersistFolder2 = new("1AC3D9F0-175C-11D1-95BE-00609797EA4F");
    private static readonly Guid IID_IShellItemArray = new("B63EA76D-1F85-456F-A19C-48159EFA858B");
    private static readonly Guid CLSID_CUIAutomation = new("FF48DBA4-60EF-4201-AA87-54103EEF594E");
    private static readonly Guid FOLDERID_Desktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT pt);                    // POINT = 8 字节 < 16, x64 寄存器传，无需 ByRef

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint gaFlags);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    /// <summary>
    /// Used both to find one child of a given class and, by passing the previous result as
    /// hWndChildAfter, to step through all direct children of that class one at a time.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowExW(nint hWndParent, nint hWndChildAfter, string? lpszClass, string? lpszWindow);

    /// <summary>
    /// Writes the path into a caller buffer and returns false for item id lists that have no
    /// file-system path.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDListW(nint pidl, StringBuilder pszPath);

    /// <summary>
    /// Returns a string the caller frees with Marshal.FreeCoTaskMem; a zero hToken means the
    /// calling process's own token, so inside the helper child it resolves the signed-in user's
    /// desktop.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    /// <summary>
    /// --shell-drag 子进程主入口：用户令牌 helper 模式下跑真 Shell COM 查询，
    /// 结果写 JSON 到临时文件回传。退出码非 0 表示失败，调用方走进程内 fallback。
    /// </summary>
    public static int RunHelperMain(string[] args)
    {
        // The expected layout matches what TryRunHelper builds: args[0] is the --shell-drag
        // switch, then verb, x, y, output path and an optional fallback directory, so five is the
        // minimum. The distinct codes (2 bad count, 3 bad coordinates, 4 unknown verb, 9
        // exception) only matter to the parent as non-zero.
        if (args.Length < 5) return 2;
        string verb = args[1];
        // Invariant culture with NumberStyles.Integer accepts a leading sign, so a point on a
        // monitor left of the primary one, such as -120, parses correctly.
        if (!int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ||
            !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
        {
            return 3;
        }

        string outputPath = args[4];
        // Only resolve uses the sixth argument; when it is absent, the empty string makes
        // ResolveSafeFallbackDir choose the desktop instead.
        string fallbackDir = args.Length >= 6 ? args[5] : "";
        try
        {
            if (string.Equals(verb, "resolve", StringComparison.OrdinalIgnoreCase))
            {
                var info = ResolveDropTargetInCurrentUser(x, y, fallbackDir);
                // The parent reads this file with the same PacketCodec.JsonOptions, so property
                // names agree across the process boundary. The file's existence is what
                // TryRunHelper treats as a usable result.
                File.WriteAllText(outputPath, JsonSerializer.Serialize(info, PacketCodec.JsonOptions), Encoding.UTF8);
                return 0;
            }
            if (string.Equals(verb, "query", StringComparison.OrdinalIgnoreCase))
            {
                var info = QueryDragSourceInCurrentUser(x, y);
                File.WriteAllText(outputPath, JsonSerializer.Serialize(info, PacketCodec.JsonOptions), Encoding.UTF8);
                return 0;
            }
            return 4;
        }
        catch
        {
            // Any exception, including a failed write of the output file, maps to a non-zero code;
            // the parent then finds no file and falls back.
            return 9;
        }
    }

    /// <summary>
    /// 解析接收方目录（resolve 用）：优先 LocalSystem → 用户令牌 helper；否则直接在
    /// 当前进程（用户会话 STA）跑 COM 解析。
    /// </summary>
    public static ResolvedDropTargetInfo ResolveDropTargetSmart(int screenX, int screenY, string fallbackDir)
    {
        // The fallback is normalized once here, so the helper child and the in-process path both
        // receive the same directory, with an empty or unusable fallbackDir already replaced by a
        // desktop path.
        string safeFallback = ResolveSafeFallbackDir(fallbackDir);
        if (DesktopSwitchHelper.IsRunningAsLocalSystem())
        {
            var viaHelper = TryRunHelper<ResolvedDropTargetInfo>("resolve", screenX, screenY, safeFallback);
            // A helper result with a blank TargetDir counts as a failure, so control falls through
            // to the in-process STA attempt instead of returning an empty destination.
            if (viaHelper != null && !string.IsNullOrWhiteSpace(viaHelper.TargetDir))
                return viaHelper;
        }

        // RunOnSta returns null when the worker throws or does not finish within two seconds; the
        // object built below has the same shape BuildFallback produces.
        var direct = RunOnSta(() => ResolveDropTargetInCurrentUser(screenX, screenY, safeFallback));
        return direct ?? new ResolvedDropTargetInfo
        {
            TargetDir = safeFallback,
            DisplayLabel = BuildShortDirLabel(safeFallback, "CyviVia 接收目录"),
            TargetKind = "fallback"
        };
    }

    /// <summary>
    /// 拖出源查询（query 用）：LocalSystem 时只走用户令牌 helper，失败返回空结果；
    /// 否则在当前进程 STA 线程查询。
    /// </summary>
    public static ResolvedDragSourceInfo QueryDragSourceSmart(int startScreenX, int startScreenY)
    {
        // Under LocalSystem the in-process query is never tried. A failed helper yields an empty
        // result with HasFiles left false.
        if (DesktopSwitchHelper.IsRunningAsLocalSystem())
        {
            var viaHelper = TryRunHelper<ResolvedDragSourceInfo>("query", startScreenX, startScreenY, "");
            if (viaHelper != null) return viaHelper;
            return new ResolvedDragSourceInfo();
        }

        return RunOnSta(() => QueryDragSourceInCurrentUser(startScreenX, startScreenY)) ?? new ResolvedDragSourceInfo();
    }

    /// <summary>
    /// 直接在当前进程（用户会话）判定给定屏幕点落在哪里：命中 Explorer 返回其当前目录
    /// （落点为子文件夹项时返回该子文件夹），命中桌面返回桌面目录（或落点下的子文件夹），
    /// 其余情况返回 fallback。应在 STA 线程调用。
    /// </summary>
    public static ResolvedDropTargetInfo ResolveDropTargetInCurrentUser(int screenX, int screenY, string fallbackDir)
    {
        // The fallback is normalized again because this method is also the body of the helper
        // child, which receives fallbackDir straight from its command line.
        string safeFallback = ResolveSafeFallbackDir(fallbackDir);
        // Read before the try block so the desktop branch can use it; it may come back blank,
        // which the checks below reject.
        string realDesktop = GetRealDesktopDirectory();
        try
        {
            var hwndPt = WindowFromPoint(new POINT { X = screenX, Y = screenY });
            if (hwndPt == IntPtr.Zero) return BuildFallback(safeFallback);

            // Class checks run against the root window because the point usually lands on a nested
            // list or view control. When GetAncestor fails, the hit window itself is used.
            var rootHwnd = GetAncestor(hwndPt, GA_ROOT);
            if (rootHwnd == IntPtr.Zero) rootHwnd = hwndPt;

            var rootClass = GetWindowClassName(rootHwnd);
            var ptClass = GetWindowClassName(hwndPt);

            // Explorer case: the folder shown in the frame's tab, narrowed to a subfolder item
            // under the cursor when UI Automation finds one. A path that cannot be read or does
            // not exist on disk skips this branch, and the desktop test below then fails for an
            // Explorer root.
            if (IsExplorerWindowClass(rootClass))
            {
                var folderPath = TryGetExplorerFolderPath(rootHwnd, hwndPt);
                if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
                {
                    var subfolder = TryHitTestSubfolderUnderPoint(screenX, screenY, folderPath);
                    if (!string.IsNullOrWhiteSpace(subfolder))
                    {
                        return new ResolvedDropTargetInfo
                        {
                            TargetDir = subfolder,
                            DisplayLabel = BuildShortDirLabel(subfolder, "文件夹"),
                            TargetKind = "subfolder"
                        };
                    }

                    return new ResolvedDropTargetInfo
                    {
                        TargetDir = folderPath,
                        DisplayLabel = BuildShortDirLabel(folderPath, "文件夹"),
                        TargetKind = "explorer"
                    };
                }
            }

            if (IsDesktopWindow(hwndPt, rootHwnd, ptClass, rootClass) &&
                !string.IsNullOrWhiteSpace(realDesktop) && Directory.Exists(realDesktop))
            {
                var subfolder = TryHitTestSubfolderUnderPoint(screenX, screenY, realDesktop);
                if (!string.IsNullOrWhiteSpace(subfolder))
                {
                    return new ResolvedDropTargetInfo
                    {
                        TargetDir = subfolder,
                        DisplayLabel = "桌面\\" + Path.GetFileName(subfolder),
                        TargetKind = "subfolder"
                    };
                }

                return new ResolvedDropTargetInfo
                {
                    TargetDir = realDesktop,
                    DisplayLabel = "桌面",
                    TargetKind = "desktop"
                };
            }
        }
        catch
        {
        }

        // Reached when the point hits no window, hits some other application's window, or any step
        // above throws; all of these send files to the normalized fallback directory.
        return BuildFallback(safeFallback);
    }

    /// <summary>
    /// 直接在当前进程（用户会话 STA）枚举 Shell 拖出源：鼠标按下落点命中文件管理器
    /// 文件列表或桌面图标时，枚举当前选中项，映射成 <see cref="DragSourceEntryDto"/>。
    /// ShellWindows / IFolderView 需在 STA；非目标窗口返回空
    /// <see cref="ResolvedDragSourceInfo"/>（HasFiles=false）。
    /// </summary>
    public static ResolvedDragSourceInfo QueryDragSourceInCurrentUser(int startScreenX, int startScreenY)
    {
        // Starts empty, so every early return reports HasFiles false, zero bytes and no items.
        var info = new ResolvedDragSourceInfo();
        try
        {
            var hwndPt = WindowFromPoint(new POINT { X = startScreenX, Y = startScreenY });
            if (hwndPt == IntPtr.Zero) return info;

            var rootHwnd = GetAncestor(hwndPt, GA_ROOT);
            if (rootHwnd == IntPtr.Zero) rootHwnd = hwndPt;

            var rootClass = GetWindowClassName(rootHwnd);
            var ptClass = GetWindowClassName(hwndPt);

            // 命中范围：文件管理器（CabinetWClass/ExploreWClass）或桌面（Progman/SHELLDLL_DefView）。
            bool isExplorer = IsExplorerWindowClass(rootClass);
            // The desktop is only tested when the root is not an Explorer frame, so the two flags
            // are never both true.
            bool isDesktop = !isExplorer && IsDesktopWindow(hwndPt, rootHwnd, ptClass, rootClass);
            if (!isExplorer && !isDesktop) return info;

            // Explorer 侧仅接受列表区（避免命中工具栏 / 地址栏空白 / 侧边栏空白触发）；
            // 桌面侧沿用 ptClass 过滤规则（WorkerW 依赖 ptClass）。
            if (isExplorer)
            {
                if (!IsExplorerFileListSurface(hwndPt, ptClass)) return info;
            }

            // Explorer reads the selection of the matching tab, and the desktop reads the
            // selection of the session's desktop view; neither checks which item sits under the
            // point, only what is selected.
            var paths = isExplorer
                ? TryGetExplorerSelectedPaths(rootHwnd, hwndPt)
                : TryGetDesktopSelectedPaths();

            // Running total of file sizes only. Folders add zero, so one selected 10-byte file
            // plus one folder gives TotalBytes 10 with two items.
            long total = 0;
            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Each path is checked on its own, so one item that vanished or cannot be read is
                // skipped without losing the others. A path that is neither an existing file nor
                // an existing directory is dropped silently.
                try
                {
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        info.Items.Add(new DragSourceEntryDto
                        {
                            FullPath = fi.FullName,
                            Name = fi.Name,
                            IsDir = false,
                            Size = fi.Length
                        });
                        total += fi.Length;
                    }
                    else if (Directory.Exists(path))
                    {
                        var di = new DirectoryInfo(path);
                        info.Items.Add(new DragSourceEntryDto
                        {
                            FullPath = di.FullName,
                            Name = di.Name,
                            IsDir = true,
                            Size = 0
                        });
                    }
                }
                catch
                {
                }
            }

            // HasFiles reflects only the items that survived the checks, so a selection with no
            // file-system items ends false even though SourceLabel is still set.
            info.HasFiles = info.Items.Count > 0;
            info.TotalBytes = total;
            info.SourceLabel = isDesktop ? "远程桌面" : "远程文件管理器";
        }
        catch
        {
        }

        return info;
    }

    // ------------------------------------------------------------------
    // 双跑：helper 子进程路径（LocalSystem）
    // ------------------------------------------------------------------

    /// <summary>
    /// 经用户令牌在用户会话跑 <c>--shell-drag</c> 子进程，结果从
    /// 临时 JSON 文件读回。失败返回 null（调用方走进程内 fallback）。<paramref name="fallbackDir"/>
    /// 仅 resolve 用；query 传空串即可。
    /// </summary>
    private static T? TryRunHelper<T>(string mode, int x, int y, string fallbackDir) where T : class
    {
        // The child is this same executable, located by its own process path; without a readable
        // path no helper can be started.
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return null;

        // 临时文件放在活动用户 profile 的 AppData\Local\Temp，用户令牌可读写；
        // 取不到 profile 时回退 Path.GetTempPath()。
        var profile = DesktopSwitchHelper.GetActiveUserProfileDirectory();
        var tempDir = !string.IsNullOrWhiteSpace(profile)
            ? Path.Combine(profile, "AppData", "Local", "Temp")
            : Path.GetTempPath();
        // A failure to create the directory is ignored here; the child's write then fails, it
        // exits non-zero, and no output file is found below.
        try { Directory.CreateDirectory(tempDir); } catch { }

        // A fresh GUID in the name keeps concurrent resolve and query calls from reading each
        // other's results.
        var outputPath = Path.Combine(tempDir, $"cyvivia_shell_{Guid.NewGuid():N}.json");
        try
        {
            // Both paths are quoted because profile and fallback directories can contain spaces.
            // The fallback argument is left off when empty, which RunHelperMain reads as a missing
            // sixth argument.
            var arguments = string.IsNullOrWhiteSpace(fallbackDir)
                ? $"--shell-drag {mode} {x} {y} {QuoteArgument(outputPath)}"
                : $"--shell-drag {mode} {x} {y} {QuoteArgument(outputPath)} {QuoteArgument(fallbackDir)}";
            // The child gets 2200 ms. Any false return yields null without touching the output
            // file.
            if (!DesktopSwitchHelper.TryRunInActiveUserProcess(
                    exePath!,
                    arguments,
                    timeoutMs: 2200))
                return null;

            if (!File.Exists(outputPath))
                return null;

            // A deserialization error is caught below and becomes null, the same as a missing
            // file.
            var json = File.ReadAllText(outputPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<T>(json, PacketCodec.JsonOptions);
        }
        catch
        {
            return null;
        }
        finally
        {
            // The temporary file is deleted on every path, including success, so results never
            // pile up in the temp folder.
            try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
        }
    }

    private static string QuoteArgument(string value)
    {
        // Follows the Windows command-line quoting rule: backslashes before a quote are doubled
        // and the quote is escaped, so a\"b becomes a\\\"b.
        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are doubled because the closing quote follows them. For example,
        // C:\Temp\ becomes "C:\Temp\\"; otherwise the last backslash would escape the closing
        // quote.
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// 遍历 ShellWindows 找属于该 Explorer 根窗口的 tab；active tab 命中返回其当前目录；
    /// 未命中时回退到第一个取得路径的 tab。所有 COM 指针在 finally 释放。
    /// </summary>
    private static string? TryGetExplorerFolderPath(nint rootHwnd, nint hwndPt)
    {
        // The tab is found before any COM work so that each ShellWindows entry can be matched
        // against it. A zero result means any tab of this frame is acceptable, and the first
        // readable path wins.
        var activeTab = FindActiveTabHwnd(rootHwnd, hwndPt);
        object? shellObj = null;
        try
        {
            var t = Type.GetTypeFromCLSID(CLSID_ShellWindows);
            if (t is null) return null;
            shellObj = Activator.CreateInstance(t);
            // Entries are filtered to those whose HWND equals the frame under the point. Several
            // entries can share one frame, which is why the tab window from TryExtractFolderView
            // is compared next.
            if (shellObj is not IShellWindows sw) return null;

            int count = sw.Count;
            string? fallback = null;
            for (int i = 0; i < count; i++)
            {
                object? winObj = null;
                try
                {
                    winObj = sw.Item(i);
                    if (winObj is null) continue;
                    if (winObj is not IWebBrowserApp app) continue;
                    if (new IntPtr(app.HWND) != rootHwnd) continue;

                    if (TryExtractFolderView(winObj, out var tabHwnd, out var folderView) && folderView is not null)
                    {
                        try
                        {
                            var path = TryGetFolderPathFromFolderView(folderView);
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                // Example: for a frame with tabs A and B, with the cursor over B,
                                // B's path is returned even if A was enumerated first. If B's path
                                // cannot be read, A's path is kept as the fallback and returned
                                // after the loop.
                                if (activeTab != IntPtr.Zero && tabHwnd == activeTab) return path;
                                fallback ??= path;
                            }
                        }
                        finally
                        {
                            // The folder view was handed over by TryExtractFolderView and is
                            // released here whatever the path lookup did.
                            Marshal.ReleaseComObject(folderView);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // Each enumerated window object is released within its own iteration, so a
                    // long ShellWindows list does not keep wrappers alive until finalization.
                    if (winObj is not null && Marshal.IsComObject(winObj))
                    {
                        try { Marshal.ReleaseComObject(winObj); } catch { }
                    }
                }
            }

            // Null when no entry belonging to this frame gave a readable path.
            return fallback;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (shellObj is not null && Marshal.IsComObject(shellObj))
            {
                try { Marshal.ReleaseComObject(shellObj); } catch { }
            }
        }
    }

    /// <summary>
    /// 枚举 Explorer 窗口选中项路径：与 <see cref="TryGetExplorerFolderPath"/> 同路径找
    /// 命中 active tab 的 <see cref="IFolderView"/>，调 <c>Items(SVGIO_SELECTION)</c>
    /// 取 <see cref="IShellItemArray"/>，逐项 <c>GetDisplayName(SIGDN_FILESYSPATH)</c>。
    /// active tab 未命中时回退到第一个有选中项的 tab；都没有则返回空列表。
    /// </summary>
    private static List<string> TryGetExplorerSelectedPaths(nint rootHwnd, nint hwndPt)
    {
        var result = new List<string>();
        var activeTab = FindActiveTabHwnd(rootHwnd, hwndPt);
        object? shellObj = null;
        try
        {
            var t = Type.GetTypeFromCLSID(CLSID_ShellWindows);
            if (t is null) return result;
            shellObj = Activator.CreateInstance(t);
            if (shellObj is not IShellWindows sw) return result;

            int count = sw.Count;
            List<string>? fallback = null;
            for (int i = 0; i < count; i++)
            {
                object? winObj = null;
                try
                {
                    winObj = sw.Item(i);
                    if (winObj is not IWebBrowserApp app) continue;
                    if (new IntPtr(app.HWND) != rootHwnd) continue;

                    if (TryExtractFolderView(winObj, out var tabHwnd, out var folderView) && folderView is not null)
                    {
                        try
                        {
                            var paths = ExtractSelectedPathsFromFolderView(folderView);
                            // Unlike the folder-path lookup, the matching tab's list is returned
                            // even when it is empty, so an empty selection there never picks up
                            // another tab's selection. Only when no entry matches the tab is the
                            // first non-empty list used.
                            if (activeTab != IntPtr.Zero && tabHwnd == activeTab) return paths;
                            if (paths.Count > 0) fallback ??= paths;
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(folderView);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (winObj is not null && Marshal.IsComObject(winObj))
                    {
                        try { Marshal.ReleaseComObject(winObj); } catch { }
                    }
                }
            }

            // An empty list, never null, is returned when nothing matched.
            return fallback ?? result;
        }
        catch
        {
            return result;
        }
        finally
        {
            if (shellObj is not null && Marshal.IsComObject(shellObj))
            {
                try { Marshal.ReleaseComObject(shellObj); } catch { }
            }
        }
    }

    /// <summary>
    /// 桌面视图选中项路径列表：用 <c>IShellWindows.FindWindowSW(SWC_DESKTOP)</c> 拿当前
    /// 会话的桌面 Shell 窗口，再走 IServiceProvider →
    /// IShellBrowser.QueryActiveShellView → IFolderView.Items 取选中项。
    /// </summary>
    private static List<string> TryGetDesktopSelectedPaths()
    {
        object? shellObj = null;
        object? desktopObj = null;
        try
        {
            var t = Type.GetTypeFromCLSID(CLSID_ShellWindows);
            if (t is null) return new List<string>();
            shellObj = Activator.CreateInstance(t);
            if (shellObj is not IShellWindows sw) return new List<string>();

            // FindWindowSW takes its VARIANT arguments by reference, so the location and root are
            // boxed into locals first. Any failure lands in the catch and gives an empty list.
            object location = 0;
            object root = Type.Missing;
            desktopObj = sw.FindWindowSW(ref location, ref root, SWC_DESKTOP, out _, SWFO_NEEDDISPATCH);

            if (desktopObj is not null && TryExtractFolderView(desktopObj, out _, out var folderView) && folderView is not null)
            {
                // The list is returned from inside try; finally still releases the folder view
                // before the outer finally releases the desktop and ShellWindows objects.
                try { return ExtractSelectedPathsFromFolderView(folderView); }
                finally { Marshal.ReleaseComObject(folderView); }
            }
        }
        catch
        {
        }
        finally
        {
            if (desktopObj is not null && Marshal.IsComObject(desktopObj))
            {
                try { Marshal.ReleaseComObject(desktopObj); } catch { }
            }
            if (shellObj is not null && Marshal.IsComObject(shellObj))
            {
                try { Marshal.ReleaseComObject(shellObj); } catch { }
            }
        }

        return new List<string>();
    }

    /// <summary>
    /// 从 shellWinObj（IWebBrowserApp 实现体）取 (tabHwnd, IFolderView)：
    /// IServiceProvider.QueryService(SID_STopLevelBrowser, IShellBrowser) → QueryActiveShellView
    /// → IFolderView。IShellBrowser 在此释放，folderView 由调用方释放。失败返 false。
    /// </summary>
    private static bool TryExtractFolderView(object shellWinObj, out nint tabHwnd, out IFolderView? folderView)
    {
        tabHwnd = IntPtr.Zero;
        folderView = null;
        // Both Explorer window objects and the desktop object reach the browser this way; an
        // object without IServiceProvider yields false.
        if (shellWinObj is not IServiceProvider sp) return false;

        var sid = SID_STopLevelBrowser;
        var iid = IID_IShellBrowser;
        // QueryService returns an HRESULT, so any non-zero value, including success codes other
        // than S_OK, is treated as failure.
        if (sp.QueryService(ref sid, ref iid, out var fbObj) != 0 ||
            fbObj is not IShellBrowser fb)
        {
            return false;
        }

        try
        {
            // The tab handle is optional: if GetWindow throws it stays zero, and callers can then
            // match this view only through their fallback logic.
            try { fb.GetWindow(out tabHwnd); } catch { }
            // QueryActiveShellView hands back the view currently shown. Casting the wrapper to
            // IFolderView performs a QueryInterface, and a view without that interface is released
            // at once.
            if (fb.QueryActiveShellView(out var shellViewObj) == 0 && shellViewObj is not null)
            {
                if (shellViewObj is IFolderView fv)
                {
                    folderView = fv;
                    return true;
                }
                Marshal.ReleaseComObject(shellViewObj);
            }
        }
        catch
        {
        }
        finally
        {
            // The browser is released in every case; on success, ownership of the folder view
            // alone passes to the caller.
            if (Marshal.IsComObject(fb))
            {
                try { Marshal.ReleaseComObject(fb); } catch { }
            }
        }

        return false;
    }

    /// <summary>
    /// 从 IFolderView 经 GetFolder(IPersistFolder2) → GetCurFolder(PIDL) →
    /// SHGetPathFromIDListW 取文件系统路径。
    /// </summary>
    private static string? TryGetFolderPathFromFolderView(IFolderView fv)
    {
        var iidPersist = IID_IPersistFolder2;
        // GetFolder is asked for IPersistFolder2 so that GetCurFolder can return the item id list
        // of the folder being shown.
        if (fv.GetFolder(ref iidPersist, out var persist) != 0 || persist is not IPersistFolder2 pf)
            return null;

        try
        {
            // The id list is allocated by the callee and freed here with FreeCoTaskMem whether or
            // not it converts to a path.
            if (pf.GetCurFolder(out var pidl) == 0 && pidl != IntPtr.Zero)
            {
                try
                {
                    // A false return from the conversion means the folder has no file-system path;
                    // null then makes the caller skip the Explorer branch.
                    var sb = new StringBuilder(1024);
                    if (SHGetPathFromIDListW(pidl, sb))
                    {
                        var path = sb.ToString();
                        if (!string.IsNullOrWhiteSpace(path)) return path;
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pidl);
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (Marshal.IsComObject(pf))
            {
                try { Marshal.ReleaseComObject(pf); } catch { }
            }
        }

        return null;
    }

    /// <summary>
    /// 枚举 IFolderView 当前选中项：<c>Items(SVGIO_SELECTION, IID_IShellItemArray)</c>
    /// → 逐项 <c>GetDisplayName(SIGDN_FILESYSPATH)</c>（CoTaskMemFree 释放返回指针），最多 256 项。
    /// </summary>
    private static List<string> ExtractSelectedPathsFromFolderView(IFolderView fv)
    {
        var paths = new List<string>();
        var iidArr = IID_IShellItemArray;
        if (fv.Items(SVGIO_SELECTION, ref iidArr, out var arrObj) != 0 ||
            arrObj is not IShellItemArray arr)
        {
            return paths;
        }

        try
        {
            // A failed count or an empty selection returns the empty list before any item is
            // touched.
            if (arr.GetCount(out var selectedCount) != 0 || selectedCount == 0) return paths;
            // At most 256 selected items are read: with 1000 selected, the first 256 in the
            // array's order are returned and the rest are ignored.
            var count = Math.Min(selectedCount, 256U);
            for (uint i = 0; i < count; i++)
            {
                if (arr.GetItemAt(i, out var item) != 0 || item is null) continue;
                try
                {
                    // Items without a file-system path fail this call and are skipped. The
                    // returned string belongs to the caller and is freed with FreeCoTaskMem right
                    // after copying.
                    if (item.GetDisplayName(SIGDN_FILESYSPATH, out var pwsz) != 0 || pwsz == IntPtr.Zero)
                        continue;
                    try
                    {
                        var p = Marshal.PtrToStringUni(pwsz);
                        if (!string.IsNullOrWhiteSpace(p)) paths.Add(p);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(pwsz);
                    }
                }
                finally
                {
                    // Each item is released inside the loop, including skipped ones, so only the
                    // array is left to release afterwards.
                    Marshal.ReleaseComObject(item);
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (Marshal.IsComObject(arr))
            {
                try { Marshal.ReleaseComObject(arr); } catch { }
            }
        }

        return paths;
    }

    // ------------------------------------------------------------------
    // 命中 ShellTabWindowClass 子窗口（多 tab）
    // ------------------------------------------------------------------

    private static nint FindActiveTabHwnd(nint rootHwnd, nint hwndPt)
    {
        // First walks up from the window under the point, at most 16 levels and stopping at the
        // frame, looking for the enclosing tab window. This pins the exact tab even when several
        // are open.
        var cursor = hwndPt;
        for (int i = 0; i < 16 && cursor != IntPtr.Zero && cursor != rootHwnd; i++)
        {
            if (string.Equals(GetWindowClassName(cursor), "ShellTabWindowClass", StringComparison.OrdinalIgnoreCase))
            {
                return cursor;
            }

            cursor = GetParent(cursor);
        }

        // When the point is not inside any tab, for example over the title bar, the first visible
        // tab that is a direct child of the frame is taken. A frame with no such child gives zero.
        var tab = IntPtr.Zero;
        while (true)
        {
            tab = FindWindowExW(rootHwnd, tab, "ShellTabWindowClass", null);
            if (tab == IntPtr.Zero) break;
            if (IsWindowVisible(tab)) return tab;
        }

        return IntPtr.Zero;
    }

    // ------------------------------------------------------------------
    // UIA：精确命中 ListItem 的名字 → 拼 folderPath
    // ------------------------------------------------------------------

    /// <summary>
    /// 用 <c>IUIAutomation.ElementFromPoint</c> 精确拿鼠标落点元素；ControlType=ListItem
    /// 时读 <c>Name</c> 拼 <c>Combine(baseDir, Name.Trim())</c>，且该目录存在才返回。任何 UIA COM
    /// 抛异常 / Name 不合法 → 返 null。
    /// </summary>
    private static string? TryHitTestSubfolderUnderPoint(int screenX, int screenY, string baseDir)
    {
        object? uiaObj = null;
        IUIAutomationElement? element = null;
        try
        {
            var t = Type.GetTypeFromCLSID(CLSID_CUIAutomation);
            if (t is null) return null;
            uiaObj = Activator.CreateInstance(t);
            if (uiaObj is not IUIAutomation uia) return null;

            // The element at the point must itself be a ListItem; a hit on empty space or on any
            // other kind of element returns null.
            if (uia.ElementFromPoint(new POINT { X = screenX, Y = screenY }, out element) != 0 || element is null)
                return null;

            if (element.GetCurrentPropertyValue(UIA_ControlTypePropertyId, out var ctObj) != 0) return null;
            // The control type comes back as a boxed int; a non-int value or any other type ends
            // the lookup.
            if (ctObj is not int ct || ct != UIA_ListItemControlTypeId) return null;

            if (element.GetCurrentPropertyValue(UIA_NamePropertyId, out var nameObj) != 0) return null;
            if (nameObj is not string name || string.IsNullOrWhiteSpace(name)) return null;

            // 含非法文件名字符的名字不可能是子文件夹，直接剪枝。
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;

            // The displayed name is joined to the base directory and must exist as a directory. A
            // file item such as notes.txt, or a name that differs from the name on disk, gives no
            // directory and returns null.
            var candidate = Path.Combine(baseDir, name.Trim());
            return Directory.Exists(candidate) ? candidate : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Both the element and the automation object are released on every exit, including
            // early returns inside try.
            if (element is not null && Marshal.IsComObject(element))
            {
                try { Marshal.ReleaseComObject(element); } catch { }
            }

            if (uiaObj is not null && Marshal.IsComObject(uiaObj))
            {
                try { Marshal.ReleaseComObject(uiaObj); } catch { }
            }
        }
    }

    // ------------------------------------------------------------------
    // 窗口分类 / 路径 / Desktop 判定
    // ------------------------------------------------------------------

    private static bool IsExplorerWindowClass(string cls)
    {
        return string.Equals(cls, "CabinetWClass", StringComparison.OrdinalIgnoreCase)
               || string.Equals(cls, "ExploreWClass", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判定命中窗口是否是桌面。rootHwnd=Progman 直接判定；rootHwnd=WorkerW 需含
    /// SHELLDLL_DefView 子窗口，或 ptClass=SysListView32 / SHELLDLL_DefView；
    /// 以区分不承载桌面图标的其他 WorkerW。
    /// </summary>
    private static bool IsDesktopWindow(nint hwndPt, nint rootHwnd, string ptClass, string rootClass)
    {
        // A WorkerW root qualifies through either test. For example, a hit on a SysListView32
        // inside a WorkerW passes even when FindWindowExW, which searches only direct children,
        // finds no SHELLDLL_DefView.
        if (string.Equals(rootClass, "Progman", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(rootClass, "WorkerW", StringComparison.OrdinalIgnoreCase))
        {
            var defView = FindWindowExW(rootHwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (defView != IntPtr.Zero) return true;
            if (string.Equals(ptClass, "SysListView32", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ptClass, "SHELLDLL_DefView", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 判定命中的类层级确实在 Explorer 文件列表区（DirectUIHWND / SysListView32 /
    /// SHELLDLL_DefView / UIItemsView），并向上看最多 10 层确认有 SHELLDLL_DefView 祖先——
    /// 避免命中地址栏 / 菜单工具栏 / 侧边栏空白触发拖拽。
    /// </summary>
    private static bool IsExplorerFileListSurface(nint hwndPt, string ptClass)
    {
        // A class outside these four, such as an address bar or toolbar control, returns false
        // without walking. The walk starts with the hit window itself, so a hit directly on
        // SHELLDLL_DefView passes on the first step.
        if (string.Equals(ptClass, "DirectUIHWND", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ptClass, "SysListView32", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ptClass, "SHELLDLL_DefView", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ptClass, "UIItemsView", StringComparison.OrdinalIgnoreCase))
        {
            var cursor = hwndPt;
            for (int i = 0; i < 10 && cursor != IntPtr.Zero; i++)
            {
                if (string.Equals(GetWindowClassName(cursor), "SHELLDLL_DefView", StringComparison.OrdinalIgnoreCase))
                    return true;
                cursor = GetParent(cursor);
            }
        }

        return false;
    }

    // ------------------------------------------------------------------
    // 真实桌面目录
    // ------------------------------------------------------------------

    /// <summary>
    /// 通过 <c>SHGetKnownFolderPath(FOLDERID_Desktop)</c> 查当前进程令牌对应的桌面目录；
    /// 失败则用活动用户 profile 拼 <c>Desktop</c>；仍失败则用 <c>SpecialFolder.DesktopDirectory</c>。
    /// </summary>
    public static string GetRealDesktopDirectory()
    {
        try
        {
            var fid = FOLDERID_Desktop;
            // A path from the known-folder lookup is accepted only if it exists; anything else
            // moves on to the profile-based candidate.
            if (SHGetKnownFolderPath(ref fid, 0, IntPtr.Zero, out var ptr) == 0 && ptr != IntPtr.Zero)
            {
                try
                {
                    var path = Marshal.PtrToStringUni(ptr);
                    if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) return path;
                }
                finally
                {
                    // The returned buffer belongs to the caller and is freed even when the path is
                    // rejected.
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
        }
        catch
        {
        }

        // Tried only when the known-folder lookup fails or names a missing directory; this
        // candidate must exist too.
        var profile = DesktopSwitchHelper.GetActiveUserProfileDirectory();
        if (!string.IsNullOrWhiteSpace(profile))
        {
            var candidate = Path.Combine(profile, "Desktop");
            if (Directory.Exists(candidate)) return candidate;
        }

        // The last resort is returned without an existence check.
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static string ResolveSafeFallbackDir(string fallbackDir)
    {
        // CreateDirectory both confirms a usable path and creates a missing one. An existing
        // directory is a no-op, while an invalid path or denied access throws and drops through to
        // the desktop.
        if (!string.IsNullOrWhiteSpace(fallbackDir))
        {
            try
            {
                Directory.CreateDirectory(fallbackDir);
                return fallbackDir;
            }
            catch
            {
            }
        }

        var desktop = GetRealDesktopDirectory();
        if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop)) return desktop;

        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static ResolvedDropTargetInfo BuildFallback(string fallbackDir)
    {
        // Every fallback result has kind fallback, with a label taken from the directory's last
        // segment, or the default receiver label when the directory is blank.
        return new ResolvedDropTargetInfo
        {
            TargetDir = fallbackDir,
            DisplayLabel = BuildShortDirLabel(fallbackDir, "CyviVia 接收目录"),
            TargetKind = "fallback"
        };
    }

    /// <summary>
    /// 取目录末段做短显示；空路径返回 <paramref name="defaultLabel"/>，盘符根目录返回 "X:\"。
    /// </summary>
    public static string BuildShortDirLabel(string fullDir, string defaultLabel)
    {
        if (string.IsNullOrWhiteSpace(fullDir)) return defaultLabel;
        var trimmed = fullDir.TrimEnd('\\', '/');
        if (trimmed.Length <= 3) return trimmed + "\\";
        var name = Path.GetFileName(trimmed);
        // If GetFileName yields nothing, the whole trimmed path is shown.
        return string.IsNullOrWhiteSpace(name) ? trimmed : name;
    }

    // ------------------------------------------------------------------
    // STA 线程辅助 / 杂项
    // ------------------------------------------------------------------

    /// <summary>
    /// 在 STA 线程跑 <paramref name="func"/>（ShellWindows + IFolderView COM 枚举）。
    /// 当前线程已是 STA 则直接调用；否则起后台 STA 线程，最多等 2 秒，超时或异常返回 null。
    /// </summary>
    private static T? RunOnSta<T>(Func<T?> func) where T : class
    {
        // Already on an STA thread, the function runs inline, and any exception it throws reaches
        // the caller.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return func();
        }

        T? res = null;
        var th = new Thread(() =>
        {
            try { res = func(); }
            catch { }
        })
        {
            IsBackground = true,
            Name = "CyviVia-ShellDropSta"
        };
        // The apartment must be set before Start; the thread is a background thread, so a stuck
        // COM call cannot keep the process alive.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        // Join waits at most 2000 ms, and res is read either way, so a worker that has not
        // assigned its result by then yields null.
        th.Join(2000);
        return res;
    }

    private static string GetWindowClassName(nint hwnd)
    {
        var sb = new StringBuilder(128);
        // A return of zero means the call failed and becomes an empty string, which matches no
        // class check. The returned length cuts the buffer exactly.
        int len = GetClassNameW(hwnd, sb, sb.Capacity);
        if (len <= 0) return "";
        return sb.ToString(0, len);
    }

    // ------------------------------------------------------------------
    // COM / Win32 类型声明
    // ------------------------------------------------------------------

    [ComImport]
    [Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFolderView
    {
        /// <summary>
        /// Methods are declared in vtable order because COM calls go by slot position. Only slots
        /// up to the last one used need to be present, which is why several interfaces stop early
        /// or carry unused leading members.
        /// </summary>
        [PreserveSig] int GetCurrentViewMode(out uint pViewMode);
        [PreserveSig] int SetCurrentViewMode(uint ViewMode);
        [PreserveSig] int GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);
        [PreserveSig] int Item(int iItemIndex, out nint ppidl);
        [PreserveSig] int ItemCount(uint uFlags, out int pcItems);
        [PreserveSig] int Items(uint uFlags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);
    }

    [ComImport]
    [Guid("1AC3D9F0-175C-11D1-95BE-00609797EA4F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFolder2
    {
        /// <summary>
        /// GetClassID and Initialize come first, so GetCurFolder lands in the third slot.
        /// </summary>
        [PreserveSig] int GetClassID(out Guid pClassID);
        [PreserveSig] int Initialize(nint pidl);
        [PreserveSig] int GetCurFolder(out nint ppidl);
    }

    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        [PreserveSig] int QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppvObject);
    }

    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        /// <summary>
        /// QueryActiveShellView is the last slot called, so nothing after it is declared; every
        /// earlier member only holds its position.
        /// </summary>
        [PreserveSig] int GetWindow(out nint phwnd);
        [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);
        [PreserveSig] int InsertMenusSB(nint hmenuShared, nint lpMenuWidths);
        [PreserveSig] int SetMenuSB(nint hmenuShared, nint holemenuRes, nint hwndActiveObject);
        [PreserveSig] int RemoveMenusSB(nint hmenuShared);
        [PreserveSig] int SetStatusTextSB(nint pszStatusText);
        [PreserveSig] int EnableModelessSB(bool fEnable);
        [PreserveSig] int TranslateAcceleratorSB(nint pmsg, ushort wID);
        [PreserveSig] int BrowseObject(nint pidl, uint wFlags);
        [PreserveSig] int GetViewStateStream(uint grfMode, out nint ppStrm);
        [PreserveSig] int GetControlWindow(uint id, out nint phwnd);
        [PreserveSig] int SendControlMsg(uint id, uint uMsg, nint wParam, nint lParam, out nint pret);
        [PreserveSig] int QueryActiveShellView([MarshalAs(UnmanagedType.Interface)] out IShellView? ppshv);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        [PreserveSig] int BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppv);
        [PreserveSig] int GetParent([MarshalAs(UnmanagedType.Interface)] out IShellItem? ppsi);
        /// <summary>
        /// Only the first three slots are declared; GetDisplayName returns a task-allocated string.
        /// </summary>
        [PreserveSig] int GetDisplayName(uint sigdnName, out nint ppszName);
    }

    [ComImport]
    [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        [PreserveSig] int BindToHandler(nint pbc, ref Guid bhid, ref Guid riid, out nint ppvOut);
        [PreserveSig] int GetPropertyStore(int flags, ref Guid riid, out nint ppv);
        [PreserveSig] int GetPropertyDescriptionList(nint keyType, ref Guid riid, out nint ppv);
        [PreserveSig] int GetAttributes(int attribFlags, uint sfgaoMask, out uint psfgaoAttribs);
        [PreserveSig] int GetCount(out uint pdwNumItems);
        /// <summary>
        /// GetCount and GetItemAt are the only slots called; the earlier members keep them at the
        /// right positions.
        /// </summary>
        [PreserveSig] int GetItemAt(uint dwIndex, [MarshalAs(UnmanagedType.Interface)] out IShellItem? ppsi);
    }

    [ComImport]
    [Guid("000214E3-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        /// <summary>
        /// Only GetWindow is declared; the view is never called through this type, only cast to
        /// IFolderView.
        /// </summary>
        [PreserveSig] int GetWindow(out nint phwnd);
    }

    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IShellWindows
    {
        /// <summary>
        /// A dual interface, so its slots follow IDispatch. Item takes a VARIANT index, and the
        /// loops pass boxed ints from 0 to Count - 1.
        /// </summary>
        int Count { get; }
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Item([MarshalAs(UnmanagedType.Struct)] object index);
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object _NewEnum();
        void Register([MarshalAs(UnmanagedType.IDispatch)] object pid, int hwnd, int swClass, out int plCookie);
        void RegisterPending(int lThreadId, ref object pvarloc, ref object pvarlocRoot, int swClass, out int plCookie);
        void Revoke(int lCookie);
        void OnNavigate(int lCookie, ref object pvarloc);
        void OnActivated(int lCookie, bool fActive);
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW(ref object pvarloc, ref object pvarlocRoot, int swClass, out int pHWND, int swfwOptions);
    }

    [ComImport]
    [Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        /// <summary>
        /// The four leading methods hold their slots so that ElementFromPoint sits fifth; POINT
        /// goes by value, as in the native signature.
        /// </summary>
        [PreserveSig] int CompareElements(nint el1, nint el2, out int areSame);
        [PreserveSig] int CompareRuntimeIds(nint id1, nint id2, out int areSame);
        [PreserveSig] int GetRootElement(out nint root);
        [PreserveSig] int ElementFromHandle(nint hwnd, [MarshalAs(UnmanagedType.Interface)] out IUIAutomationElement? element);
        [PreserveSig] int ElementFromPoint(POINT pt, [MarshalAs(UnmanagedType.Interface)] out IUIAutomationElement? element);
    }

    [ComImport]
    [Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        [PreserveSig] int SetFocus();
        [PreserveSig] int GetRuntimeId(out nint runtimeId);
        [PreserveSig] int FindFirst(int scope, nint condition, out nint found);
        [PreserveSig] int FindAll(int scope, nint condition, out nint found);
        [PreserveSig] int FindFirstBuildCache(int scope, nint condition, nint cacheRequest, out nint found);
        [PreserveSig] int FindAllBuildCache(int scope, nint condition, nint cacheRequest, out nint found);
        [PreserveSig] int BuildUpdatedCache(nint cacheRequest, out nint updatedElement);
        /// <summary>
        /// GetCurrentPropertyValue returns the VARIANT as a boxed object: an int for the control
        /// type and a string for the name.
        /// </summary>
        [PreserveSig] int GetCurrentPropertyValue(int propertyId, out object? retVal);
    }

    [ComImport]
    [Guid("0002DF05-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IWebBrowserApp
    {
        /// <summary>
        /// Only HWND is read; all earlier members keep it at its position, and its value is wrapped
        /// with new IntPtr before it is compared to the frame handle.
        /// </summary>
        void GoBack();
        void GoForward();
        void GoHome();
        void GoSearch();
        void Navigate(string url, ref object flags, ref object targetFrameName, ref object postData, ref object headers);
        void Refresh();
        void Refresh2(ref object level);
        void Stop();
        object Application { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        object Parent { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        object Container { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        object Document { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        bool TopLevelContainer { get; }
        string? Type { get; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        string? LocationName { get; }
        string? LocationURL { get; }
        bool Busy { get; }
        void Quit();
        void ClientToWindow(ref int pcx, ref int pcy);
        void PutProperty(string szProperty, object vtValue);
        object GetProperty(string szProperty);
        string? Name { get; }
        long HWND { get; }
    }

    private struct POINT
    {
        /// <summary>
        /// Field order X then Y matches the native POINT layout, since a C# struct is laid out
        /// sequentially by default.
        /// </summary>
        public int X;
        public int Y;
    }
}
