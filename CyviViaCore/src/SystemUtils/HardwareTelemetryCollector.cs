/*
 * Fills one HardwareTelemetryDto per CollectSample call by running five samplers in a fixed order,
 * each inside its own catch so a failing source leaves only its own fields untouched. Native
 * resources (the PDH query, the ADL library and context, the NVML library and device handle) are
 * opened lazily on first use and kept in fields across calls, each behind a one-shot "attempted"
 * flag so a missing driver is probed only once. Later samplers read what earlier ones wrote: the
 * vendor probes fill GPU load only when the PDH sampler left it negative, and the thermal reader
 * reuses the data collected by the GPU sampler's PDH query. One lock guards all of this state and
 * is shared with Dispose, which releases the native resources in dependency order.
 */
using System.IO;
using System.Runtime.InteropServices;
using CyviVia.Core.Protocol;
using Vortice.DXGI;

namespace CyviVia.Core.SystemUtils;

/// <summary>
/// EN : Collects CPU, RAM, VRAM and GPU metrics without heavyweight WMI/LibreHardwareMonitor.
///      GPU load prefers PDH engtype_3D when exposed; otherwise AMD ADL / NVIDIA NVML vendor probes
///      when the vendor DLL is present. CPU core temperature uses PDH thermal zone when available.
/// JP : WMI / LibreHardwareMonitor を使わず CPU・RAM・VRAM・GPU メトリクスを収集する。
///      GPU Load は PDH の engtype_3D を優先し、未公開環境では AMD ADL / NVIDIA NVML の
///      ベンダー DLL プローブで補う。CPU コア温度は PDH サーマルゾーンを利用する。
/// </summary>
public sealed class HardwareTelemetryCollector : IDisposable
{
    /// <summary>
    /// Held for the whole of CollectSample and Dispose, so a sample never runs against handles that
    /// Dispose is releasing and the lazy-initialization fields are never raced.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set once by Dispose; afterwards CollectSample returns a fresh DTO without touching any
    /// native handle.
    /// </summary>
    private bool _disposed;

    // CPU (kernel32 GetSystemTimes) / EN : CPU load sampler state.
    // JP : CPU 負荷サンプラー状態。
    private ulong _prevIdle;
    /// <summary>
    /// Cumulative idle, kernel and user times from the previous GetSystemTimes call, in
    /// 100-nanosecond FILETIME ticks; each sample subtracts them to get the interval since the last
    /// call.
    /// </summary>
    private ulong _prevKernel;
    private ulong _prevUser;
    /// <summary>
    /// False until the first successful GetSystemTimes call, so the first sample only records
    /// totals and reports no CPU usage, because usage needs the difference between two readings.
    /// </summary>
    private bool _hasCpuBaseline;

    // PDH GPU 3D + CPU thermal zone / EN : PDH query handles.
    // JP : PDH クエリハンドル。
    private IntPtr _pdhQuery = IntPtr.Zero;
    /// <summary>
    /// Both counters belong to _pdhQuery, so closing that query in Dispose is their only release
    /// step.
    /// </summary>
    private IntPtr _pdhGpu3dCounter = IntPtr.Zero;
    private IntPtr _pdhThermalCounter = IntPtr.Zero;
    /// <summary>
    /// _pdhInitAttempted is set before any PDH call so a failed setup is not retried on every
    /// sample; _pdhReady is true only when the query opened and the GPU counter was added.
    /// </summary>
    private bool _pdhInitAttempted;
    private bool _pdhReady;

    // AMD ADL (atiadlxx.dll) / EN : vendor GPU probe state.
    // JP : ベンダー GPU プローブ状態。
    private bool _adlInitAttempted;
    /// <summary>
    /// _adlReady becomes true only once an adapter index has been chosen; _adlContext is the handle
    /// every ADL2 call below takes as its first argument.
    /// </summary>
    private bool _adlReady;
    private IntPtr _adlDll = IntPtr.Zero;
    private IntPtr _adlContext = IntPtr.Zero;
    /// <summary>
    /// Negative means no adapter chosen, and SampleVendorGpu then treats ADL as unusable.
    /// </summary>
    private int _adlPrimaryAdapterIndex = -1;

    // NVIDIA NVML (nvml.dll) / EN : vendor GPU probe state.
    // JP : ベンダー GPU プローブ状態。
    private bool _nvmlInitAttempted;
    /// <summary>
    /// _nvmlReady is set only after init succeeded and a handle for device index 0 was obtained;
    /// _nvmlDevice is that handle, passed to every NVML query.
    /// </summary>
    private bool _nvmlReady;
    private IntPtr _nvmlDll = IntPtr.Zero;
    private IntPtr _nvmlDevice = IntPtr.Zero;

    // EN : Pinned delegate for ADL malloc callback — MUST be a field (or stored)
    //      so the GC does not move/collect the underlying unmanaged stub.
    // JP : ADL malloc コールバック用のピン留めデリゲート。アンマネージドスタブが
    //      GC で移動・回収されないようフィールドに保持する。
    private AdlMallocDelegate? _adlMallocPin;
    /// <summary>
    /// Exports resolved from the loaded vendor libraries; optional ones stay null when the driver
    /// lacks them, and every caller tests for null before invoking.
    /// </summary>
    private Adl2DestroyDelegate? _adl2Destroy;
    private Adl2QueryPmLogDelegate? _adl2QueryPmLog;
    private Adl2OdnPerfStatusDelegate? _adl2OdnPerf;
    private Adl2OdnTempDelegate? _adl2OdnTemp;
    private Adl2Od6PowerDelegate? _adl2Od6Power;
    private NvmlShutdownDelegate? _nvmlShutdown;
    private NvmlGetUtilDelegate? _nvmlGetUtil;
    private NvmlGetPowerDelegate? _nvmlGetPower;
    private NvmlGetTempDelegate? _nvmlGetTemp;
    private NvmlGetClockDelegate? _nvmlGetClock;

