/*
 * Gathers what the host machine can offer for streaming into a HostCapabilitiesDto. It reads GPU
 * names from DXGI and finds the largest resolution and highest refresh rate across the given
 * display list and the desktop-attached devices. It also reports whether virtual display, virtual
 * audio and virtual gamepad drivers appear to be present. Separately it lists known recording or
 * streaming programs that are running, and it can switch Windows to the extended display topology.
 * Each probe catches its own exceptions, so one failing source leaves its default value instead of
 * aborting the whole result.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyviVia.Core.Protocol;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Vortice.DXGI;

namespace CyviVia.Core.SystemUtils;

/// <summary>被控端硬件能力探测：显卡、显示器、虚拟显示器 / 声卡 / 手柄驱动、后台占用编码器的程序。</summary>
public static class HardwareCapabilityProbe
{
    /// <summary>
    /// Both keyword lists are matched case-insensitively as substrings, so any device or endpoint
    /// name containing one of these words counts.
    /// </summary>
    private static readonly string[] VirtualDisplayKeywords = { "virtual", "iddsample", "usbmmidd", "parsec", "mtt" };
    private static readonly string[] VirtualAudioKeywords = { "virtual", "cable", "vb-audio", "voicemeeter" };

    /// <summary>进程名（不含 .exe）→ 占用硬件编码器的后台录制 / 串流程序。</summary>
    private static readonly (string Process, string Label)[] KnownEncoderProcesses =
    {
        ("obs64", "OBS Studio"), ("obs32", "OBS Studio"), ("NVIDIA Share", "NVIDIA ShadowPlay"),
        ("AMDRSServ", "AMD ReLive"), ("bdcam", "Bandicam"), ("XSplit.Core", "XSplit"),
        ("Streamlabs OBS", "Streamlabs"), ("sunshine", "Sunshine"), ("parsecd", "Parsec"),
        ("GameBarFTServer", "Xbox Game Bar 录制")
    };

    public static HostCapabilitiesDto Probe(List<DisplayInfoDto> displays)
    {
        var gpus = EnumerateHardwareGpus();
        int maxW = 0, maxH = 0;
        foreach (var d in displays ?? new List<DisplayInfoDto>())
        {
            // Displays are compared by pixel area in long arithmetic so the product cannot
            // overflow int. For example, 1920x1200 (2,304,000) beats 2560x800 (2,048,000).
            if ((long)d.Width * d.Height > (long)maxW * maxH) { maxW = d.Width; maxH = d.Height; }
        }

        int maxHz = 0;
        var virtualDrivers = new List<string>();
        try
        {
            var dev = DisplayNative.NewDisplayDevice();
            // The structure is reset before each call, and enumeration stops when
            // EnumDisplayDevices returns false for the next index.
            for (uint i = 0; DisplayNative.EnumDisplayDevices(null, i, ref dev, 0); i++, dev = DisplayNative.NewDisplayDevice())
            {
                var name = dev.DeviceString ?? "";
                // Virtual drivers are collected from every device, including ones not attached to
                // the desktop, because the attached-only filter comes after this check.
                if (VirtualDisplayKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)) && !virtualDrivers.Contains(name))
                    virtualDrivers.Add(name);
                if ((dev.StateFlags & DisplayNative.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
                var mode = DisplayNative.NewDevMode();
                if (DisplayNative.EnumDisplaySettings(dev.DeviceName, DisplayNative.ENUM_CURRENT_SETTINGS, ref mode))
                {
                    maxHz = Math.Max(maxHz, mode.dmDisplayFrequency);
                    if ((long)mode.dmPelsWidth * mode.dmPelsHeight > (long)maxW * maxH) { maxW = mode.dmPelsWidth; maxH = mode.dmPelsHeight; }
                }
            }
        }
        catch { }
        if (maxHz <= 1) maxHz = 60; // 0/1 = 硬件默认刷新率

        return new HostCapabilitiesDto
        {
            GpuName = gpus.FirstOrDefault() ?? "未知显卡",
            MaxMonitorWidth = maxW,
            MaxMonitorHeight = maxH,
            SupportedFpsTiers = new[] { 30, 60, 90, 120, 144 }.Where(f => f <= Math.Max(60, maxHz)).ToList(),
            MaxRefreshHz = maxHz,
            HasVirtualAudioDevice = HasVirtualAudioDevice(),
            MacAddress = NetworkHelper.GetPrimaryPhysicalMacAddress(null),
            HasVirtualGamepadDriver = HasViGEmBus(),
            HasVirtualDisplayDriver = virtualDrivers.Count > 0,
            VirtualDisplayDrivers = virtualDrivers,
            Supports4K = maxW >= 3840 && maxH >= 2160
        };
    }

    /// <summary>硬件显卡名称（DXGI 枚举，跳过软件适配器与 Microsoft Basic Render Driver）。</summary>
    public static List<string> EnumerateHardwareGpus()
    {
        var result = new List<string>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint index = 0; factory.EnumAdapters1(index, out IDXGIAdapter1 adapter).Success; index++)
            {
                using (adapter)
                {
                    var desc = adapter.Description1;
                    // Software adapters and vendor id 0x1414 are skipped, and trimmed names are
                    // deduplicated so identical cards appear once.
                    if ((desc.Flags & AdapterFlags.Software) != 0 || desc.VendorId == 0x1414) continue;
                    var name = desc.Description.Trim();
                    if (name.Length > 0 && !result.Contains(name)) result.Add(name);
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>正在运行、可能占用显卡硬件编码器的录制 / 串流程序。</summary>
    public static List<string> DetectActiveBackgroundEncoders()
    {
        var result = new List<string>();
        foreach (var (process, label) in KnownEncoderProcesses)
        {
            try
            {
                // Each name gets its own try, so a lookup failure hides no other entry. Labels are
                // deduplicated, so obs64 and obs32 running together yield one OBS Studio entry.
                var found = Process.GetProcessesByName(process);
                if (found.Length > 0 && !result.Contains(label)) result.Add(label);
                // The returned Process objects are disposed at once; only the label is kept.
                foreach (var p in found) p.Dispose();
            }
            catch { }
        }
        return result;
    }

    /// <summary>切换到 Windows“扩展这些显示器”拓扑（等同 Win+P → 扩展）。</summary>
    public static void SwitchToExtendedDisplayTopology()
    {
        const uint SDC_TOPOLOGY_EXTEND = 0x4, SDC_APPLY = 0x80;
        // With no path or mode arrays, the topology flag makes Windows apply its stored extended
        // layout. The return code is ignored.
        try { SetDisplayConfig(0, 0, 0, 0, SDC_APPLY | SDC_TOPOLOGY_EXTEND); } catch { }
    }

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint numPathArrayElements, nint pathArray, uint numModeInfoArrayElements, nint modeInfoArray, uint flags);

    private static bool HasViGEmBus()
    {
        try
        {
            // The gamepad driver counts as installed when its service key exists under HKLM;
            // whether it is running is not checked.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ViGEmBus");
            return key != null;
        }
        catch { return false; }
    }

    private static bool HasVirtualAudioDevice()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only active playback endpoints are examined, and the first name matching a keyword
            // returns true.
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                using (device)
                {
                    if (VirtualAudioKeywords.Any(k => device.FriendlyName.Contains(k, StringComparison.OrdinalIgnoreCase))) return true;
                }
            }
        }
        catch { }
        return false;
    }
}
