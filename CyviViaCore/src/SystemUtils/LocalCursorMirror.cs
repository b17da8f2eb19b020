/*
 * Draws a small dot that follows the local mouse pointer, using a dedicated STA thread with its
 * own Win32 message loop. SetEnabled starts or stops that thread under a lock. The thread reports
 * its id once its overlay window exists; stopping posts WM_QUIT to that id and waits briefly for
 * the loop to end. Dispose just disables it.
 */
namespace CyviVia.Core.SystemUtils;

/// <summary>
/// 本机光标位置提示：物理光标被隐藏或被隐私屏盖住时，在本机光标处画一个小圆点
/// （置顶、点击穿透、不进入屏幕采集），让本机旁观者仍能看到远程操作的位置。
/// </summary>
public sealed class LocalCursorMirror : IDisposable
{
    private const int Size = 14;
    private const string ClassName = "CyviViaCursorMirror";

    private readonly object _gate = new();
    private Thread? _thread;
    private uint _threadId;

    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            // Already in the requested state, so repeated calls do nothing.
            if (enabled == (_thread != null)) return;
            if (!enabled)
            {
                OverlayNative.PostQuit(_threadId);
                // Waits at most one second; the field is cleared even if the thread has not yet
                // finished.
                _thread!.Join(1000);
                _thread = null;
                return;
            }
            try
            {
                var ready = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
                var thread = new Thread(() => MirrorLoop(ready)) { IsBackground = true, Name = "CyviVia CursorMirror" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // The mirror counts as running only if the thread reports a non-zero id within two
                // seconds. Otherwise _thread stays null and a later call can retry.
                if (ready.Task.Wait(2000) && ready.Task.Result != 0)
                {
                    _threadId = ready.Task.Result;
                    _thread = thread;
                }
            }
            catch { }
        }
    }

    private static void MirrorLoop(TaskCompletionSource<uint> ready)
    {
        nint hwnd = 0;
        try
        {
            uint threadId = OverlayNative.InitThreadQueue();
            OverlayNative.EnsureClass(ClassName, OverlayNative.CreateSolidBrush(0x004040FF)); // RGB(255,64,64)
            OverlayNative.GetCursorPos(out var p);
            // Centred on the pointer: with Size 14, a cursor at (100,100) places the window at
            // (93,93).
            hwnd = OverlayNative.CreateOverlay(ClassName, p.X - Size / 2, p.Y - Size / 2, Size, Size);
            if (hwnd == 0)
            {
                ready.TrySetResult(0);
                return;
            }
            OverlayNative.SetWindowRgn(hwnd, OverlayNative.CreateEllipticRgn(0, 0, Size, Size), true);
            // A thread timer with no window fires about every 15 ms. Its WM_TIMER messages arrive
            // with a zero hwnd, so the loop handles them itself instead of dispatching them.
            OverlayNative.SetTimer(0, 0, 15, 0);
            ready.TrySetResult(threadId);

            while (OverlayNative.GetMessage(out var msg, 0, 0, 0) > 0)
            {
                if (msg.hwnd == 0 && msg.message == OverlayNative.WM_TIMER)
                {
                    if (OverlayNative.GetCursorPos(out p))
                        OverlayNative.SetWindowPos(hwnd, OverlayNative.HWND_TOPMOST, p.X - Size / 2, p.Y - Size / 2, 0, 0,
                            OverlayNative.SWP_NOSIZE | OverlayNative.SWP_NOACTIVATE | OverlayNative.SWP_SHOWWINDOW);
                    continue;
                }
                OverlayNative.TranslateMessage(ref msg);
                OverlayNative.DispatchMessage(ref msg);
            }
        }
        catch
        {
            ready.TrySetResult(0);
        }
        finally
        {
            try { if (hwnd != 0) OverlayNative.DestroyWindow(hwnd); } catch { }
        }
    }

    public void Dispose() => SetEnabled(false);
}
