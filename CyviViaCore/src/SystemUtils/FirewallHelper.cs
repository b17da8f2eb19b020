/*
 * Checks whether the current process runs as an administrator and opens inbound Windows Firewall
 * ports by running netsh through cmd.exe under a UAC elevation prompt. AddFirewallRulesElevated
 * builds one cmd command line that deletes and re-adds two named rules. It passes that line to
 * RunElevatedCmd, which starts the elevated process, waits for it and turns its exit code into a
 * bool.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace CyviVia.Core.SystemUtils;

/// <summary>管理员身份判断与 Windows 防火墙放行（经 UAC 提权的 netsh）。</summary>
public static class FirewallHelper
{
    public static bool IsAdministrator()
    {
        try
        {
            // Any failure while reading the token or checking the role yields false rather than an
            // exception.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>放行 TCP 直连端口与 UDP 发现端口的入站规则（先删同名旧规则，避免重复）。用户拒绝提权或失败时返回 false。</summary>
    public static bool AddFirewallRulesElevated(int tcpPort, int discoveryPort)
    {
        const string tcpRule = "CyviVia Host TCP";
        const string udpRule = "CyviVia Host Discovery UDP";
        // In cmd, && binds tighter than &, so the deletes always run even when no old rule exists.
        // If the TCP add fails, the UDP add is skipped, and that failure becomes the exit code.
        var script =
            $"netsh advfirewall firewall delete rule name=\"{tcpRule}\" & " +
            $"netsh advfirewall firewall delete rule name=\"{udpRule}\" & " +
            $"netsh advfirewall firewall add rule name=\"{tcpRule}\" dir=in action=allow protocol=TCP localport={tcpPort} profile=any && " +
            $"netsh advfirewall firewall add rule name=\"{udpRule}\" dir=in action=allow protocol=UDP localport={discoveryPort} profile=any";
        return RunElevatedCmd(script, 30000);
    }

    /// <summary>以管理员身份（UAC runas）运行一段 cmd 命令并等待结束；退出码 0 为成功。</summary>
    internal static bool RunElevatedCmd(string commandLine, int timeoutMs)
    {
        try
        {
            // The runas verb only takes effect with UseShellExecute, which is what raises the UAC
            // prompt.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = "/c " + commandLine,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // A timeout returns false without ending the elevated process.
            if (p == null || !p.WaitForExit(timeoutMs)) return false;
            return p.ExitCode == 0;
        }
        catch
        {
            // 用户在 UAC 中取消（Win32Exception 1223）或系统不支持
            return false;
        }
    }
}
