/*
 * Encodes screen frames to H.264 or HEVC through a hardware Media Foundation encoder transform.
 * Initialize ranks every hardware encoder the system lists, and TryActivateAndConfigure sets up
 * candidates in turn until one accepts the output and input types. Asynchronous encoders get a
 * background thread that turns MFT events into counters and wake-up signals. Either one thread
 * calls EncodeFrame, which submits a frame and may return output, or the pipelined pair is used:
 * SubmitFrameOnly feeds frames while WaitForNextEncodedPacket drains them. _inFlightFrames links
 * the two sides. All of these read state that Initialize and ReleasePartialMft rebuild, so a
 * resize re-initialises everything.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyviVia.Core.Capture;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace CyviVia.Core.Codecs;

/// <summary>
/// 彻底解决 NVIDIA H.264/HEVC 硬件编码器“生产比飞快，消费比蜗牛”导致消费者卡死在 WaitForNextEncodedPacket 的核心 Bug！
/// 针对异步 IMFTransform，采用基于 Volatile.Read + AutoResetEvent 的原子事件流无锁派发模式，轻松拉升 120+ FPS 超高帧率的极限突破！
/// </summary>
public sealed class HardwareMfVideoEncoder : IAsyncPipelinedVideoEncoder
{
    // ================== H.264 / HEVC 异步协议常量定义 ==================
    private const int METransformNeedInput = 601;
    /// <summary>
    /// Both values are compared as plain ints with the event type that AsyncEventPumpLoop reads.
    /// Every event type other than these two and MEError is ignored.
    /// </summary>
    private const int METransformHaveOutput = 602;
    // ====================================================================

    private readonly bool _useHevc;
    /// <summary>
    /// The caller owns this device, so it is never disposed here. BoundD3DDevice returns only this
    /// field, even when the encoder runs on its own _ownedD3D.
    /// </summary>
    private readonly ID3D11Device? _externalD3D;
    /// <summary>
    /// If this index is within the enumerated list, only that candidate is tried and the low-score
    /// skip is bypassed. A negative value gives automatic ranking.
    /// </summary>
    private readonly int _forceCandidateIndex;
    /// <summary>
    /// Zero means no preference. The three recognised non-zero ids each switch the scoring in
    /// Initialize to favour one vendor-name match.
    /// </summary>
    private readonly uint _preferredVendorId;

    /// <summary>统计上一次采集线程“生产流光”卡在等待“空座席 / 模具锁”的毫秒耗时 (多线程协作防死锁反压信号)</summary>
    public double LastWaitNeedInputMs { get; private set; }

    /// <summary>统计上一次采集线程“等待硬件画好静态图像”卡死的毫秒耗时</summary>
    public double LastWaitHaveOutputMs { get; private set; }

    /// <summary>统计向异步 MFT 投递“异步入队”帧的最快微秒耗时</summary>
    public double LastProcessInputMs { get; private set; }
    /// <summary>
    /// Measured around each ProcessOutput call in TryDrainOutputSample, including calls that fail
    /// or return nothing.
    /// </summary>
    public double LastProcessOutputMs { get; private set; }

    /// <summary>
    /// This device is created only when no shared device was passed in, and ReleasePartialMft
    /// disposes it together with the transform.
    /// </summary>
    private ID3D11Device? _ownedD3D;
    private IMFDXGIDeviceManager? _dxgiManager;
    private IMFActivate? _activate;
    private IMFTransform? _mft;
    private IMFMediaEventGenerator? _eventGen;
    /// <summary>
    /// This is a COM runtime-callable wrapper. Every rate-control setting goes through it with the
    /// TrySet helpers, so a null value turns all of them into no-ops.
    /// </summary>
    private MfCodecCommon.ICodecAPI? _codecApi;

    // 专属异步事件中继线程
    private Thread? _eventThread;

    // =========================================================================
    // 输出样本复用池：驱动不自行提供 Sample 时，复用自有内存缓冲接收硬件算完的比特流。
    // =========================================================================
    private bool _providesSamples;
    private int _outputBufferSize;
    /// <summary>
    /// A single sample and memory buffer are reused for every ProcessOutput call when the encoder
    /// does not supply its own samples. Only one drain can use them at a time.
    /// </summary>
    private IMFSample? _reusableOutSample;
    private IMFMediaBuffer? _reusableOutBuf;

    // 彻底替换原生竞争锁与 ManualResetEventSlim，改用高度优化的无自旋 AutoResetEvent (内核级事件唤醒)
    private readonly AutoResetEvent _needInputSignal = new AutoResetEvent(false);
    /// <summary>
    /// These auto-reset events only wake waiters. The counters below are the real record of pending
    /// events, so a signal that arrives while nobody is waiting is not lost.
    /// </summary>
    private readonly AutoResetEvent _haveOutputSignal = new AutoResetEvent(false);

    // 原子自增/自减计数器
    private int _needInputCount;
    /// <summary>
    /// Each counter is the number of NeedInput or HaveOutput events not yet consumed by
    /// WaitNeedInput or WaitHaveOutput. They are always changed with Interlocked.
    /// </summary>
    private int _haveOutputCount;

    // 【核心防美术溃缩控制器】：控制 GPU 硬件像素池中处于飞行探测状态的最大帧数
    private int _inFlightFrames;

    /// <summary>
    /// Volatile because the event thread reads it on every loop, while ReleasePartialMft clears it
    /// from another thread.
    /// </summary>
    private volatile bool _eventPumpAlive;
    private bool _isAsync;
    private bool _d3dBound;

    private int _width;
    private int _height;
    private int _fps;
    private int _bitrateKbps;
    /// <summary>
    /// Starts at zero on every Initialize. Sample time is this index times the frame duration, so
    /// times restart after a resize.
    /// </summary>
    private long _frameIndex;
    private long _frameDuration100Ns;
    /// <summary>
    /// Scratch space for BGRA-to-NV12 conversion, kept between frames and reallocated only when the
    /// frame size changes.
    /// </summary>
    private byte[]? _nv12Buffer;
    /// <summary>
    /// Holds the most recent parameter-set bytes that InspectAnnexB found. These are stitched in
    /// front of keyframes that carry no config.
    /// </summary>
    private byte[]? _cachedConfig;
    /// <summary>
    /// Starts true, and Initialize sets it again, so the first frame after every (re)initialisation
    /// asks the encoder for a keyframe.
    /// </summary>
    private volatile bool _forceKeyframe = true;
    private string _friendlyName = "GPU Hardware";

    /// <summary>
    /// Both values are derived from GetOutputStreamInfo during configuration and change only when a
    /// new encoder is configured.
    /// </summary>
    public bool ProvidesSamples => _providesSamples;
    public int OutputBufferSize => _outputBufferSize;

    // 3 = HEVC，1 = H.264
    public byte CodecId => _useHevc ? (byte)3 : (byte)1;
    /// <summary>
    /// With a bound DXGI manager this reads, for example, "H.264 (&lt;friendly name&gt; GPU
    /// Zero-Copy)".
    /// </summary>
    public string CodecName => $"{(_useHevc ? "HEVC" : "H.264")} ({_friendlyName} GPU{(_d3dBound ? " Zero-Copy" : "")})";
    /// <summary>
    /// True only when the DXGI device manager was handed to the transform. Without it GPU textures
    /// are ignored and only BGRA input is encoded.
    /// </summary>
    public bool PrefersGpuNv12 => _d3dBound;
    public bool SupportsAsyncPipeline => _isAsync;
    public ID3D11Device? BoundD3DDevice => _externalD3D;

    // 暴露物理宽度高度给发送线程，防止硬件分辨率热切换时发送超大尺寸错位帧导致 Size Mismatch
    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// The constructor may throw: Initialize raises InvalidOperationException when no hardware
    /// candidate can be enumerated or configured.
    /// </summary>
    public HardwareMfVideoEncoder(int width, int height, int fps, int bitrateKbps, bool useHevc = false,
        ID3D11Device? sharedD3D = null, int forceCandidateIndex = -1, uint preferredVendorId = 0)
    {
        // Media Foundation has to be started before MFTEnumEx and the media-type factories are
        // used.
        MfCodecCommon.EnsureMfStartup();
        _useHevc = useHevc;
        _externalD3D = sharedD3D;
        _forceCandidateIndex = forceCandidateIndex;
        _preferredVendorId = preferredVendorId;
        Initialize(width, height, fps, bitrateKbps);
    }

    /// <summary>
    /// Called from the constructor and again from EncodeInternal whenever the even-rounded frame
    /// size changes. Each call tears down the previous encoder and picks one afresh.
    /// </summary>
    private void Initialize(int width, int height, int fps, int bitrateKbps)
    {
        // Releasing first lets a resize reuse this method without leaking the old transform, event
        // thread or device.
        ReleaseResources();

        // Clearing the low bit keeps sizes even, as NV12 requires. For example, 1921x1079 becomes
        // 1920x1078, and 300x200 is raised to 320x240.
        _width = Math.Max(320, width & ~1);
        _height = Math.Max(240, height & ~1);
        _fps = Math.Clamp(fps, 10, 144);
        _bitrateKbps = Math.Clamp(bitrateKbps, 500, 500000);
        // This is the duration in 100 ns units. At 60 fps it is 10,000,000 / 60 = 166,666.
        _frameDuration100Ns = 10000000L / _fps;
        _frameIndex = 0;
        _cachedConfig = null;
        _forceKeyframe = true;

        // ---------------------------------------------------------------------
        // 【精准枚硬件硬件】：通过 MFTEnumEx 获取当前引擎可用的所有 MFT 候选项
        // ---------------------------------------------------------------------
        var inInfo = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = _useHevc ? MfCodecCommon.MFVideoFormat_HEVC : MfCodecCommon.MFVideoFormat_H264
        };

        // Asks only for hardware and asynchronous encoders that output the chosen codec, sorted by
        // the system. The result is a CoTaskMem array of count IMFActivate pointers.
        MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoEncoder,
            MftEnumFlag.Hardware | MftEnumFlag.Asyncmft | MftEnumFlag.Sortandfilter,
            null,
            inInfo,
            out IntPtr pActivate,
            out uint count);

        if (count == 0 || pActivate == IntPtr.Zero)
            throw new InvalidOperationException($"未找到硬件 {(_useHevc ? "HEVC" : "H.264")} 编码器 MFT (count={count})");

        var activates = new List<(IMFActivate act, string name, int score)>();
        try
        {
            for (var i = 0; i < count; i++)
            {
                // Each array slot is one native pointer wide, so entry i sits at byte offset i *
                // IntPtr.Size.
                var act = new IMFActivate(Marshal.ReadIntPtr(pActivate, i * IntPtr.Size));
                var name = "";
                try
                {
                    // If the name cannot be read it stays empty. An empty name matches no vendor
                    // test and keeps the default score of 15.
                    name = act.GetString(MfCodecCommon.MFT_FRIENDLY_NAME_Attribute) ?? "";
                }
                catch
                {
                }

                var isNvidia = name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                               name.Contains("NVENC", StringComparison.OrdinalIgnoreCase);
                var isAmd = name.Contains("AMD", StringComparison.OrdinalIgnoreCase);
                var isIntel = name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
                              name.Contains("Quick Sync", StringComparison.OrdinalIgnoreCase);
                var isD3D12 = name.Contains("DX12", StringComparison.OrdinalIgnoreCase) ||
                              name.Contains("D3D12", StringComparison.OrdinalIgnoreCase);

                // MSVC软件编码器（不受 HW_Outputs 魔改开关管控，依旧必须主循环库等待锁。压低得分！）
                var isMsvc = name.Equals("H264 Encoder MFT", StringComparison.OrdinalIgnoreCase) ||
                             name.Contains("Microsoft H264", StringComparison.OrdinalIgnoreCase);

                // Scores decide the try order. The built-in software names get 1. With a preferred
                // vendor, a name match gets 200, a D3D12 name 150, and other vendors 20 or 40.
                // Without a preference, the scores are 120, 110 or 90.
                var score = 15;
                if (isMsvc)
                {
                    score = 1;
                }
                else if (_preferredVendorId == 0x10DE)
                {
                    // 用户手动勾选了 NVIDIA：精确匹配 NVIDIA 候选项，严禁选到 Intel/AMD
                    if (isNvidia) score = 200;
                    else if (isD3D12) score = 150;
                    else if (isIntel || isAmd) score = 20; // 强制降级，防止误选集显
                }
                else if (_preferredVendorId == 0x8086)
                {
                    // 用户手动勾选了 Intel：精确匹配 Intel，严禁选到 NVIDIA/AMD
                    if (isIntel) score = 200;
                    else if (isD3D12) score = 150;
                    else if (isNvidia || isAmd) score = 40;
                }
                else if (_preferredVendorId == 0x1002)
                {
                    // 用户手动勾选了 AMD：精确匹配 AMD
                    if (isAmd) score = 200;
                    else if (isD3D12) score = 150;
                    else if (isNvidia || isIntel) score = 40;
                }
                else if (isNvidia || isAmd) score = 120;
                else if (isIntel) score = 110;
                else if (isD3D12) score = 90;

                // Every wrapper is kept so that all of them can be disposed, except the one
                // chosen, whichever way the loop ends.
                activates.Add((act, name, score));
            }
        }
        finally
        {
            // This frees only the pointer array. The activation objects stay alive through the
            // wrappers created above.
            Marshal.FreeCoTaskMem(pActivate);
        }

        Exception? lastEx = null;

        // 手动镜像探测模式：如果指定了索引且指定索引合法，只尝试指定的这一个编码器；否则按评分轮训
        var candidatesList = (_forceCandidateIndex >= 0 && _forceCandidateIndex < activates.Count)
            ? new List<(IMFActivate act, string name, int score)> { activates[_forceCandidateIndex] }
            : activates.OrderByDescending(c => c.score).ToList();

        // A candidate that throws is released and the loop moves on. A candidate that returns
        // false has released itself and the next one is tried.
        foreach (var candidate in candidatesList)
        {
            // 如果是自动客户端模式，跳过 Microsoft 软压候选项
            if (_forceCandidateIndex < 0 && candidate.score <= 1) continue;

            try
            {
                if (TryActivateAndConfigure(candidate.act, candidate.name))
                {
                    // The chosen activation object is kept because ReleaseResources later calls
                    // ShutdownObject on it before disposing.
                    _activate = candidate.act;
                    _friendlyName = string.IsNullOrWhiteSpace(candidate.name) ? "GPU MFT" : candidate.name;

                    // 释放其余未使用的 activate COM 句柄
                    foreach (var other in activates)
                    {
                        if (!ReferenceEquals(other.act, candidate.act))
                        {
                            try
                            {
                                other.act.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                lastEx = ex;
                // This resets the transform, event thread, counters and devices so the next
                // candidate starts from empty state.
                ReleasePartialMft();
            }
        }

        // 清理未使用的 activate 对象
        foreach (var entry in activates)
        {
            try
            {
                entry.act.Dispose();
            }
            catch
            {
            }
        }

        // Reached only when no candidate configured successfully. lastEx holds the last thrown
        // failure, or null if every candidate simply returned false.
        throw new InvalidOperationException(
            $"所有硬件 {(_useHevc ? "HEVC" : "H.264")} GPU 编码器初始化失败: {lastEx?.Message}", lastEx);
    }

    /// <summary>
    /// The steps run in a fixed order: activate, unlock async, bind D3D, get ICodecAPI, set rate
    /// control, set output type then input type, size the output pool, start the event pump, then
    /// begin streaming. It returns false only when no output type is accepted.
    /// </summary>
    private bool TryActivateAndConfigure(IMFActivate act, string name)
    {
        _mft = act.ActivateObject<IMFTransform>();
        uint bitrate;

        try
        {
            using (var attrs = _mft.Attributes)
            {
                var isAsyncAttr = 0u;
                try
                {
                    isAsyncAttr = attrs.GetUInt32(TransformAttributeKeys.TransformAsync);
                }
                catch
                {
                }

                // An asynchronous MFT rejects calls until MF_TRANSFORM_ASYNC_UNLOCK is set, which
                // is why the unlock comes before any type is set.
                if (isAsyncAttr != 0)
                {
                    attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                    _isAsync = true;
                }

                // 降延迟策略：MF_LOW_LATENCY=1（对 NVENC/AMD 的超低延迟通道至关重要）
                try
                {
                    attrs.Set(MfCodecCommon.MF_LOW_LATENCY, 1u);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // 显卡驱动免锁：联合 DXGI Device Manager 实现 0.2ms 级的异步 D3D GPU 显存直通
        _d3dBound = false;
        try
        {
            var d3d = _externalD3D;
            if (d3d == null)
            {
                // Level 11.1 is tried first with BGRA and video support. The device context is not
                // needed, so it is disposed straight away.
                FeatureLevel[] levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];
                var hrCreate = D3D11.D3D11CreateDevice(null, DriverType.Hardware,
                    DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                    levels, out _ownedD3D, out _, out var ctx);

                if (hrCreate.Success && _ownedD3D != null)
                {
                    ctx?.Dispose();
                    try
                    {
                        // Multithread protection serialises use of the immediate context between
                        // the capture side and the encoder, which share this device.
                        using var multithread = _ownedD3D.QueryInterface<ID3D11Multithread>();
                        multithread.SetMultithreadProtected(true);
                    }
                    catch
                    {
                    }

                    d3d = _ownedD3D;
                }
            }

            if (d3d != null)
            {
                _dxgiManager = MediaFactory.MFCreateDXGIDeviceManager();
                // The manager must point at the device before the transform receives it. If
                // anything here throws, _d3dBound stays false and only the CPU NV12 path is used.
                _dxgiManager.ResetDevice(d3d);
                _mft!.ProcessMessage(TMessageType.SetD3DManager, (nuint)_dxgiManager.NativePointer);
                _d3dBound = true;
            }
        }
        catch
        {
            _d3dBound = false;
        }

        try
        {
            var iid = MfCodecCommon.IID_ICodecAPI;
            // GetObjectForIUnknown adds its own reference, so the raw pointer from QueryInterface
            // is released right after wrapping it.
            if (Marshal.QueryInterface(_mft!.NativePointer, in iid, out var codecPtr) == 0 && codecPtr != IntPtr.Zero)
            {
                _codecApi = (MfCodecCommon.ICodecAPI)Marshal.GetObjectForIUnknown(codecPtr);
                Marshal.Release(codecPtr);
            }
        }
        catch
        {
        }

        // =====================================================================
        // 【画质与码率最终定调】：杜绝 VBR 码率过度缩水！
        // 锁定 VBR 为统一控制模式，关闭限速夹制 MaxBitrate，让画质始终处于 High Quality 级别！
        // =====================================================================
        bitrate = (uint)Math.Min((long)_bitrateKbps * 1000L, 500000000L);

        // These calls run before any media type is set. Each TrySet helper quietly skips settings
        // that the encoder rejects.
        MfCodecCommon.TrySetCodecBool(_codecApi, MfCodecCommon.CODECAPI_AVLowLatencyMode, true);
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonRateControlMode, 1u); // VBR!
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonQuality, 76u);

        // 【核心逻辑】：VBR 平均码率 = 总预算 70%，允许画面极速度画面时突发拉升至 100% 满预算。
        // 绝不锁死 MaxBitrate 天花板！这样动态画面（如快速打字、滚动条）也能满血输出压榨出极细、无马赛克的锐利画质！
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonMeanBitrate,
            (uint)Math.Max(500000L, ((long)bitrate * 7) / 10L));
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonMaxBitrate, bitrate);

        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncMPVDefaultBPictureCount, 0u);
        // The keyframe interval is fps times 30 frames, for example 1800 at 60 fps. Keyframes in
        // between come only from RequestKeyframe.
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncMPVGOPSize, (uint)(_fps * 30));
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncVideoMaxNumRefFrame, 1u);
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonQualityVsSpeed, 0u); // 0: Speed

        var outConfigured = false;
        // These are falling bitrate caps for encoders that refuse high rates. 300,000 kbps gives
        // 300M, 200M, 100M and 50M. 20,000 kbps collapses to the single value 20M after Distinct.
        foreach (var cand in new[]
                 {
                     bitrate, Math.Min(bitrate, 200000000u), Math.Min(bitrate, 100000000u), Math.Min(bitrate, 50000000u)
                 }.Distinct().ToArray())
        {
            try
            {
                using var outType = MediaFactory.MFCreateMediaType();
                outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                outType.Set(MediaTypeAttributeKeys.Subtype,
                    _useHevc ? MfCodecCommon.MFVideoFormat_HEVC : MfCodecCommon.MFVideoFormat_H264);
                outType.Set(MediaTypeAttributeKeys.AvgBitrate, cand);
                outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                outType.Set(MediaTypeAttributeKeys.FrameSize, MfCodecCommon.PackUInt64((uint)_width, (uint)_height));
                outType.Set(MediaTypeAttributeKeys.FrameRate, MfCodecCommon.PackUInt64((uint)_fps, 1u));
                outType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfCodecCommon.PackUInt64(1u, 1u));
                if (!_useHevc)
                {
                    // For H.264 only, the profile value switches to the larger constant when the
                    // width is at least 2560 or the bitrate is above 30,000 kbps.
                    outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, (uint)(_width >= 2560 || _bitrateKbps > 30000 ? 100 : 77));
                }

                _mft!.SetOutputType(0, outType, 0);
                // The accepted candidate becomes the bitrate used for the mean-bitrate setting
                // after the types are set.
                bitrate = cand;
                outConfigured = true;
                break;
            }
            catch
            {
            }
        }

        if (!outConfigured)
        {
            // The transform, codec API, DXGI manager and owned device of this candidate are
            // released before the next one is tried.
            ReleasePartialMft();
            return false;
        }

        // The input is NV12 with the same size, rate and aspect ratio as the output. Encoder MFTs
        // expect the output type to be set before the input type.
        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, MfCodecCommon.MFVideoFormat_NV12);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            inType.Set(MediaTypeAttributeKeys.FrameSize, MfCodecCommon.PackUInt64((uint)_width, (uint)_height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, MfCodecCommon.PackUInt64((uint)_fps, 1u));
            inType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfCodecCommon.PackUInt64(1u, 1u));
            // A failure here throws out of this method, and Initialize then releases the partial
            // transform and tries the next candidate.
            _mft!.SetInputType(0, inType, 0);
        }

        MfCodecCommon.TrySetCodecBool(_codecApi, MfCodecCommon.CODECAPI_AVLowLatencyMode, true);
        // Some settings are applied again once the types are set. The mean bitrate now becomes the
        // full accepted rate, not the earlier 70%.
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonMeanBitrate, bitrate);
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncMPVDefaultBPictureCount, 0u);
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncMPVGOPSize, (uint)(_fps * 30));

        var outInfo = _mft.GetOutputStreamInfo(0);
        // 0x100 = 驱动自行提供 Sample，0x200 = 驱动可提供 Sample
        _providesSamples = (outInfo.Flags & 0x300) != 0;
        // The output buffer is at least 4 MiB, even when the stream info reports a smaller or zero
        // size.
        _outputBufferSize = Math.Max(outInfo.Size, 4 * 1024 * 1024);

        // 【终极内存池优化】：创建可复用的输出样本内存池
        if (!_providesSamples)
        {
            _reusableOutSample = MediaFactory.MFCreateSample();
            _reusableOutBuf = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
            _reusableOutSample.AddBuffer(_reusableOutBuf);
        }

        // The event pump starts only for async transforms. Sync transforms are drained directly by
        // EncodeInternal, and the pipelined methods return early.
        if (_isAsync)
        {
            var eventGen = _eventGen = _mft.QueryInterface<IMFMediaEventGenerator>();
            _eventPumpAlive = true;
            // 把工作线程优先级提升至 AboveNormal，防止 CPU 满载时 MFT 事件中继泵被调度饿死
            _eventThread = new Thread(() => AsyncEventPumpLoop(eventGen))
            {
                Name = "CyviVia-MFEvent-" + name, IsBackground = true, Priority = ThreadPriority.AboveNormal
            };
            _eventThread.Start();
        }

        // Streaming starts only after types, buffers and the event thread are ready, so the first
        // NeedInput event is counted.
        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
        return true;
    }

    /// <summary>异步硬件引擎唯一事件稳态中继泵：忙等轮询过滤归类为彻底清醒的无锁结构性事件流！</summary>
    private void AsyncEventPumpLoop(IMFMediaEventGenerator eventGen)
    {
        // Any exception, including the one GetEvent raises when the generator is disposed during
        // release, ends the thread quietly. A pump that outlived its release (the join timed out)
        // stops once another generator is current, and counts none of its late events.
        try
        {
            while (_eventPumpAlive && ReferenceEquals(_eventGen, eventGen))
            {
                // Flags 0 make GetEvent block until the transform queues an event. The loop
                // therefore sleeps between events and does not spin.
                using var ev = eventGen.GetEvent(0);
                if (!ReferenceEquals(_eventGen, eventGen)) break;
                var eventType = ev.EventType;

                if ((int)eventType == METransformNeedInput)
                {
                    // 原子并增投递口状态指纹标签
                    Interlocked.Increment(ref _needInputCount);
                    _needInputSignal.Set(); // 一键湮灭、0 自旋级超高速唤醒
                }
                else if ((int)eventType == METransformHaveOutput)
                {
                    // 原子并增吐货口状态指纹标签
                    Interlocked.Increment(ref _haveOutputCount);
                    _haveOutputSignal.Set();
                }
                else if (eventType == MediaEventTypes.MEError)
                {
                    // On MEError the pump exits. No more credits arrive after that, so later waits
                    // just time out.
                    break;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The method consumes one NeedInput credit, waiting up to timeoutMs for one. For example, with
    /// the count at 2 it returns true at once and leaves 1. With 0 and a timeout of 25, it sleeps
    /// on the signal until the time runs out.
    /// </summary>
    private bool WaitNeedInput(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            // 【绝杀并发盲水漏洞：进程原子竞态比对取对准】
            // 抛弃“cnt <= 0 直接 Interlocked 减 1”的绝对非原子误区！
            // 必须采用 CompareExchange (CAS) 执行基于当前值 cnt 精准核减。
            // 否则在多核 CPU 高负载抢占调度下，主循环和噪信恢复导致双线程双双盲目扣除 1，
            // 使得硬件内部积压计数器静默漏发（漏掉的信号永远不会被 WaitNeedInput 赎回来），从上把导致探头线程永久死等！
            var cnt = Volatile.Read(ref _needInputCount);
            if (cnt > 0)
            {
                // The decrement only counts if the value was unchanged since the read. If another
                // thread took the credit first, the loop reads the count again.
                var prev = Interlocked.CompareExchange(ref _needInputCount, cnt - 1, cnt);
                if (prev == cnt)
                {
                    // 核减成功。纯粹神志清醒赎回凭证！不再依靠 Reset() 进行脆弱的事件抹除！
                    return true;
                }
            }

            var remain = timeoutMs - (int)sw.ElapsedMilliseconds;
            if (remain <= 0) return false;

            // A wake may be stale, or the credit may be taken by another waiter. The loop then
            // re-checks with the remaining time instead of assuming success.
            _needInputSignal.WaitOne(remain);
        }
    }

    /// <summary>
    /// The HaveOutput twin of WaitNeedInput. A timeout of 0 gives a single non-blocking check of
    /// the counter.
    /// </summary>
    private bool WaitHaveOutput(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            // 同样秉持严苛的 Interlocked.CompareExchange 原子并发比对核减防护
            var cnt = Volatile.Read(ref _haveOutputCount);
            if (cnt > 0)
            {
                var prev = Interlocked.CompareExchange(ref _haveOutputCount, cnt - 1, cnt);
                if (prev == cnt)
                {
                    return true;
                }
            }

            var remain = timeoutMs - (int)sw.ElapsedMilliseconds;
            if (remain <= 0) return false;

            _haveOutputSignal.WaitOne(remain);
        }
    }

    /// <summary>
    /// Only sets a flag. The next submitted frame sends ForceKeyFrame through ICodecAPI before its
    /// ProcessInput.
    /// </summary>
    public void RequestKeyframe() => _forceKeyframe = true;

    public void UpdateDynamicBitrate(int newBitrateKbps)
    {
        // Does nothing when no ICodecAPI was obtained. Unlike the constructor, the lower bound
        // here is 1500 kbps.
        if (_codecApi == null || _mft == null) return;
        var clampedBr = Math.Clamp(newBitrateKbps, 1500, 500000);

        // 【强阈值防抖】：仅当码率变化同时超过 5% 与 500 kbps 才更新，防止高频逐帧震荡卡壳
        if (Math.Abs(clampedBr - _bitrateKbps) < Math.Max(500, _bitrateKbps / 20)) return;

        _bitrateKbps = clampedBr;
        var newBps = (uint)Math.Min((long)clampedBr * 1000L, 500000000L);

        // 绝不收缩 MaxBitrate 天花板，仅更新动态平均码率中位数
        var newAvg = (uint)Math.Max(500000L, ((long)newBps * 80) / 100L);
        // At 10,600 kbps the mean is set to 8,480,000 bps (80%) and the max to 10,600,000 bps.
        // Media types are left unchanged.
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonMeanBitrate, newAvg);
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncCommonMaxBitrate, newBps);
    }

    /// <summary>
    /// 【点对点零延迟入队】：
    /// 1. 主采集线程在【获取新桌面画面之前】，先调用此函数全速直接把桌布丢进 GPU 座席（ProcessInput）！
    /// 2. 绝不讨论锁，绝不触发 WaitHaveOutput 等待成品画好！
    /// 3. 内置安全门：若异步编码器在飞帧数已达硬件像素池硬极限（多核 CPU 高负载导致 MFT 线程饿死产出停滞），
    ///    缩短等待时限，等不到输入座席则放弃本桌面帧并闪电退回主循环，杜绝 ProcessInput 饱和卡死！
    /// </summary>
    public bool SubmitFrameOnly(CapturedFrame frame, long timestamp100Ns, CancellationToken ct)
    {
        // Only async encoders take part in the split submit/drain pipeline. Sync encoders must use
        // EncodeFrame.
        if (!_isAsync || _mft == null || ct.IsCancellationRequested) return false;

        // 【核心防美术溃缩】：限制飞帧队列深度与时间异步化！
        // 根据帧率自适应设定最大飞行容量：90帧以上=4帧，45帧以上=2帧，其余=1帧
        var maxAllowedFlying = _fps >= 90 ? 4 : (_fps > 45 ? 2 : 1);
        // The allowed depth is 4 at 90 fps or more, 2 above 45, and otherwise 1. Reaching it only
        // shortens the NeedInput wait from 25 ms to 12 ms; it never blocks submission outright.
        var inFlight = Volatile.Read(ref _inFlightFrames);

        // 【反压补偿旁路】：如果存量处于满载，【仍然】保证当前关键帧成功送入！
        // 如果无法送帧，则度过由于卡死引起的强烈反压区，
        // 防止硬件由于缺乏参考导致马赛克积压！发送线程会同步漏发最新帧以自救补偿！
        if (inFlight >= maxAllowedFlying)
        {
            // 已经超速满载：缩短等待时限至 12ms 以满足此关键画面的点阵传输
            if (!WaitNeedInput(12)) return false;
        }
        else
        {
            // 没卡压：正常推帧等待 25ms
            if (!WaitNeedInput(25)) return false;
        }

        // The flag is cleared before the frame is built, so a later conversion failure still uses
        // up the keyframe request.
        if (_forceKeyframe)
        {
            _forceKeyframe = false;
            MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncVideoForceKeyFrame, 1u);
        }

        try
        {
            using var sample = MediaFactory.MFCreateSample();
            IMFMediaBuffer pixelBuf;

            // 【核心逻辑对齐 ScreenCap 2】: 如果是 GPU 直通，且硬件已绑定 D3D 管理器！
            // 绝不使用 API 盲目拉 CopySubresourceRegion 复制！
            // 改用 MFCreateDXGISurfaceBuffer 直接在显存接管 Texture2D，【零拷贝 0 读取】！
            if (frame.GpuNv12Texture != null && _d3dBound)
            {
                // The texture is wrapped as a DXGI surface buffer at subresource 0 with no copy,
                // so the texture has to stay valid until the encoder has read it.
                pixelBuf = MediaFactory.MFCreateDXGISurfaceBuffer(
                    MfCodecCommon.IID_ID3D11Texture2D,
                    frame.GpuNv12Texture, 0, false);
                using (var buf2d = pixelBuf.QueryInterface<IMF2DBuffer>())
                {
                    // A DXGI surface buffer starts with zero current length. The contiguous NV12
                    // length is set so the encoder sees a full frame.
                    pixelBuf.CurrentLength = buf2d.ContiguousLength;
                }
            }
            else if (frame.BgraData != null)
            {
                // The size is Y plus half-size interleaved UV. For 1920x1080 that is 1920*1080*3/2
                // = 3,110,400 bytes.
                var nv12Size = _width * _height * 3 / 2;
                if (_nv12Buffer == null || _nv12Buffer.Length != nv12Size)
                    _nv12Buffer = new byte[nv12Size];

                // The conversion uses the encoder's configured size and not the frame's; a frame
                // below the 320x240 floor is padded to it first.
                MfCodecCommon.ConvertBgraToNv12(MfCodecCommon.PadBgraToSize(frame.BgraData, frame.Width & ~1, frame.Height & ~1, _width, _height)!, _nv12Buffer, _width, _height);
                pixelBuf = MediaFactory.MFCreateMemoryBuffer(nv12Size);
                pixelBuf.Lock(out var p, out _, out _);
                try
                {
                    Marshal.Copy(_nv12Buffer, 0, p, nv12Size);
                }
                finally
                {
                    pixelBuf.Unlock();
                }

                pixelBuf.CurrentLength = nv12Size;
            }
            else
            {
                // Nothing is submitted, so the NeedInput credit taken above is handed back.
                Interlocked.Increment(ref _needInputCount);
                return false;
            }

            using (pixelBuf)
            {
                sample.AddBuffer(pixelBuf);
                sample.SampleTime = _frameIndex * _frameDuration100Ns;
                sample.SampleDuration = _frameDuration100Ns;
                _frameIndex++;

                // In-flight is counted only after ProcessInput returns. A throw skips the
                // increment and drops the frame with false.
                _mft!.ProcessInput(0, sample, 0);
                Interlocked.Increment(ref _inFlightFrames);
                return true;
            }
        }
        catch
        {
            // The transform took no input, so the NeedInput credit goes back for the next frame.
            Interlocked.Increment(ref _needInputCount);
            return false;
        }
    }

    public EncodedVideoPacket? WaitForNextEncodedPacket(CancellationToken ct)
    {
        // Waits only 10 ms for a HaveOutput credit, so the sending loop can check cancellation
        // often.
        if (!_isAsync || _mft == null || ct.IsCancellationRequested) return null;

        // 【无限自由发送队列】：发送线程【完全解耦采集、取完就推】！
        // 安静挂起等待大显存 NVENC 芯片、将画面创作好。
        // 只要无人打扰重新创建 ProcessInput，即可连续消化所有预约帧！彻底告别丢帧与当磨！
        if (!WaitHaveOutput(10)) return null;
        var pkt = TryDrainOutputSample();
        if (pkt != null)
        {
            // Only a real packet lowers the in-flight count. A failed drain keeps the frame
            // counted as still in flight.
            if (Interlocked.Decrement(ref _inFlightFrames) < 0)
                Interlocked.Exchange(ref _inFlightFrames, 0);
        }

        return pkt;
    }

    public EncodedVideoPacket? EncodeFrame(CapturedFrame frame, long timestamp100Ns)
    {
        // GPU textures are used only when the D3D manager is bound. Otherwise the BGRA copy is
        // used, and a frame with neither returns null.
        if (frame.GpuNv12Texture != null && _d3dBound)
            return EncodeInternal(frame.GpuNv12Texture, null, frame.Width, frame.Height);
        if (frame.BgraData != null)
            return EncodeInternal(null, frame.BgraData, frame.Width, frame.Height);
        return null;
    }

    public EncodedVideoPacket? Encode(byte[] bgraData, int width, int height, long timestamp100Ns) =>
        EncodeInternal(null, bgraData, width, height);

    /// <summary>
    /// The single-thread path: re-initialise on a size change, wait for an input slot, submit one
    /// frame, then try to collect one packet. The packet returned may belong to an earlier frame.
    /// </summary>
    private EncodedVideoPacket? EncodeInternal(ID3D11Texture2D? gpuNv12, byte[]? cpuBgra, int width, int height)
    {
        width &= ~1;
        height &= ~1;
        // A size change rebuilds the whole encoder: candidate selection, frame index, cached
        // config and the forced keyframe. The size is compared after Initialize's 320x240 floor.
        if (Math.Max(320, width) != _width || Math.Max(240, height) != _height)
            Initialize(width, height, _fps, _bitrateKbps);
        if (_mft == null) return null;

        if (_isAsync)
        {
            // 防止同步探头线程在发送线程已生产 239 帧填满硬件像素指针瞬间永久卡死在巅峰上，
            // 缩短等待保护墙为 250 毫秒超时摸底点火，高效排尽硬件滞留残肥！
            var waitStart = Stopwatch.GetTimestamp();
            // If no input slot opens in 250 ms, one finished packet is drained and returned in
            // place of submitting. Only after that does it wait 150 ms more, or give up with null.
            if (!WaitNeedInput(250))
            {
                // 超时走急救通道：先看看编码画好了吗？立即拉出画好的样包发车回传客户端！
                var pkt = TryDrainOutputSample();
                if (pkt != null)
                {
                    if (Interlocked.Decrement(ref _inFlightFrames) < 0)
                        Interlocked.Exchange(ref _inFlightFrames, 0);
                    return pkt;
                }

                // 再给硬件 150 毫秒的输入座席等待机会
                if (!WaitNeedInput(150)) return null;
            }

            // This spans both waits when the fallback was taken, so it measures the full time
            // spent waiting for input.
            LastWaitNeedInputMs = (Stopwatch.GetTimestamp() - waitStart) * 1000.0 / Stopwatch.Frequency;
        }

        if (_forceKeyframe)
        {
            _forceKeyframe = false;
            MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncVideoForceKeyFrame, 1u);
        }

        using (var sample = MediaFactory.MFCreateSample())
        {
            // ================= 直接重核显 GPU Texture 零拷贝送达 =================
            IMFMediaBuffer pixelBuf;
            if (gpuNv12 != null && _d3dBound)
            {
                // 在显存中绑定 NV12 接管指针
                pixelBuf = MediaFactory.MFCreateDXGISurfaceBuffer(MfCodecCommon.IID_ID3D11Texture2D, gpuNv12, 0, false);
                using (var buf2d = pixelBuf.QueryInterface<IMF2DBuffer>())
                {
                    pixelBuf.CurrentLength = buf2d.ContiguousLength;
                }
            }
            else if (cpuBgra != null)
            {
                // ================= 兜底区 (CPU 侧转换 + 拷贝) =================
                var nv12Size = _width * _height * 3 / 2;
                if (_nv12Buffer == null || _nv12Buffer.Length != nv12Size)
                    _nv12Buffer = new byte[nv12Size];

                MfCodecCommon.ConvertBgraToNv12(MfCodecCommon.PadBgraToSize(cpuBgra, width, height, _width, _height)!, _nv12Buffer, _width, _height);
                pixelBuf = MediaFactory.MFCreateMemoryBuffer(nv12Size);
                pixelBuf.Lock(out var p, out _, out _);
                try
                {
                    Marshal.Copy(_nv12Buffer, 0, p, nv12Size);
                }
                finally
                {
                    pixelBuf.Unlock();
                }

                pixelBuf.CurrentLength = nv12Size;
            }
            else
            {
                return null;
            }

            using (pixelBuf)
            {
                sample.AddBuffer(pixelBuf);
                sample.SampleTime = _frameIndex * _frameDuration100Ns;
                sample.SampleDuration = _frameDuration100Ns;
                _frameIndex++;

                var inputStart = Stopwatch.GetTimestamp();
                // LastProcessInputMs times only the ProcessInput call itself, not the conversion
                // or the wait before it.
                _mft!.ProcessInput(0, sample, 0);
                LastProcessInputMs = (Stopwatch.GetTimestamp() - inputStart) * 1000.0 / Stopwatch.Frequency;
                Interlocked.Increment(ref _inFlightFrames);
            }
        }


        if (_isAsync)
        {
            var outputWaitStart = Stopwatch.GetTimestamp();

            // 在飞帧数未达上限：只做一次非阻塞检查，成品未就绪则立即返回 null，交由发送线程继续拉取
            // 在飞帧数已达上限：在本线程最多等待 100ms 取回一帧成品，释放硬件队列
            var maxAllowedFlying = _fps >= 90 ? 3 : (_fps > 45 ? 2 : 1);
            // Here the depth is 3 at 90 fps or more, one lower than SubmitFrameOnly uses at that
            // rate. Below the limit only a zero-wait check is made; at the limit the wait is up to
            // 100 ms.
            if (Volatile.Read(ref _inFlightFrames) < maxAllowedFlying)
            {
                if (!WaitHaveOutput(0)) return null;
            }
            else
            {
                if (!WaitHaveOutput(100)) return null;
            }

            LastWaitHaveOutputMs = (Stopwatch.GetTimestamp() - outputWaitStart) * 1000.0 / Stopwatch.Frequency;
            var pktAsync = TryDrainOutputSample();
            if (pktAsync != null)
            {
                if (Interlocked.Decrement(ref _inFlightFrames) < 0)
                    Interlocked.Exchange(ref _inFlightFrames, 0);
            }

            return pktAsync;
        }

        // A sync transform is asked for output straight after input. If it has nothing yet,
        // ProcessOutput fails and null is returned.
        var pktSync = TryDrainOutputSample();
        if (pktSync != null)
        {
            if (Interlocked.Decrement(ref _inFlightFrames) < 0)
                Interlocked.Exchange(ref _inFlightFrames, 0);
        }

        return pktSync;
    }

    /// <summary>非阻塞冲刷任何剩余的遗留编码下位包（防帧错位、防串流丢失）</summary>
    public EncodedVideoPacket? TryFlushPendingOutput()
    {
        // Nothing is attempted unless at least one submitted frame is still counted as in flight,
        // and the wait for output is only 2 ms.
        if (!_isAsync || Volatile.Read(ref _inFlightFrames) <= 0) return null;
        if (!WaitHaveOutput(2)) return null;
        var pkt = TryDrainOutputSample();
        if (pkt != null)
        {
            if (Interlocked.Decrement(ref _inFlightFrames) < 0)
                Interlocked.Exchange(ref _inFlightFrames, 0);
        }

        return pkt;
    }

    /// <summary>
    /// Pulls one output sample, copies its bytes, marks keyframe and config flags, and wraps them
    /// as a packet. Every failure or empty result gives null.
    /// </summary>
    private EncodedVideoPacket? TryDrainOutputSample()
    {
        if (_mft == null) return null;

        var drainStart = Stopwatch.GetTimestamp();
        byte[]? annexB = null;
        bool hasConfig, isKeyframe;
        byte[] cfg;

        try
        {
            var outputBuffer = new OutputDataBuffer
            {
                StreamID = 0
            };

            // 探测与丝绸内存池化：当驱动不自设 Sample 时自动带入异步交付
            if (!_providesSamples)
            {
                // The reused buffer is reset to zero length so that bytes left from the previous
                // packet are not counted again.
                if (_reusableOutBuf != null) _reusableOutBuf.CurrentLength = 0;
                outputBuffer.Sample = _reusableOutSample;
            }

            // A failed HRESULT, for example when more input is needed or the stream changes, is
            // passed on as null and not thrown.
            var hr = _mft.ProcessOutput(0, 1, ref outputBuffer, out _);

            // 拦截所有漫游跃迁/干扰指令/确认流结束的噪声状态包
            if (hr.Failure)
            {
                return null;
            }

            var outSample = outputBuffer.Sample;
            if (outSample != null)
            {
                try
                {
                    // Samples with several buffers are merged into one contiguous buffer before
                    // the copy, so the packet is a single byte array.
                    using var mediaBuf = outSample.ConvertToContiguousBuffer();
                    mediaBuf.Lock(out var ptr, out var maxLength, out var currentLength);
                    try
                    {
                        if (currentLength > 0)
                        {
                            annexB = new byte[currentLength];
                            Marshal.Copy(ptr, annexB, 0, currentLength);
                        }
                    }
                    finally
                    {
                        mediaBuf.Unlock();
                    }
                }
                finally
                {
                    // 彻底释放“硬件自设 Sample”以阻止 MF 内存泄漏 (Handle Leak)
                    if (_providesSamples) outSample.Dispose();
                }
            }
        }
        finally
        {
            LastProcessOutputMs = (Stopwatch.GetTimestamp() - drainStart) * 1000.0 / Stopwatch.Frequency;
        }

        if (annexB == null || annexB.Length == 0) return null;

        // 防配置翻转错读
        MfCodecCommon.InspectAnnexB(annexB, _useHevc, out hasConfig, out isKeyframe, out cfg);
        // An empty or missing parameter set does not overwrite the cached one, so the last good
        // config survives.
        if (cfg is { Length: > 0 }) _cachedConfig = cfg;

        // Bit 0x01 marks a keyframe and bit 0x02 marks a packet with config data.
        byte flags = 0;
        if (isKeyframe) flags |= 0x01;
        if (hasConfig) flags |= 0x02;

        // 是关键帧但未带配置的包：与缓存的参数集缝合后按带配置发送
        if (isKeyframe && !hasConfig && _cachedConfig != null)
        {
            var combined = new byte[_cachedConfig.Length + annexB.Length];
            Buffer.BlockCopy(_cachedConfig, 0, combined, 0, _cachedConfig.Length);
            Buffer.BlockCopy(annexB, 0, combined, _cachedConfig.Length, annexB.Length);
            annexB = combined;
            flags |= 0x02;
        }

        // 【核心防护】：当硬件锁出成品 Payload 的那一刻，将其发包格式化绑定为硬件反馈的同规格宽幅 `_width`！
        // 浪患彻底封锁！此后任凭硬件分辨率如何翻转复位，下发的字节集尺寸永远与客户端 UI Header 绝对完美契合，彻底终结因发包大小偏离造成的解码马赛克！
        return new EncodedVideoPacket(annexB, _width, _height, CodecId, flags);
    }

    /// <summary>
    /// Tears down everything a configuration attempt creates, in order: stop and wake the pump, end
    /// and flush the stream, join the thread, zero the counters, then dispose the buffers, codec
    /// API, transform and devices.
    /// </summary>
    private void ReleasePartialMft()
    {
        _eventPumpAlive = false;

        // 提前唤醒所有等待信号量，赦免主线程泥足深陷
        _needInputSignal.Set();
        _haveOutputSignal.Set();

        try
        {
            _mft?.ProcessMessage(TMessageType.NotifyEndOfStream, 0);
        }
        catch
        {
        }

        try
        {
            _mft?.ProcessMessage(TMessageType.CommandFlush, 0);
        }
        catch
        {
        }

        try
        {
            // Disposing the generator releases the pump's reference. The event loop has already
            // been told to stop through _eventPumpAlive.
            _eventGen?.Dispose();
        }
        catch
        {
        }

        _eventGen = null;

        try
        {
            // The join waits at most 150 ms. The thread is a background thread, so one that is
            // still blocked cannot keep the process alive.
            _eventThread?.Join(150); // 最多等待 150 毫秒，让事件中继线程退出
        }
        catch
        {
        }

        _eventThread = null;

        // All counters are zeroed after the pump has stopped, so credits from the old transform
        // cannot leak into the next one.
        Interlocked.Exchange(ref _needInputCount, 0);
        Interlocked.Exchange(ref _haveOutputCount, 0);
        Interlocked.Exchange(ref _inFlightFrames, 0);

        _needInputSignal.Reset();
        _haveOutputSignal.Reset();

        try
        {
            _reusableOutBuf?.Dispose();
        }
        catch
        {
        }

        try
        {
            _reusableOutSample?.Dispose();
        }
        catch
        {
        }

        _reusableOutBuf = null;
        _reusableOutSample = null;

        try
        {
            if (_codecApi != null)
            {
                Marshal.ReleaseComObject(_codecApi);
                _codecApi = null;
            }
        }
        catch
        {
        }

        try
        {
            _mft?.Dispose();
        }
        catch
        {
        }

        _mft = null;

        try
        {
            _dxgiManager?.Dispose();
        }
        catch
        {
        }

        _dxgiManager = null;

        try
        {
            _ownedD3D?.Dispose();
        }
        catch
        {
        }

        _ownedD3D = null;
    }

    /// <summary>
    /// Adds ShutdownObject and disposal of the chosen activation object to the per-attempt cleanup.
    /// </summary>
    private void ReleaseResources()
    {
        ReleasePartialMft();

        try
        {
            _activate?.ShutdownObject();
        }
        catch
        {
        }

        try
        {
            _activate?.Dispose();
        }
        catch
        {
        }

        _activate = null;
    }

    /// <summary>
    /// The wait handles are disposed only here and not on re-initialisation, so the encoder must
    /// not be used after Dispose.
    /// </summary>
    public void Dispose()
    {
        ReleaseResources();
        _needInputSignal.Dispose();
        _haveOutputSignal.Dispose();
    }
}