    /// <summary>
    /// Format flag telling PDH to fill the doubleValue member of each counter value.
    /// </summary>
    private const uint PDH_FMT_DOUBLE = 0x00000200;
    /// <summary>
    /// Status PDH returns when the supplied buffer is too small; the size-query calls below expect
    /// it and treat any other result as "no data".
    /// </summary>
    private const uint PDH_MORE_DATA = 0x800007D2;
    /// <summary>
    /// Collects a single telemetry snapshot. Individual sensor failures are
    /// swallowed so a partial snapshot is always returned. The collector
    /// remains usable for subsequent calls after a failure.
    /// 単一のテレメトリスナップショットを収集する。個別のセンサー失敗は抑制し、
    /// 常に部分的なスナップショットを返す。失敗後も次回呼び出しで継続使用可能。
    /// </summary>
    public HardwareTelemetryDto CollectSample()
    {
        // Because the lock spans the whole sample, the one-time initialization inside the samplers
        // runs at most once even when several threads sample together.
        lock (_sync)
        {
            var dto = new HardwareTelemetryDto();
            // After Dispose no sampler runs, so every field keeps the value the DTO starts with.
            if (_disposed)
            {
                return dto;
            }

            // An exception thrown partway through a sampler still keeps whatever fields it wrote
            // before throwing, and the following samplers still run.
            try
            {
                SampleCpuAndRam(dto);
            }
            catch
            {
                // Keep -1 defaults for CPU/RAM fields only.
            }

            try
            {
                SampleDxgiVram(dto);
            }
            catch
            {
                // VRAM fallback left at defaults.
            }

            try
            {
                SamplePdhGpu3d(dto);
            }
            catch
            {
                // GPU 3D fallback left at -1.
            }

            // Must run after SamplePdhGpu3d: the vendor probes fill Gpu3dUsagePct only while it is
            // still negative, so PDH's engine sum takes precedence.
            try
            {
                SampleVendorGpu(dto);
            }
            catch
            {
                // Vendor sensors must never break core telemetry.
            }

            // Must run after SamplePdhGpu3d, whose PdhCollectQueryData call refreshes the thermal
            // counter that this sampler only formats.
            try
            {
                SampleOptionalCpuSensors(dto);
            }
            catch
            {
                // Optional sensors must never break core telemetry.
            }

            return dto;
        }
    }

    private void SampleCpuAndRam(HardwareTelemetryDto dto)
    {
        // GetSystemTimes returns totals since boot; when it fails the baseline is not advanced, so
        // the next success is compared against the last good reading.
        if (GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime))
        {
            ulong idle = ToUInt64(idleTime);
            ulong kernel = ToUInt64(kernelTime);
            ulong user = ToUInt64(userTime);

            if (_hasCpuBaseline)
            {
                // Example: deltaIdle 600, deltaKernel 800 and deltaUser 200 give busy 1000 and
                // usage (1000 − 600) / 1000 × 100 = 40%.
                ulong deltaIdle = idle - _prevIdle;
                ulong deltaKernel = kernel - _prevKernel;
                ulong deltaUser = user - _prevUser;
                // EN : GetSystemTimes reports kernel time inclusive of idle.
                // JP : GetSystemTimes の kernel 時間は idle を含む。
                ulong busy = deltaKernel + deltaUser;

                // Zero busy means no ticks elapsed between two calls, which would divide by zero;
                // CPU usage is then left unset for this sample.
                if (busy > 0)
                {
                    double usage = (busy - deltaIdle) / (double)busy * 100.0;
                    dto.CpuUsagePct = (int)Math.Round(Math.Clamp(usage, 0.0, 100.0));
                }
            }

            // The baseline advances even when no usage was reported, so each sample measures only
            // the interval since the previous call.
            _prevIdle = idle;
            _prevKernel = kernel;
            _prevUser = user;
            _hasCpuBaseline = true;
        }

        // EN : Instantaneous max frequency across logical processors (current MHz).
        // JP : 論理プロセッサ群の現在周波数(MHz)の最大値。
        try
        {
            // One entry per logical processor is requested; clamping to 1..256 keeps the buffer
            // size positive and bounded.
            int logical = Math.Clamp(Environment.ProcessorCount, 1, 256);
            // Six uint fields make each entry 24 bytes, so 8 logical processors need a 192-byte
            // buffer.
            int entrySize = Marshal.SizeOf<PROCESSOR_POWER_INFORMATION>();
            int bufferSize = logical * entrySize;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                int status = CallNtPowerInformation(
                    PROCESSOR_INFORMATION_CLASS,
                    IntPtr.Zero,
                    0,
                    buffer,
                    (uint)bufferSize);
                // Only a zero status is accepted; otherwise the buffer contents are ignored and
                // the clock stays unset.
                if (status == 0)
                {
                    uint maxMhz = 0;
                    // The highest CurrentMhz wins, so one boosted core sets the reported clock;
                    // entries of 3600 and 4234 MHz yield 4234, stored as Math.Round(4.234, 2) =
                    // 4.23 GHz.
                    for (int i = 0; i < logical; i++)
                    {
                        IntPtr entry = IntPtr.Add(buffer, i * entrySize);
                        var info = Marshal.PtrToStructure<PROCESSOR_POWER_INFORMATION>(entry);
                        if (info.CurrentMhz > maxMhz)
                        {
                            maxMhz = info.CurrentMhz;
                        }
                    }

                    if (maxMhz > 0)
                    {
                        // EN : Return instantaneous "current" frequency so it can rise/fall with load.
                        //      MaxMhz(nominal) stays constant and masked actual clock changes.
                        // JP : Nominal(MaxMhz)は固定なので、現在値(CurrentMhz)を返して
                        //      負荷に応じて周波数が上下するようにする。
                        dto.CpuClockGhz = (float)Math.Round(maxMhz / 1000.0, 2);
                    }
                }
            }
            finally
            {
                // Freed in finally so the unmanaged buffer is released even if reading an entry
                // throws.
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            // Clock remains unreported.
        }

