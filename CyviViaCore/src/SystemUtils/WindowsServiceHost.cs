using System.Runtime.InteropServices;
using System.ServiceProcess;
using static CyviVia.Core.SystemUtils.DesktopSwitchHelper;

namespace CyviVia.Core.SystemUtils;

/// <summary>
/// `--service`：以 LocalSystem 运行的 Windows 服务。它在当前活动控制台会话里（登录界面 / 锁屏前也在）
/// 以 SYSTEM 身份启动后台代理 `--agent`，代理退出或控制台会话切换时重新启动。
/// </summary>
public static class WindowsServiceHost
{
    public const string ServiceName = "CyviViaHostService";

    public static void RunAsWindowsService()
    {
        try
        {
            ServiceBase.Run(new AgentKeeperService());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("CyviVia 服务启动失败: " + ex.Message);
        }
    }

    private sealed class AgentKeeperService : ServiceBase
    {
        private CancellationTokenSource? _cts;
        private Thread? _worker;

        public AgentKeeperService()
        {
            ServiceName = WindowsServiceHost.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _worker = new Thread(() => KeepAgentAlive(ct)) { IsBackground = true, Name = "CyviVia AgentKeeper" };
            _worker.Start();
        }

        protected override void OnStop()
        {
            try { _cts?.Cancel(); } catch { }
            _worker?.Join(5000);
        }

        protected override void OnShutdown() => OnStop();
    }

    private static void KeepAgentAlive(CancellationToken ct)
    {
        string exe = Environment.ProcessPath ?? "";
        nint process = 0;
        uint session = NoSession;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                uint active = WTSGetActiveConsoleSessionId();
                if (process != 0 && (WaitForSingleObject(process, 0) == WAIT_OBJECT_0 || active != session))
                {
                    // 代理已退出，或控制台切到了别的会话：结束旧代理，在活动会话里重启
                    TerminateProcess(process, 0);
                    CloseHandle(process);
                    process = 0;
                }
                if (process == 0 && active != NoSession)
                {
                    process = LaunchInSession(exe, "--agent", active);
                    session = active;
                }
                ct.WaitHandle.WaitOne(2000);
            }
        }
        catch { }
        finally
        {
            if (process != 0)
            {
                TerminateProcess(process, 0);
                CloseHandle(process);
            }
        }
    }

    /// <summary>复制服务自身（SYSTEM）的令牌、改到目标会话，在 winsta0\default 上启动；返回进程句柄，失败为 0。</summary>
    private static nint LaunchInSession(string exe, string arguments, uint sessionId)
    {
        nint token = 0, primary = 0;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out token)) return 0;
            if (!DuplicateTokenEx(token, TOKEN_ALL_ACCESS, 0, SecurityImpersonation, TokenPrimary, out primary)) return 0;
            if (!SetTokenInformation(primary, TokenSessionId, ref sessionId, sizeof(uint))) return 0;

            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            var cmd = new System.Text.StringBuilder($"\"{exe}\" {arguments}");
            if (!CreateProcessAsUserW(primary, exe, cmd, 0, 0, false, CREATE_NO_WINDOW, 0, Path.GetDirectoryName(exe), ref si, out var pi))
                return 0;
            CloseHandle(pi.hThread);
            return pi.hProcess;
        }
        finally
        {
            if (primary != 0) CloseHandle(primary);
            if (token != 0) CloseHandle(token);
        }
    }

    private const uint NoSession = 0xFFFFFFFF;
    private const int TokenSessionId = 12;

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int infoClass, ref uint info, int length);
}
