using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyviVia.Core.SystemUtils;

/// <summary>唤醒显示器与延时关机（Windows 的 shutdown.exe）。</summary>
public static class PowerControlHelper
{
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;
    private const uint MOUSEEVENTF_MOVE = 0x0001;

    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint esFlags);
    [DllImport("user32.dll")] private static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, nuint dwExtraInfo);

    /// <summary>点亮已关闭的显示器：一次性的“需要显示”信号，再补一个零位移鼠标事件。</summary>
    public static void WakeDisplay()
    {
        try { SetThreadExecutionState(ES_DISPLAY_REQUIRED); } catch { }
        try { mouse_event(MOUSEEVENTF_MOVE, 0, 0, 0, 0); } catch { }
    }

    /// <summary>delaySeconds 秒后关机（shutdown.exe /s /t N）。</summary>
    public static bool ScheduleShutdown(int delaySeconds, out string message)
    {
        int delay = Math.Max(0, delaySeconds);
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = $"/s /t {delay}",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (p == null)
            {
                message = "关机命令启动失败";
                return false;
            }
            p.WaitForExit(5000);
            if (p.HasExited && p.ExitCode != 0)
            {
                message = $"关机命令失败 (退出码 {p.ExitCode})";
                return false;
            }
            message = delay == 0 ? "电脑正在关机" : $"电脑将在 {delay} 秒后关机";
            return true;
        }
        catch (Exception ex)
        {
            message = "关机命令执行失败: " + ex.Message;
            return false;
        }
    }
}
