using System.Runtime.InteropServices;

namespace CyviVia.Core.SystemUtils;

/// <summary>被控端实时性优化（进程优先级、关闭 EcoQoS 节流）与防休眠。</summary>
public static class SystemPerformanceHelper
{
    private const uint HIGH_PRIORITY_CLASS = 0x80;
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;

    private static readonly object PowerGate = new();
    private static nint _powerRequest;
    private static bool _systemRequired;
    private static bool _displayRequired;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct REASON_CONTEXT
    {
        public uint Version;
        public uint Flags;
        public string SimpleReasonString;
    }

    private enum POWER_REQUEST_TYPE { PowerRequestDisplayRequired = 0, PowerRequestSystemRequired = 1 }

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetPriorityClass(nint hProcess, uint priorityClass);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint hProcess, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint PowerCreateRequest(ref REASON_CONTEXT context);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PowerSetRequest(nint h, POWER_REQUEST_TYPE type);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool PowerClearRequest(nint h, POWER_REQUEST_TYPE type);

    /// <summary>进程提到高优先级，并关闭 Windows 11 的后台执行速度节流（EcoQoS），避免采集/编码被降频。</summary>
    public static void ApplyHostRealtimeOptimizations()
    {
        try { SetPriorityClass(GetCurrentProcess(), HIGH_PRIORITY_CLASS); } catch { }
        try
        {
            var state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = 1,
                ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = 0
            };
            SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        }
        catch { }
    }

    /// <summary>
    /// 防止系统休眠（keepDisplayOn 时也保持屏幕常亮）。用进程级电源请求而非 SetThreadExecutionState，
    /// 所以从任意线程开关都生效。
    /// </summary>
    public static void SetPreventSleep(bool preventSleep, bool keepDisplayOn = false)
    {
        lock (PowerGate)
        {
            try
            {
                if (_powerRequest == 0)
                {
                    var ctx = new REASON_CONTEXT { Version = 0, Flags = 1, SimpleReasonString = "CyviVia 远程桌面被控端在线" };
                    var h = PowerCreateRequest(ref ctx);
                    if (h == 0 || h == -1) return;
                    _powerRequest = h;
                }
                _systemRequired = Apply(POWER_REQUEST_TYPE.PowerRequestSystemRequired, _systemRequired, preventSleep);
                _displayRequired = Apply(POWER_REQUEST_TYPE.PowerRequestDisplayRequired, _displayRequired, preventSleep && keepDisplayOn);
            }
            catch { }
        }
    }

    private static bool Apply(POWER_REQUEST_TYPE type, bool current, bool wanted)
    {
        if (wanted == current) return current;
        bool ok = wanted ? PowerSetRequest(_powerRequest, type) : PowerClearRequest(_powerRequest, type);
        return ok ? wanted : current;
    }
}
