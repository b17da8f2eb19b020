using Microsoft.Win32;

namespace CyviVia.Core.SystemUtils;

/// <summary>开机自动启动：当前用户登录时启动界面（HKCU Run），并注册锁屏前即在线的系统服务（经 UAC 提权的 sc.exe）。</summary>
public static class StartupHelper
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "CyviVia";

    public static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(RunValueName) != null;
        }
        catch { return false; }
    }

    public static void SetAutoStart(bool enable)
    {
        string exe = Environment.ProcessPath ?? "";
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enable) key.SetValue(RunValueName, $"\"{exe}\" --minimized");
            else key.DeleteValue(RunValueName, false);
        }
        catch { }

        const string svc = WindowsServiceHost.ServiceName;
        var script = enable
            ? $"sc create {svc} binPath= \"\\\"{exe}\\\" --service\" start= auto DisplayName= \"CyviVia Host Service\" & " +
              $"sc config {svc} binPath= \"\\\"{exe}\\\" --service\" start= auto & sc start {svc}"
            : $"sc stop {svc} & sc delete {svc}";
        FirewallHelper.RunElevatedCmd(script, 30000);
    }
}
