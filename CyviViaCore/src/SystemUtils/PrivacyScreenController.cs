namespace CyviVia.Core.SystemUtils;

/// <summary>
/// 隐私屏：在主机每个显示器上盖一层黑色置顶窗口，窗口被排除在屏幕采集之外，
/// 所以本机看到黑屏而控制端画面不受影响。窗口点击穿透，远程键鼠照常作用于桌面。
/// 本机按 Ctrl+Alt+P 可退出，并触发 LocalExitTriggered。
/// </summary>
public sealed class PrivacyScreenController : IDisposable
{
    private const int HotkeyId = 0x5043;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000, VK_P = 0x50;
    private const int BLACK_BRUSH = 4;
    private const string ClassName = "CyviViaPrivacyOverlay";

    private readonly object _gate = new();
    private Thread? _thread;
    private uint _threadId;

    public event Action<string>? LocalExitTriggered;

    public bool IsActive => Volatile.Read(ref _thread) != null;

    public bool SetEnabled(bool enabled, out string message)
    {
        lock (_gate)
        {
            if (!enabled)
            {
                var running = Interlocked.Exchange(ref _thread, null);
                if (running != null)
                {
                    OverlayNative.PostQuit(_threadId);
                    running.Join(2000);
                }
                message = "隐私屏已关闭";
                return true;
            }
            if (IsActive)
            {
                message = "隐私屏已开启";
                return true;
            }

            var started = new TaskCompletionSource<(uint ThreadId, string? Error)>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var thread = new Thread(() => OverlayLoop(started)) { IsBackground = true, Name = "CyviVia PrivacyScreen" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                if (!started.Task.Wait(3000))
                {
                    // 迟到的遮罩线程一启动就让它退出，不留下无人管理的黑屏
                    started.Task.ContinueWith(t => OverlayNative.PostQuit(t.Result.ThreadId));
                    message = "隐私屏开启超时";
                    return false;
                }
                var (threadId, error) = started.Task.Result;
                if (error != null)
                {
                    message = error;
                    return false;
                }
                _threadId = threadId;
                _thread = thread;
                message = "隐私屏已开启：本机显示黑屏，控制端画面不受影响（本机按 Ctrl+Alt+P 退出）";
                return true;
            }
            catch (Exception ex)
            {
                message = "隐私屏开启失败: " + ex.Message;
                return false;
            }
        }
    }

    private void OverlayLoop(TaskCompletionSource<(uint, string?)> started)
    {
        var windows = new List<nint>();
        bool hotkey = false, localExit = false;
        try
        {
            uint threadId = OverlayNative.InitThreadQueue();
            OverlayNative.EnsureClass(ClassName, OverlayNative.GetStockObject(BLACK_BRUSH));
            foreach (var r in OverlayNative.GetMonitorRects())
            {
                var hwnd = OverlayNative.CreateOverlay(ClassName, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                if (hwnd == 0) throw new InvalidOperationException("系统不支持防截屏遮罩（需 Windows 10 2004 及以上）");
                windows.Add(hwnd);
            }
            if (windows.Count == 0) throw new InvalidOperationException("未找到显示器");

            hotkey = OverlayNative.RegisterHotKey(0, HotkeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_P);
            OverlayNative.SetTimer(0, 0, 1000, 0);
            started.TrySetResult((threadId, null));

            while (OverlayNative.GetMessage(out var msg, 0, 0, 0) > 0)
            {
                if (msg.hwnd == 0 && msg.message == OverlayNative.WM_HOTKEY && msg.wParam == HotkeyId)
                {
                    localExit = true;
                    break;
                }
                if (msg.hwnd == 0 && msg.message == OverlayNative.WM_TIMER)
                {
                    // 其他置顶窗口（任务栏、通知）可能压上来：每秒把遮罩重新置顶
                    foreach (var w in windows)
                        OverlayNative.SetWindowPos(w, OverlayNative.HWND_TOPMOST, 0, 0, 0, 0,
                            OverlayNative.SWP_NOMOVE | OverlayNative.SWP_NOSIZE | OverlayNative.SWP_NOACTIVATE);
                    continue;
                }
                OverlayNative.TranslateMessage(ref msg);
                OverlayNative.DispatchMessage(ref msg);
            }
        }
        catch (Exception ex)
        {
            started.TrySetResult((0, "隐私屏开启失败: " + ex.Message));
        }
        finally
        {
            try { if (hotkey) OverlayNative.UnregisterHotKey(0, HotkeyId); } catch { }
            foreach (var w in windows)
            {
                try { OverlayNative.DestroyWindow(w); } catch { }
            }
        }

        if (localExit && Interlocked.CompareExchange(ref _thread, null, Thread.CurrentThread) == Thread.CurrentThread)
            LocalExitTriggered?.Invoke("本机已按 Ctrl+Alt+P 关闭隐私屏");
    }

    public void Dispose() => SetEnabled(false, out _);
}