        // dwLength must hold the struct size before GlobalMemoryStatusEx is called, or the call
        // fails.
        var mem = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>(),
        };

        // A zero total would make every figure below meaningless, so nothing is written then.
        if (GlobalMemoryStatusEx(ref mem) && mem.ullTotalPhys > 0)
        {
            // Binary gigabytes: 17,179,869,184 bytes is 16.0, and with 5.5 GiB available the used
            // figure is 16 − 5.5 = 10.5.
            double totalGb = mem.ullTotalPhys / (1024.0 * 1024.0 * 1024.0);
            double usedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / (1024.0 * 1024.0 * 1024.0);
            dto.RamTotalGb = (float)Math.Round(totalGb, 1);
            dto.RamUsedGb = (float)Math.Round(usedGb, 1);
            // dwMemoryLoad is the percentage Windows reports itself, not derived from the GB
            // figures above, so it can differ slightly from used divided by total.
            dto.RamUsagePct = (int)Math.Clamp(mem.dwMemoryLoad, 0u, 100u);
        }
    }

    /// <summary>
    /// EN : Adapter VRAM via DXGI QueryVideoMemoryInfo — software adapters are skipped and the
    ///      hardware adapter with the largest DedicatedVideoMemory is reported.
    /// JP : DXGI QueryVideoMemoryInfo による VRAM 値。ソフトウェアアダプターは除外し、
    ///      専用 VRAM が最大のハードウェアアダプターを報告する。
    /// </summary>
    private void SampleDxgiVram(HardwareTelemetryDto dto)
    {
        try
        {
            // A new factory per sample, released when the method returns; adapters are enumerated
            // afresh each time.
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory4>();
            ulong bestDedicated = 0;
            int vramUsedMb = -1;
            int vramTotalMb = -1;
            string gpuName = "";

            // No upper bound: enumeration stops at the first index EnumAdapters1 rejects, which is
            // how DXGI signals the end of the list.
            for (uint index = 0; ; index++)
            {
                var hr = factory.EnumAdapters1(index, out IDXGIAdapter1 adapter);
                if (hr.Failure)
                {
                    break;
                }

                using (adapter)
                {
                    AdapterDescription1 desc = adapter.Description1;
                    // Adapters flagged Software are skipped, so a machine with only software
                    // rendering reports no VRAM at all.
                    if ((desc.Flags & AdapterFlags.Software) != 0)
                    {
                        continue;
                    }

                    ulong dedicated = desc.DedicatedVideoMemory;

                    // Once an adapter has been recorded, any with less dedicated memory is
                    // skipped; an equal amount is not, so on a tie the later adapter replaces the
                    // earlier one.
                    if (dedicated < bestDedicated && vramTotalMb > 0)
                    {
                        continue;
                    }

                    // Adapters lacking IDXGIAdapter3 are skipped without changing bestDedicated;
                    // both interfaces are released at the end of each iteration's block.
                    using var adapter3 = adapter.QueryInterfaceOrNull<IDXGIAdapter3>();
                    if (adapter3 == null)
                    {
                        continue;
                    }

                    // Asks for node 0's local segment group, whose CurrentUsage becomes the used
                    // figure.
                    QueryVideoMemoryInfo mInfo = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
                    const ulong mb = 1024UL * 1024UL;
                    // Total is the larger of dedicated memory and the OS budget; 8 GiB dedicated
                    // with a 7.5 GiB budget reports 8192 MB, while 128 MiB dedicated with a 4 GiB
                    // budget reports 4096 MB.
                    ulong total = Math.Max(dedicated, mInfo.Budget);

                    bestDedicated = dedicated;
                    // Integer division truncates to whole MB; 1,610,612,735 bytes gives 1535.
                    vramUsedMb = (int)(mInfo.CurrentUsage / mb);
                    vramTotalMb = (int)(total / mb);
                    gpuName = desc.Description?.Trim() ?? "";
                }
            }

            // Fields are written only when some hardware adapter produced a positive total, so a
            // name is never reported without sizes.
            if (vramTotalMb > 0)
            {
                dto.GpuVramUsedMb = Math.Max(0, vramUsedMb);
                dto.GpuVramTotalMb = vramTotalMb;
                dto.GpuName = gpuName;
            }
        }
        catch
        {
            // VRAM remains -1 / empty name when DXGI is unavailable.
        }
    }

    /// <summary>
    /// EN : GPU 3D via PDH \GPU Engine(*engtype_3D*)\Utilization Percentage.
    ///      Sums positive instance values and clamps to 100 (multi-adapter safe).
    /// JP : PDH の \GPU Engine(*engtype_3D*) から 3D 使用率を取得し、
    ///      正のインスタンス値を合算して 0〜100 にクランプする。
    /// </summary>
    private void SamplePdhGpu3d(HardwareTelemetryDto dto)
    {
        // First call only; the flag is set before any PDH call, so a failing or throwing setup is
        // not retried on later samples.
        if (!_pdhInitAttempted)
        {
            _pdhInitAttempted = true;
            try
            {
                uint status = PdhOpenQueryW(null, IntPtr.Zero, out _pdhQuery);
                if (status == 0 && _pdhQuery != IntPtr.Zero)
                {
                    // English counter names keep the path valid on localized Windows; the wildcard
                    // instance matches every GPU engine whose instance name contains engtype_3D.
                    status = PdhAddEnglishCounterW(
                        _pdhQuery,
                        @"\GPU Engine(*engtype_3D*)\Utilization Percentage",
                        IntPtr.Zero,
                        out _pdhGpu3dCounter);

                    if (status == 0)
                    {
                        // EN : Optional CPU thermal zone counter (best effort).
                        // JP : CPU サーマルゾーンカウンター(任意)。
                        _ = PdhAddEnglishCounterW(
                            _pdhQuery,
                            @"\Thermal Zone Information(*)\Temperature",
                            IntPtr.Zero,
                            out _pdhThermalCounter);

                        // Rate counter needs two collects before first read.
                        _ = PdhCollectQueryData(_pdhQuery);
                        // Readiness depends on the GPU counter alone; a thermal counter without it
                        // never enables PDH sampling.
                        _pdhReady = true;
                    }
                }
            }
            catch
            {
                _pdhReady = false;
            }
        }

        if (!_pdhReady || _pdhQuery == IntPtr.Zero || _pdhGpu3dCounter == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // One collect per sample; utilization is a rate over the interval since the previous
            // collect, which for the first sample is the priming collect made during setup.
            if (PdhCollectQueryData(_pdhQuery) != 0)
            {
                return;
            }

            uint bufferSize = 0;
            uint itemCount = 0;
            // Two-call pattern: a null buffer with zero size makes PDH report the byte size and
            // item count it needs.
            uint status = PdhGetFormattedCounterArrayW(
                _pdhGpu3dCounter,
                PDH_FMT_DOUBLE,
                ref bufferSize,
                ref itemCount,
                IntPtr.Zero);

            // Zero items means no engine exposes the counter, and the field stays unset.
            if (status != PDH_MORE_DATA || bufferSize == 0 || itemCount == 0)
            {
                return;
            }

            // The byte size covers the item array plus the instance-name strings the szName
            // pointers refer to, so it exceeds itemCount times the entry size.
            IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                status = PdhGetFormattedCounterArrayW(
                    _pdhGpu3dCounter,
                    PDH_FMT_DOUBLE,
                    ref bufferSize,
                    ref itemCount,
                    buffer);

                if (status == 0)
                {
                    double sum = 0;
                    int entrySize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();

                    // Items are read at the managed struct's size as stride, which must equal the
                    // native item size.
                    for (uint i = 0; i < itemCount; i++)
                    {
                        IntPtr entry = IntPtr.Add(buffer, (int)(i * (uint)entrySize));
                        var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(entry);
                        // Instances with a non-valid status or a NaN value contribute nothing.
                        if (item.FmtValue.CStatus != 0 || double.IsNaN(item.FmtValue.doubleValue))
                        {
                            continue;
                        }

                        // Only positive values add: 30.2, 12.5 and 0 sum to 42.7 and report 43;
                        // busy engines summing past 100 are reported as 100.
                        if (item.FmtValue.doubleValue > 0)
                        {
                            sum += item.FmtValue.doubleValue;
                        }
                    }

                    dto.Gpu3dUsagePct = (int)Math.Round(Math.Clamp(sum, 0.0, 100.0));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            // Keep previous Gpu3dUsagePct.
        }
    }

    /// <summary>
    /// EN : Vendor GPU probe — AMD ADL first (hybrid Intel+AMD laptops), then NVIDIA NVML.
    /// JP : ベンダー GPU プローブ。AMD ADL → NVIDIA NVML の順（Intel+AMD ハイブリッド対応）。
    /// </summary>
    private void SampleVendorGpu(HardwareTelemetryDto dto)
    {
        // ADL readiness is decided on the first call and never changes, so when ADL works NVML is
        // never loaded at all.
        EnsureAdlInitialized();
        if (_adlReady && _adlContext != IntPtr.Zero && _adlPrimaryAdapterIndex >= 0)
        {
            SampleAmdAdl(dto);
            return;
        }

        EnsureNvmlInitialized();
        if (_nvmlReady && _nvmlDevice != IntPtr.Zero)
        {
            SampleNvidiaNvml(dto);
        }
    }

    /// <summary>
    /// EN : Load atiadlxx.dll (AMD ADL2) once, create ADL context, pick an adapter index
    ///      that answers ADL2_New_QueryPMLogData_Get (falls back to first AMD/device 0).
    /// JP : atiadlxx.dll(AMD ADL2) を一度だけ読み込み、ADL コンテキストを生成し、
    ///      ADL2_New_QueryPMLogData_Get が応答する GPU インデックスをプローブで選択する
    ///      (失敗時は AMD/device 0)。
    /// </summary>
    private void EnsureAdlInitialized()
    {
        if (_adlInitAttempted)
        {
            return;
        }

        _adlInitAttempted = true;
        try
        {
            if (!NativeLibrary.TryLoad("atiadlxx.dll", out _adlDll))
            {
                return;
            }

            // These four exports are needed to create a context and choose an adapter; a missing
            // one ends setup with _adlReady false and the library loaded until Dispose.
            if (!TryGetExport<Adl2CreateDelegate>(_adlDll, "ADL2_Main_Control_Create", out var adl2Create) ||
                !TryGetExport<Adl2DestroyDelegate>(_adlDll, "ADL2_Main_Control_Destroy", out _adl2Destroy) ||
                !TryGetExport<Adl2NumAdaptersDelegate>(_adlDll, "ADL2_Adapter_NumberOfAdapters_Get", out var numAdapters) ||
                !TryGetExport<Adl2AdapterInfoDelegate>(_adlDll, "ADL2_Adapter_AdapterInfo_Get", out var adapterInfo))
            {
                return;
            }

            _adlMallocPin = size =>
            {
                return Marshal.AllocHGlobal(size);
            };

            // Passes 1 as enumConnectedAdapters; a nonzero status or a zero context ends setup.
            int createStatus = adl2Create!(_adlMallocPin, 1, out _adlContext);
            if (createStatus != 0 || _adlContext == IntPtr.Zero)
            {
                return;
            }

            // Optional exports may stay null; SampleAmdAdl tests each one, so ADL can be ready
            // with only some sensors available.
            TryGetExport<Adl2QueryPmLogDelegate>(_adlDll, "ADL2_New_QueryPMLogData_Get", out _adl2QueryPmLog);
            TryGetExport<Adl2OdnPerfStatusDelegate>(_adlDll, "ADL2_OverdriveN_PerformanceStatus_Get", out _adl2OdnPerf);
            TryGetExport<Adl2OdnTempDelegate>(_adlDll, "ADL2_OverdriveN_Temperature_Get", out _adl2OdnTemp);
            TryGetExport<Adl2Od6PowerDelegate>(_adlDll, "ADL2_Overdrive6_CurrentPower_Get", out _adl2Od6Power);

            // If the count call fails or reports zero adapters, no index is chosen and ADL stays
            // not ready.
            if (numAdapters!(_adlContext, out int adapterCount) == 0 && adapterCount > 0)
            {
                if (_adl2QueryPmLog != null)
                {
                    // 2052 bytes: the sensor pair area plus the 4-byte header.
                    IntPtr pmBuf = Marshal.AllocHGlobal(Adl2PmSensorBufBytes + 4);
                    try
                    {
                        // At most 16 indices are probed; the first whose PM log query returns 0 is
                        // chosen, using the loop index itself as the ADL adapter index.
                        for (int i = 0; i < Math.Min(adapterCount, 16); i++)
                        {
                            // Zeroed before every probe so a failed call cannot leave values from
                            // an earlier adapter in the buffer.
                            for (int z = 0; z < Adl2PmSensorBufBytes + 4; z++)
                            {
                                Marshal.WriteByte(pmBuf, z, 0);
                            }

                            int pmStatus = _adl2QueryPmLog(_adlContext, i, pmBuf);
                            if (pmStatus == 0)
                            {
                                _adlPrimaryAdapterIndex = i;
                                break;
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pmBuf);
                    }
                }

                // Fallback when the PM log export is missing or no probed index answered.
                if (_adlPrimaryAdapterIndex < 0)
                {
                    int structSize = Marshal.SizeOf<AdlAdapterInfo>();
                    // The buffer holds adapterCount entries at the managed struct stride, and the
                    // same byte count is passed to ADL as the input size.
                    IntPtr infoBuf = Marshal.AllocHGlobal(adapterCount * structSize);
                    try
                    {
                        if (adapterInfo!(_adlContext, infoBuf, adapterCount * structSize) == 0)
                        {
                            for (int i = 0; i < adapterCount; i++)
                            {
                                AdlAdapterInfo info = Marshal.PtrToStructure<AdlAdapterInfo>(IntPtr.Add(infoBuf, i * structSize));
                                // The vendor ID is compared with both the decimal and the hex form
                                // of the same digits; the chosen index is the entry's own
                                // AdapterIndex field, not its position in the array.
                                if (info.Present != 0 && (info.VendorID == 1002 || info.VendorID == 0x1002))
                                {
                                    _adlPrimaryAdapterIndex = info.AdapterIndex;
                                    break;
                                }
                            }

                            // With no match, the first entry's AdapterIndex is taken whatever its
                            // vendor, so any successful enumeration yields an index.
                            if (_adlPrimaryAdapterIndex < 0)
                            {
                                AdlAdapterInfo first = Marshal.PtrToStructure<AdlAdapterInfo>(infoBuf);
                                _adlPrimaryAdapterIndex = first.AdapterIndex;
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(infoBuf);
                    }
                }
            }

            // Ready exactly when either path chose an index.
            _adlReady = _adlPrimaryAdapterIndex >= 0;
        }
        catch
        {
            _adlReady = false;
        }
    }

    /// <summary>EN : Query GFX clock / temp / power / usage via ADL2_New_QueryPMLogData_Get (ASIC-dependent).
    /// JP : ADL2_New_QueryPMLogData_Get で GFX クロック/温度/電力/使用率を取得（ASIC 依存）。</summary>
    private void SampleAmdAdl(HardwareTelemetryDto dto)
    {
        // The PM log can supply clock, temperature, load and power in one call; the OverdriveN and
        // Overdrive6 calls below only fill what is still unset.
        if (_adl2QueryPmLog != null)
        {
            IntPtr pmBuf = Marshal.AllocHGlobal(Adl2PmSensorBufBytes + 4);
            try
            {
                // Zeroing means a slot the driver does not write reads as status 0 and is ignored.
                for (int z = 0; z < Adl2PmSensorBufBytes + 4; z++)
                {
                    Marshal.WriteByte(pmBuf, z, 0);
                }

                int pmStatus = _adl2QueryPmLog(_adlContext, _adlPrimaryAdapterIndex, pmBuf);
                if (pmStatus == 0)
                {
                    int val;
                    // A sensor counts only when its slot status is nonzero and its value is in
                    // range; the clock must be positive.
                    if (Adl2PmTry(Adl2PmGfxClockMhz, pmBuf, out val) != 0 && val > 0)
                    {
                        dto.GpuClockMhz = val;
                    }

                    // Tried in the order edge, hotspot, memory, and the first reading in 1..149
                    // wins; an edge slot of 0 with a hotspot of 71 reports 71.
                    if (Adl2PmTry(Adl2PmTemperatureEdge, pmBuf, out val) != 0 && val > 0 && val < 150)
                    {
                        dto.GpuTempC = val;
                    }
                    else if (Adl2PmTry(Adl2PmTemperatureHotspot, pmBuf, out val) != 0 && val > 0 && val < 150)
                    {
                        dto.GpuTempC = val;
                    }
                    else if (Adl2PmTry(Adl2PmTemperatureMem, pmBuf, out val) != 0 && val > 0 && val < 150)
                    {
                        dto.GpuTempC = val;
                    }

                    int load;
                    // Load comes from ADL only when PDH left Gpu3dUsagePct negative, and must be
                    // 0..100.
                    if (dto.Gpu3dUsagePct < 0 && Adl2PmTry(Adl2PmGfxActivity, pmBuf, out load) != 0 && load >= 0 && load <= 100)
                    {
                        dto.Gpu3dUsagePct = load;
                    }

                    int watts;
                    // The max-GPU-power slot is tried before the graphics power slot; values must
                    // be 1..999 and are stored as whole watts.
                    if (Adl2PmTry(Adl2PmMaxGpuPowerW, pmBuf, out watts) != 0 && watts > 0 && watts < 1000)
                    {
                        dto.GpuPowerW = watts;
                    }
                    else if (Adl2PmTry(Adl2PmGfxPowerW, pmBuf, out watts) != 0 && watts > 0 && watts < 1000)
                    {
                        dto.GpuPowerW = watts;
                    }
                }
            }
            catch
            {
                // Keep values already set from DXGI/PDH.
            }
            finally
            {
                Marshal.FreeHGlobal(pmBuf);
            }
        }

        // Fallback edge temperature; integer division drops the fraction, so 45,500 gives 45.
        if (dto.GpuTempC < 0 && _adl2OdnTemp != null)
        {
            try
            {
                if (_adl2OdnTemp(_adlContext, _adlPrimaryAdapterIndex, AdlOdnTempTypeEdge, out int tempMilli) == 0 && tempMilli > 0)
                {
                    dto.GpuTempC = tempMilli / 1000;
                }
            }
            catch
            {
            }
        }

        // Only when the PM log gave no power; a raw reading of 12,800 gives 12800 / 256 = 50.0 W,
        // and 12,900 gives 50.390625, rounded to 50.4 W.
        if (dto.GpuPowerW < 0f && _adl2Od6Power != null)
        {
            try
            {
                // EN : Fixed-point 24.8; /256 gives watts.
                // JP : 固定小数点 24.8 形式 / 256 で W。
                if (_adl2Od6Power(_adlContext, _adlPrimaryAdapterIndex, Od6CurrentGpuPower, out int currentPower) == 0 && currentPower > 0)
                {
                    dto.GpuPowerW = (float)Math.Round(currentPower / 256.0, 1);
                }
            }
            catch
            {
            }
        }

        // Fetched only if load or clock is still missing, and then fills only the missing ones.
        if (dto.Gpu3dUsagePct < 0 || dto.GpuClockMhz <= 0)
        {
            if (_adl2OdnPerf != null)
            {
                try
                {
                    // A zero-initialized struct passed by reference; its field order must match
                    // what the driver writes.
                    var status = new AdlOdnPerformanceStatus();
                    if (_adl2OdnPerf(_adlContext, _adlPrimaryAdapterIndex, ref status) == 0)
                    {
                        if (dto.Gpu3dUsagePct < 0)
                        {
                            int act = status.GpuActivityPercent;
                            if (act >= 0 && act <= 100)
                            {
                                dto.Gpu3dUsagePct = status.GpuActivityPercent;
                            }
                        }

                        if (dto.GpuClockMhz <= 0 && status.CoreClock > 0)
                        {
                            // Integer division by 100, so a CoreClock of 150,000 reports 1500.
                            dto.GpuClockMhz = status.CoreClock / 100;
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// EN : Load nvml.dll and init NVML; resolve GPU index 0.
    /// JP : nvml.dll をロードし NVML を初期化、GPU インデックス 0 のデバイスを解決する。
    /// </summary>
    private void EnsureNvmlInitialized()
    {
        if (_nvmlInitAttempted)
        {
            return;
        }

        _nvmlInitAttempted = true;
        try
        {
            // The copy in the Windows system directory is preferred; only when it is absent is the
            // bare name passed, leaving the search to the default library search order.
            string sysDll = Path.Combine(Environment.SystemDirectory, "nvml.dll");
            string dllPath = File.Exists(sysDll) ? sysDll : "nvml.dll";
            if (!NativeLibrary.TryLoad(dllPath, out _nvmlDll))
            {
                return;
            }

            // Init, shutdown and handle lookup are required; without any of them setup ends with
            // _nvmlReady false.
            if (!TryGetExport<NvmlInitDelegate>(_nvmlDll, "nvmlInit_v2", out var nvmlInit) ||
                !TryGetExport<NvmlShutdownDelegate>(_nvmlDll, "nvmlShutdown", out _nvmlShutdown) ||
                !TryGetExport<NvmlGetHandleDelegate>(_nvmlDll, "nvmlDeviceGetHandleByIndex_v2", out var getHandle))
            {
                return;
            }

            // Any nonzero return from init ends setup.
            if (nvmlInit!() != 0)
            {
                return;
            }

            // Only the GPU at index 0 is ever sampled, regardless of which adapter DXGI chose for
            // the VRAM figures.
            if (getHandle!(0, out _nvmlDevice) != 0 || _nvmlDevice == IntPtr.Zero)
            {
                return;
            }

            // _nvmlReady is set even if all four optional queries are missing, and
            // SampleNvidiaNvml tests each for null.
            TryGetExport<NvmlGetUtilDelegate>(_nvmlDll, "nvmlDeviceGetUtilizationRates", out _nvmlGetUtil);
            TryGetExport<NvmlGetPowerDelegate>(_nvmlDll, "nvmlDeviceGetPowerUsage", out _nvmlGetPower);
            TryGetExport<NvmlGetTempDelegate>(_nvmlDll, "nvmlDeviceGetTemperature", out _nvmlGetTemp);
            TryGetExport<NvmlGetClockDelegate>(_nvmlDll, "nvmlDeviceGetClockInfo", out _nvmlGetClock);

            _nvmlReady = true;
        }
        catch
        {
            _nvmlReady = false;
        }
    }

    /// <summary>EN : Pull utilization / power / temperature / SM clock from NVML.
    /// JP : NVML から使用率/電力/温度/SM クロックを取得する。</summary>
    private void SampleNvidiaNvml(HardwareTelemetryDto dto)
    {
        try
        {
            // Utilization is used only when PDH left the field negative, clamped to 0..100.
            if (dto.Gpu3dUsagePct < 0 && _nvmlGetUtil != null &&
                _nvmlGetUtil(_nvmlDevice, out NvmlUtilization util) == 0)
            {
                dto.Gpu3dUsagePct = (int)Math.Clamp(util.Gpu, 0u, 100u);
            }

            // Power is overwritten whenever NVML reports a positive value; 85,432 becomes
            // Math.Round(85.432, 1) = 85.4 W.
            if (_nvmlGetPower != null &&
                _nvmlGetPower(_nvmlDevice, out uint milliWatts) == 0 && milliWatts > 0)
            {
                dto.GpuPowerW = (float)Math.Round(milliWatts / 1000.0, 1);
            }

            // Temperatures outside 1..149 are ignored, the same range as the ADL path.
            if (_nvmlGetTemp != null &&
                _nvmlGetTemp(_nvmlDevice, NvmlTemperatureGpuSensor, out uint tempC) == 0 &&
                tempC > 0u && tempC < 150u)
            {
                dto.GpuTempC = (int)tempC;
            }

            // Any positive graphics clock in MHz is accepted.
            if (_nvmlGetClock != null &&
                _nvmlGetClock(_nvmlDevice, NvmlClockTypeGraphics, out uint clockMhz) == 0 &&
                clockMhz > 0u)
            {
                dto.GpuClockMhz = (int)clockMhz;
            }
        }
        catch
        {
            // Keep -1 defaults.
        }
    }

    /// <summary>
    /// EN : CPU temperature from the PDH thermal zone counter (Kelvin → °C);
    ///      the highest plausible zone reading is reported.
    /// JP : PDH サーマルゾーンカウンターから CPU 温度を取得する (ケルビン → ℃)。
    ///      妥当な範囲のゾーン値のうち最大値を報告する。
    /// </summary>
    private void SampleOptionalCpuSensors(HardwareTelemetryDto dto)
    {
        // Needs both a ready query and a thermal counter; no collect happens here, so the values
        // are those gathered by SamplePdhGpu3d earlier in the same sample.
        if (_pdhReady && _pdhThermalCounter != IntPtr.Zero)
        {
            try
            {
                uint size = 0;
                uint count = 0;
                // Same two-call size pattern as the GPU counter.
                uint st = PdhGetFormattedCounterArrayW(_pdhThermalCounter, PDH_FMT_DOUBLE, ref size, ref count, IntPtr.Zero);
                if (st == PDH_MORE_DATA && size > 0 && count > 0)
                {
                    IntPtr buf = Marshal.AllocHGlobal((int)size);
                    try
                    {
                        st = PdhGetFormattedCounterArrayW(_pdhThermalCounter, PDH_FMT_DOUBLE, ref size, ref count, buf);
                        if (st == 0)
                        {
                            double bestC = -1;
                            int entrySize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
                            for (uint i = 0; i < count; i++)
                            {
                                IntPtr entry = IntPtr.Add(buf, (int)(i * (uint)entrySize));
                                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(entry);
                                if (item.FmtValue.CStatus != 0)
                                {
                                    continue;
                                }
                                double kelvin = item.FmtValue.doubleValue;
                                // Readings are taken as Kelvin and must lie strictly between
                                // 273.15 and 400, that is above 0 °C and below 126.85 °C.
                                if (kelvin <= 273.15 || kelvin >= 400.0)
                                {
                                    continue;
                                }
                                double c = kelvin - 273.15;
                                // The hottest zone below 120 °C wins; zones at 318.15 K and 331.15
                                // K give 45 and 58, and 58 is kept.
                                if (c > bestC && c < 120.0)
                                {
                                    bestC = c;
                                }
                            }

                            // Below 15 °C, including the initial -1 when no zone qualified,
                            // nothing is written.
                            if (bestC >= 15.0)
                            {
                                dto.CpuTempC = (int)Math.Round(bestC);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buf);
                    }
                }
            }
            catch
            {
                // Optional only.
            }
        }
    }

    /// <summary>
    /// Returns false with fn null when the export is absent or its address is zero; callers
    /// treating an export as optional ignore the result and test the field for null instead.
    /// </summary>
    private static bool TryGetExport<T>(IntPtr dll, string name, out T? fn) where T : Delegate
    {
        fn = null;
        if (NativeLibrary.TryGetExport(dll, name, out IntPtr ptr) && ptr != IntPtr.Zero)
        {
            // The delegate follows the unmanaged signature and Cdecl convention declared by T, so
            // T must match the native export exactly.
            fn = Marshal.GetDelegateForFunctionPointer<T>(ptr);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Joins the high and low 32-bit halves; high 1 and low 5 give 4,294,967,301 ticks.
    /// </summary>
    private static ulong ToUInt64(FILETIME ft) =>
        ((ulong)ft.dwHighDateTime << 32) | ft.dwLowDateTime;

    /// <summary>
    /// Reads one (status, value) pair at 4 + 8 × id bytes: id 8 reads status at 68 and value at 72,
    /// and the largest id used, 52, ends at byte 428, inside the 2052-byte buffer.
    /// </summary>
    private static int Adl2PmTry(int sensorId, IntPtr pmBuf, out int val)
    {
        int offset = Adl2PmSensorsStructOffset + sensorId * 8;
        int status = Marshal.ReadInt32(pmBuf, offset);
        val = Marshal.ReadInt32(pmBuf, offset + 4);
        return status;
    }


    /// <summary>
    /// Idempotent; each release sits in its own try so one failure does not skip the rest, and the
    /// lock waits for any running sample to finish first.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            try
            {
                if (_pdhQuery != IntPtr.Zero)
                {
                    // Closing the query also closes the counters added to it, so the counter
                    // handles need no separate release.
                    PdhCloseQuery(_pdhQuery);
                }
            }
            catch
            {
            }

            _pdhQuery = IntPtr.Zero;
            _pdhGpu3dCounter = IntPtr.Zero;

            try
            {
                if (_adlContext != IntPtr.Zero)
                {
                    // The context is destroyed before the library is freed, because the destroy
                    // function lives in that library.
                    _adl2Destroy?.Invoke(_adlContext);
                }
            }
            catch
            {
            }

            _adlContext = IntPtr.Zero;

            try
            {
                if (_adlDll != IntPtr.Zero)
                {
                    NativeLibrary.Free(_adlDll);
                }
            }
            catch
            {
            }

            _adlDll = IntPtr.Zero;

            try
            {
                // Shutdown is invoked only when init and handle lookup both succeeded.
                if (_nvmlReady)
                {
                    _nvmlShutdown?.Invoke();
                }
            }
            catch
            {
            }

            _nvmlReady = false;

            try
            {
                // The library is freed only after shutdown has run.
                if (_nvmlDll != IntPtr.Zero)
                {
                    NativeLibrary.Free(_nvmlDll);
                }
            }
            catch
            {
            }

            _nvmlDll = IntPtr.Zero;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // P/Invoke — kernel32
    // ─────────────────────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME
    {
        /// <summary>
        /// Two halves of a 64-bit count of 100-nanosecond intervals, joined by ToUInt64.
        /// </summary>
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    /// <summary>
    /// Field order and widths must match the native layout, since this struct's marshaled size is
    /// what dwLength is set to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Returns false on failure, and the out values are then not used.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(
        out FILETIME lpIdleTime,
        out FILETIME lpKernelTime,
        out FILETIME lpUserTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    // ─────────────────────────────────────────────────────────────────────
    // P/Invoke — PDH
    // ─────────────────────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Explicit)]
    private struct PDH_FMT_COUNTERVALUE
    {
        /// <summary>
        /// Only the status and the double member of the native value union are mapped;
        /// PDH_FMT_DOUBLE makes doubleValue the member PDH fills.
        /// </summary>
        [FieldOffset(0)]
        public uint CStatus;

        // Offset 8 on x64 (aligned double).
        [FieldOffset(8)]
        public double doubleValue;
    }

    /// <summary>
    /// Its marshaled size is the stride used to walk PDH output arrays, so it must equal the native
    /// item: a pointer followed by the 16-byte value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE_ITEM
    {
        public IntPtr szName;
        public PDH_FMT_COUNTERVALUE FmtValue;
    }

    /// <summary>
    /// A null data source selects real-time data rather than a log file.
    /// </summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(
        string? szDataSource,
        IntPtr dwUserData,
        out IntPtr phQuery);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(
        IntPtr hQuery,
        string szFullCounterPath,
        IntPtr dwUserData,
        out IntPtr phCounter);

    /// <summary>
    /// Samples every counter in the query at once, which is why the GPU and thermal counters share
    /// one collect.
    /// </summary>
    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr hQuery);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(
        IntPtr hCounter,
        uint dwFormat,
        ref uint lpdwBufferSize,
        ref uint lpdwItemCount,
        IntPtr ItemBuffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr hQuery);

    // ─────────────────────────────────────────────────────────────────────
    // P/Invoke — powrprof (CPU frequency via PROCESSOR_INFORMATION_CLASS)
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>EN : Fills per-logical-processor power/frequency data. Vendor-neutral
    ///      (Intel, AMD). Current MHz is the instantaneous max across processors.
    /// JP : 論理プロセッサごとの周波数情報を取得する。ベンダー非依存(Intel/AMD)。
    ///      Current MHz は論理プロセッサ間の最大値。</summary>
    [DllImport("powrprof.dll")]
    private static extern int CallNtPowerInformation(
        int InformationLevel,
        IntPtr InputBuffer,
        uint InputBufferLength,
        IntPtr OutputBuffer,
        uint OutputBufferLength);

    /// <summary>
    /// Passed as InformationLevel; the output is one PROCESSOR_POWER_INFORMATION per logical
    /// processor.
    /// </summary>
    private const int PROCESSOR_INFORMATION_CLASS = 11;

    // EN : PROCESSOR_POWER_INFORMATION field layout.
    // JP : PROCESSOR_POWER_INFORMATION のフィールド構成。
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESSOR_POWER_INFORMATION
    {
        /// <summary>
        /// Six consecutive uints give the 24-byte entry stride used to walk the buffer; the sampler
        /// reads CurrentMhz.
        /// </summary>
        public uint Number;
        public uint MaxMhz;        // Nominal / max frequency
        public uint CurrentMhz;    // Instantaneous current frequency
        public uint MhzLimit;      // Max frequency limit
        public uint MaxIdleState;
        public uint CurrentIdleState;
    }


    // ─────────────────────────────────────────────────────────────────────
    // P/Invoke + structs — AMD ADL (atiadlxx.dll)
    // ─────────────────────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AdlAdapterInfo
    {
        /// <summary>
        /// With six inline 256-character ANSI strings, this struct's marshaled size is the stride
        /// for walking ADL's adapter array, so field order and SizeConst values must match the
        /// native layout.
        /// </summary>
        public int Size;
        public int AdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string UDID;
        public int BusNumber;
        public int DeviceNumber;
        public int FunctionNumber;
        public int VendorID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DisplayName;
        public int Present;
        public int Exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DriverPathExt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string PNPString;
        public int OSDisplayIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdlOdnPerformanceStatus
    {
        /// <summary>
        /// Sequential order must match the native struct; the sampler reads GpuActivityPercent and
        /// CoreClock.
        /// </summary>
        public int CoreClock;
        public int MemoryClock;
        public int DcefClock;
        public int GfxClock;
        public int UvdClock;
        public int VceClock;
        public int GpuActivityPercent;
        public int CurrentCorePerformanceLevel;
        public int CurrentMemoryPerformanceLevel;
        public int CurrentDcefPerformanceLevel;
        public int CurrentGfxPerformanceLevel;
        public int UvdPerformanceLevel;
        public int VcePerformanceLevel;
        public int CurrentBusSpeed;
        public int CurrentBusLanes;
        public int MaximumBusLanes;
        public int Vddc;
        public int Vddci;
    }

    // EN : Legacy output struct for ADL2_New_QueryPMLogData_Get (MarshalSensors).
    //      Sensors array MUST be [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)].
    // JP : レガシー出力構造体。Sensors 配列は ByValArray SizeConst=512 で定義する。
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AdlPmLogDataOutput
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public int[] Sensors;
    }

    // EN : ADL2_New_QueryPMLogData_Get output buffer: a 4-byte header followed by
    //      (supported, value) int pairs indexed by sensor id.
    // JP : ADL2_New_QueryPMLogData_Get の出力バッファ。4 バイトのヘッダーの後に
    //      センサー ID ごとの (対応フラグ, 値) の int ペアが並ぶ。
    private const int Adl2PmSensorsStructOffset = 4;
    /// <summary>
    /// Each PM log buffer is this many bytes plus the 4-byte header; the sensor ids below index the
    /// pair array through Adl2PmTry.
    /// </summary>
    private const int Adl2PmSensorBufBytes = 2048;
    private const int Adl2PmGfxClockMhz = 1;
    private const int Adl2PmTemperatureEdge = 8;
    private const int Adl2PmTemperatureMem = 9;
    private const int Adl2PmTemperatureHotspot = 10;
    private const int Adl2PmGfxActivity = 19;
    private const int Adl2PmGfxPowerW = 27;
    private const int Adl2PmMaxGpuPowerW = 52;

    /// <summary>
    /// Passed as the tempType and powerType arguments of the Overdrive calls.
    /// </summary>
    private const int AdlOdnTempTypeEdge = 1;
    private const int Od6CurrentGpuPower = 0;

    // EN : ADL2_Adapter_NumberOfAdapters_Get returns count only; enumerate via AdapterInfo_Get.
    // JP : ADL2_Adapter_NumberOfAdapters_Get は台数のみ。AdapterInfo_Get で列挙する。

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint AdlMallocDelegate(int size);

    /// <summary>
    /// Every ADL delegate is Cdecl and must match its export's native signature exactly.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2CreateDelegate(
        AdlMallocDelegate callback,
        int enumConnectedAdapters,
        out nint context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2DestroyDelegate(nint context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2NumAdaptersDelegate(nint context, out int numAdapters);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2AdapterInfoDelegate(
        nint context,
        nint infoBuf,
        int inputSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2QueryPmLogDelegate(
        nint context,
        int adapterIndex,
        nint pmLogOutput);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2OdnPerfStatusDelegate(
        nint context,
        int adapterIndex,
        ref AdlOdnPerformanceStatus status);

    /// <summary>
    /// SampleAmdAdl divides the returned value by 1000 to get whole degrees.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2OdnTempDelegate(
        nint context,
        int adapterIndex,
        int tempType,
        out int tempMilliC);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Adl2Od6PowerDelegate(
        nint context,
        int adapterIndex,
        int powerType,
        out int currentPower);

    // ─────────────────────────────────────────────────────────────────────
    // P/Invoke — NVIDIA NVML (nvml.dll)
    // ─────────────────────────────────────────────────────────────────────

    private const int NvmlTemperatureGpuSensor = 0;
    /// <summary>
    /// Passed as clockType to the clock query.
    /// </summary>
    private const int NvmlClockTypeGraphics = 0;

    /// <summary>
    /// Filled through an out parameter; the sampler reads Gpu.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlUtilization
    {
        public uint Gpu;
        public uint Memory;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlInitDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlShutdownDelegate();

    /// <summary>
    /// Called with index 0 only.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlGetHandleDelegate(uint index, out nint device);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlGetUtilDelegate(nint device, out NvmlUtilization util);

    /// <summary>
    /// SampleNvidiaNvml divides the returned value by 1000 to get watts.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlGetPowerDelegate(nint device, out uint powerMilliWatts);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlGetTempDelegate(nint device, int sensorType, out uint tempC);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvmlGetClockDelegate(nint device, int clockType, out uint clockMhz);
}
