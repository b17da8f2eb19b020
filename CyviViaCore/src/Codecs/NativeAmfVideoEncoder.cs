/*
 * Encodes screen frames to H.264 or HEVC by calling the AMD AMF runtime through raw native
 * pointers. Input is either a GPU NV12 texture, wrapped without copying, or BGRA pixels that are
 * converted to NV12 and copied into a host surface. Initialize uses the caller's D3D11 device or
 * builds one, binds an AMF context to it, creates the encoder component, sets rate control and
 * latency properties, then initialises the component. The synchronous path reruns Initialize
 * whenever the frame size changes. Frames pass through WrapInputSurface and
 * PrepareSurfaceForSubmit into the component, and packets come back through ExtractEncodedPacket.
 * The pipelined SubmitFrameOnly/WaitForNextEncodedPacket pair and the synchronous
 * EncodeInternalSync share the _inFlight counter, frame index and keyframe flag; only the counter
 * is updated with interlocked operations.
 */
using System.Runtime.InteropServices;
using CyviVia.Core.Capture;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace CyviVia.Core.Codecs;

// =====================================================================
// NativeAmfVideoEncoder
// 直接调用 amfrt64.dll 原生接口的 AMD AMF 硬件编码器，支持 D3D11 零拷贝输入
// =====================================================================
public sealed partial class NativeAmfVideoEncoder : IAsyncPipelinedVideoEncoder
{
    /// <summary>
    /// Result codes from the native calls. Submit treats AMF_OK and AMF_NEED_MORE_INPUT as accepted
    /// and retries on AMF_INPUT_FULL; output polling retries on AMF_REPEAT only when blocking.
    /// </summary>
    private const int AMF_OK = 0;
    private const int AMF_REPEAT = 24;
    private const int AMF_INPUT_FULL = 25;
    private const int AMF_NEED_MORE_INPUT = 44;

    /// <summary>
    /// Format and memory tags passed to component Init, InitDX11 and host surface allocation.
    /// </summary>
    private const int AMF_SURFACE_NV12 = 1;
    private const int AMF_DX11_0 = 110;
    private const int AMF_MEMORY_HOST = 1;

    /// <summary>
    /// Type tags written into AMFVariantStruct.type by its factory methods, so the runtime knows
    /// which union member to read.
    /// </summary>
    private const int AMF_VARIANT_BOOL = 1;
    private const int AMF_VARIANT_INT64 = 2;
    private const int AMF_VARIANT_SIZE = 5;
    private const int AMF_VARIANT_RATE = 7;

    /// <summary>
    /// Interface identifier passed to InterfaceQueryInterface in ExtractEncodedPacket to get the
    /// buffer view of an output data object.
    /// </summary>
    private static readonly AMFGuid IID_AMFBuffer = new AMFGuid(
            0xB04B7248, 0xB6F0, 0x4321, 0xB6, 0x91, 0xBA, 0xA4, 0x74, 0x0F, 0x9F, 0xCB);

    /// <summary>
    /// Sequential 16-byte layout (one uint, two ushorts, eight bytes), so the struct can be passed
    /// by pointer where the native side expects a GUID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AMFGuid
    {
        public uint data1;
        public ushort data2;
        public ushort data3;
        public byte d40, d41, d42, d43, d44, d45, d46, d47;
        public AMFGuid(uint d1, ushort d2, ushort d3, byte b0, byte b1, byte b2, byte b3, byte b4, byte b5, byte b6, byte b7)
        { data1 = d1; data2 = d2; data3 = d3; d40 = b0; d41 = b1; d42 = b2; d43 = b3; d44 = b4; d45 = b5; d46 = b6; d47 = b7; }
    }

    /// <summary>
    /// Variant passed to SetProperty. It has a type tag at offset 0 and a value area from offset 8,
    /// overlapped so that one 64-bit value or a pair of 32-bit values use the same bytes. padHigh
    /// fills the layout out to 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct AMFVariantStruct
    {
        [FieldOffset(0)] public int type;
        [FieldOffset(8)] public byte boolValue;
        [FieldOffset(8)] public long int64Value;
        [FieldOffset(8)] public int intA;
        [FieldOffset(12)] public int intB;
        [FieldOffset(16)] public long padHigh;

        public static AMFVariantStruct FromBool(bool v) => new AMFVariantStruct { type = AMF_VARIANT_BOOL, boolValue = (byte)(v ? 1 : 0) };
        public static AMFVariantStruct FromInt64(long v) => new AMFVariantStruct { type = AMF_VARIANT_INT64, int64Value = v };
        /// <summary>
        /// Size and rate both put their two numbers in intA and intB at offsets 8 and 12;
        /// FromSize(1920, 1080), for example, writes 1920 then 1080. The rate's unsigned parts are
        /// cast to int bit for bit.
        /// </summary>
        public static AMFVariantStruct FromSize(int w, int h) => new AMFVariantStruct { type = AMF_VARIANT_SIZE, intA = w, intB = h };
        public static AMFVariantStruct FromRate(uint num, uint den) => new AMFVariantStruct { type = AMF_VARIANT_RATE, intA = (int)num, intB = (int)den };
    }

    /// <summary>
    /// Static, so the runtime handle, factory and probe result are shared by every encoder
    /// instance. Initialize creates each context and component through this one _amfFactory, and
    /// the constructor requires IsAvailable to succeed first.
    /// </summary>
    private static IntPtr _amfDllHandle;
    private static IntPtr _amfFactory;
    private static bool _amfProbeDone;
    private static bool _amfAvailable;
    private static readonly object _amfInitLock = new();

    private readonly bool _useHevc;
    /// <summary>
    /// A caller-supplied device is used but never disposed here. _ownedD3D exists only when no
    /// device was passed, and ReleaseEncoder disposes it.
    /// </summary>
    private readonly ID3D11Device? _externalD3D;
    private ID3D11Device? _ownedD3D;
    private IntPtr _context;
    private IntPtr _encoder;
    private volatile bool _disposed;

    private int _width;
    private int _height;
    private int _fps;
    private int _bitrateKbps;
    /// <summary>
    /// Counts surfaces the encoder accepted whose packets have not yet been fetched. Each accepted
    /// submit increments it and each returned output decrements it, clamped at zero. Initialize and
    /// ReleaseEncoder reset it to zero.
    /// </summary>
    private int _inFlight;
    /// <summary>
    /// Presentation time is built as _frameIndex times _frameDuration100Ns. At 60 fps the duration
    /// is 10,000,000 / 60 = 166,666, so the fourth surface (index 3) gets 499,998.
    /// </summary>
    private long _frameIndex;
    private long _frameDuration100Ns;
    /// <summary>
    /// Starts true and is set again by Initialize and RequestKeyframe, so the first surface after
    /// construction or a size change is always forced. PrepareSurfaceForSubmit clears it when it
    /// applies it.
    /// </summary>
    private volatile bool _forceKeyframe = true;
    /// <summary>
    /// _cachedConfig keeps the last non-empty parameter set seen in output. _nv12Staging is a
    /// reusable conversion buffer for CPU frames, reallocated only when its required size changes.
    /// </summary>
    private byte[]? _cachedConfig;
    private byte[]? _nv12Staging;

    public byte CodecId => _useHevc ? (byte)3 : (byte)1;
    public string CodecName => (_useHevc ? "HEVC" : "H.264") + " (AMD Native AMF Zero-Copy VBR)";
    public bool PrefersGpuNv12 => true;
    public bool SupportsAsyncPipeline => true;
    public ID3D11Device? BoundD3DDevice => _externalD3D;
    public int Width => _width;
    public int Height => _height;
    /// <summary>
    /// Read with Volatile so a caller polling the pipeline on another thread sees the latest count.
    /// </summary>
    public int InFlightCount => Volatile.Read(ref _inFlight);

    /// <summary>
    /// Throws before any field is set if the runtime is unavailable. Initialize throws when the
    /// context or encoder cannot be created, so a constructed instance always holds both.
    /// </summary>
    public NativeAmfVideoEncoder(int width, int height, int fps, int bitrateKbps, bool useHevc = true, ID3D11Device? sharedD3D = null)
    {
        if (!IsAvailable())
            throw new InvalidOperationException("amfrt64.dll (AMD AMF Runtime) 不可用");

        _useHevc = useHevc;
        _externalD3D = sharedD3D;
        Initialize(width, height, fps, bitrateKbps);
    }

    /// <summary>
    /// Tears down any previous encoder first, so it doubles as the reinitialise path for size
    /// changes. Failures from context creation onwards call ReleaseEncoder before throwing.
    /// </summary>
    private unsafe void Initialize(int width, int height, int fps, int bitrateKbps)
    {
        ReleaseEncoder();

        // Dimensions are rounded down to even, because NV12 chroma covers two-by-two pixel blocks,
        // and floored at 320x240. So 1921x1081 becomes 1920x1080 and 300x200 becomes 320x240.
        _width = Math.Max(320, width & ~1);
        _height = Math.Max(240, height & ~1);
        _fps = Math.Clamp(fps, 10, 144);
        _bitrateKbps = Math.Clamp(bitrateKbps, 500, 500000);
        // Integer division, so 144 fps, for example, gives 69,444 units of 100 ns per frame.
        _frameDuration100Ns = 10_000_000L / _fps;
        _frameIndex = 0;
        Interlocked.Exchange(ref _inFlight, 0);
        _cachedConfig = null;
        _forceKeyframe = true;

        // Without a shared device, a hardware device is created with video and BGRA support. The
        // immediate context it returns is disposed at once, because only the device is handed to
        // AMF.
        var d3d = _externalD3D;
        if (d3d == null)
        {
            var levels = new[] { Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0 };
            var result = D3D11.D3D11CreateDevice(
                null, DriverType.Hardware, DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport,
                levels, out _ownedD3D, out _, out var ctx);
            if (result.Failure || _ownedD3D == null)
                throw new InvalidOperationException("AMD AMF 无法创建 D3D11 硬件设备");
            ctx?.Dispose();
            // Multithread protection and GPU thread priority are best effort: a failure in either
            // is swallowed and creation continues.
            try { using var mt = _ownedD3D.QueryInterface<ID3D11Multithread>(); mt.SetMultithreadProtected(true); } catch { }
            try { using var dxgi = _ownedD3D.QueryInterface<Vortice.DXGI.IDXGIDevice>(); dxgi.GPUThreadPriority = 7; } catch { }
            d3d = _ownedD3D;
        }

        // Order matters. The context comes from the shared factory, InitDX11 then binds it to the
        // device, and only after that can the encoder component be created in that context.
        IntPtr contextPtr = IntPtr.Zero;
        int res = FactoryCreateContext(_amfFactory, &contextPtr);
        if (res != AMF_OK || contextPtr == IntPtr.Zero)
        {
            ReleaseEncoder();
            throw new InvalidOperationException($"AMF CreateContext 失败: {res}");
        }
        _context = contextPtr;

        res = ContextInitDX11(_context, d3d.NativePointer, AMF_DX11_0);
        if (res != AMF_OK)
        {
            ReleaseEncoder();
            throw new InvalidOperationException($"AMF InitDX11 失败: {res}");
        }

        string componentId = _useHevc ? "AMFVideoEncoderHW_HEVC" : "AMFVideoEncoderVCE_AVC";
        IntPtr encoderPtr = IntPtr.Zero;
        // The component id is pinned as a UTF-16 char pointer only for the duration of the native
        // call.
        fixed (char* pId = componentId)
        {
            res = FactoryCreateComponent(_amfFactory, _context, pId, &encoderPtr);
        }
        if (res != AMF_OK || encoderPtr == IntPtr.Zero)
        {
            ReleaseEncoder();
            throw new InvalidOperationException($"AMF CreateComponent({componentId}) 失败: {res}");
        }
        _encoder = encoderPtr;

        // Worked example for 20000 kbps at 60 fps: peakBps is 20,000,000 and targetBps 17,600,000
        // (88%). The buffer is 20,000,000 / max(8, 12) = 1,666,666, raised to the 2,000,000 floor.
        // minQp is 19 and the intra floor is max(24, 18) = 24.
        long peakBps = Math.Clamp((long)_bitrateKbps * 1000L, 500_000L, 500_000_000L);
        long targetBps = Math.Max(500_000L, peakBps * 88L / 100L);
        long vbvBufferBits = Math.Clamp(peakBps / Math.Max(8, _fps / 5), 2_000_000L, 48_000_000L);
        long minQp = ComputeMinQp(bitrateKbps: _bitrateKbps, width: _width, fps: _fps);
        long minQpI = Math.Max(minQp + 5L, 18L);

        // Both branches set the same kinds of settings under each codec's own property names.
        // These are low-latency usage, size and rate, one reference frame, and a keyframe interval
        // of 30 seconds of frames (1800 at 60 fps). They also cover bitrate and buffer values, QP
        // bounds and a short query timeout.
        if (_useHevc)
        {
            SetPropInt64(_encoder, "HevcUsage", 1L);
            SetPropInt64(_encoder, "HevcQualityPreset", 10L);
            SetPropBool(_encoder, "LowLatencyInternal", true);
            SetPropSize(_encoder, "HevcFrameSize", _width, _height);
            SetPropRate(_encoder, "HevcFrameRate", (uint)_fps, 1);
            SetPropInt64(_encoder, "HevcProfile", 1L);
            SetPropInt64(_encoder, "HevcTier", 1L);
            SetPropInt64(_encoder, "HevcProfileLevel", _width >= 3840 ? 186L : 156L);
            SetPropInt64(_encoder, "HevcMaxNumRefFrames", 1L);
            SetPropInt64(_encoder, "HevcGOPSize", _fps * 30L);
            SetPropInt64(_encoder, "HevcGOPSPerIDR", 1L);
            SetPropInt64(_encoder, "HevcHeaderInsertionMode", 2L);
            SetPropBool(_encoder, "HevcMultiHwInstanceEncode", false);

            // The first rate control mode is tried; if the encoder rejects the value, the other
            // one is set instead.
            if (SetPropInt64(_encoder, "HevcRateControlMethod", 1L) != AMF_OK)
                SetPropInt64(_encoder, "HevcRateControlMethod", 2L);

            SetPropInt64(_encoder, "HevcTargetBitrate", targetBps);
            SetPropInt64(_encoder, "HevcPeakBitrate", peakBps);
            SetPropInt64(_encoder, "HevcVBVBufferSize", vbvBufferBits);
            SetPropInt64(_encoder, "HevcMinQP_I", minQpI);
            SetPropInt64(_encoder, "HevcMinQP_P", minQp);
            SetPropInt64(_encoder, "HevcMaxQP_I", 48L);
            SetPropInt64(_encoder, "HevcMaxQP_P", 51L);
            SetPropBool(_encoder, "HevcFillerDataEnable", false);
            SetPropBool(_encoder, "HevcEnforceHRD", false);
            SetPropBool(_encoder, "HevcRateControlSkipFrameEnable", false);
            SetPropBool(_encoder, "HevcEnableVBAQ", false);
            SetPropBool(_encoder, "HevcEnablePreAnalysis", false);
            SetPropBool(_encoder, "HevcRateControlPreAnalysisEnable", false);
            SetPropBool(_encoder, "HevcHighMotionQualityBoostEnable", false);
            // Half-pixel motion search stays on unless the stream is both at least 3840 wide and
            // at least 90 fps.
            SetPropBool(_encoder, "HevcHalfPixel", _width < 3840 || _fps < 90);
            SetPropBool(_encoder, "HevcQuarterPixel", false);
            // This query timeout (and QueryTimeout in the AVC branch) is the value
            // PollEncodedOutputSync restores after each non-blocking poll.
            SetPropInt64(_encoder, "HevcInputQueueSize", 8L);
            SetPropInt64(_encoder, "HevcQueryTimeout", 8L);
        }
        else
        {
            SetPropInt64(_encoder, "Usage", 1L);
            SetPropInt64(_encoder, "QualityPreset", 1L);
            SetPropBool(_encoder, "LowLatencyInternal", true);
            SetPropSize(_encoder, "FrameSize", _width, _height);
            SetPropRate(_encoder, "FrameRate", (uint)_fps, 1);
            SetPropInt64(_encoder, "Profile", _width >= 2560 || _bitrateKbps > 30000 ? 100L : 77L);
            SetPropInt64(_encoder, "ProfileLevel", _width >= 3840 ? 62L : 52L);
            SetPropInt64(_encoder, "BPicturesPattern", 0L);
            SetPropInt64(_encoder, "MaxNumRefFrames", 1L);
            SetPropInt64(_encoder, "IDRPeriod", _fps * 30L);

            if (SetPropInt64(_encoder, "RateControlMethod", 3L) != AMF_OK)
                SetPropInt64(_encoder, "RateControlMethod", 2L);

            SetPropInt64(_encoder, "TargetBitrate", targetBps);
            SetPropInt64(_encoder, "PeakBitrate", peakBps);
            SetPropInt64(_encoder, "VBVBufferSize", vbvBufferBits);
            SetPropInt64(_encoder, "MinQP", minQp);
            SetPropInt64(_encoder, "MaxQP", 51L);
            SetPropBool(_encoder, "FillerDataEnable", false);
            SetPropBool(_encoder, "EnforceHRD", false);
            SetPropBool(_encoder, "RateControlSkipFrameEnable", false);
            SetPropBool(_encoder, "EnableVBAQ", false);
            SetPropBool(_encoder, "EnablePreAnalysis", false);
            SetPropInt64(_encoder, "RateControlPreanalysisEnable", 0L);
            SetPropBool(_encoder, "HighMotionQualityBoostEnable", false);
            SetPropBool(_encoder, "HalfPixel", _width < 3840 || _fps < 90);
            SetPropBool(_encoder, "QuarterPixel", false);
            SetPropInt64(_encoder, "QueryTimeout", 8L);
        }

        // If Init fails with the chosen rate control mode, it is retried once with the fallback
        // mode. A second failure releases everything and throws.
        res = ComponentInit(_encoder, AMF_SURFACE_NV12, _width, _height);
        if (res != AMF_OK)
        {
            if (_useHevc) SetPropInt64(_encoder, "HevcRateControlMethod", 2L);
            else SetPropInt64(_encoder, "RateControlMethod", 2L);
            res = ComponentInit(_encoder, AMF_SURFACE_NV12, _width, _height);
        }

        if (res != AMF_OK)
        {
            ReleaseEncoder();
            throw new InvalidOperationException($"AMF Component::Init({_width}x{_height}) 失败: {res}");
        }
    }

    /// <summary>
    /// Only sets a flag; the request takes effect on the next surface prepared by
    /// PrepareSurfaceForSubmit, from either submit path.
    /// </summary>
    public void RequestKeyframe() => _forceKeyframe = true;

    /// <summary>
    /// Lower bitrates get a higher QP floor. At 3840 wide and 90 fps or more, floors below 15 are
    /// raised to 15: 250000 kbps gives 12, which becomes 15 at 4K 120 fps but stays 12 at 1080p.
    /// </summary>
    public static long ComputeMinQp(int bitrateKbps, int width = 1920, int fps = 60)
    {
        long minQp = bitrateKbps switch
        {
            >= 200000 => 12,
            >= 100000 => 14,
            >= 50000 => 16,
            >= 20000 => 19,
            >= 10000 => 22,
            _ => 26
        };

        if (width >= 3840 && fps >= 90 && minQp < 15) return 15;
        return minQp;
    }

    public void UpdateDynamicBitrate(int newBitrateKbps)
    {
        if (_disposed || _encoder == IntPtr.Zero) return;
        int br = Math.Clamp(newBitrateKbps, 2000, 500000);
        // A change is applied only when the clamped rate differs from the current one by at least
        // the larger of 500 kbps and 5%. At 20000 kbps the step is 1000, so 20800 is dropped and
        // 21000 is applied.
        if (Math.Abs(br - _bitrateKbps) < Math.Max(500, _bitrateKbps / 20)) return;
        _bitrateKbps = br;

        // Uses the same derivations as Initialize, but rewrites only the rate, buffer and QP floor
        // properties on the live encoder. Size, profile and rate control mode stay as Initialize
        // set them.
        long peakBps = (long)br * 1000L;
        long targetBps = Math.Max(500_000L, peakBps * 88L / 100L);
        long vbvBufferBits = Math.Clamp(peakBps / Math.Max(8, _fps / 5), 2_000_000L, 48_000_000L);
        long minQp = ComputeMinQp(bitrateKbps: br, width: _width, fps: _fps);
        long minQpI = Math.Max(minQp + 5L, 18L);

        if (_useHevc)
        {
            SetPropInt64(_encoder, "HevcTargetBitrate", targetBps);
            SetPropInt64(_encoder, "HevcPeakBitrate", peakBps);
            SetPropInt64(_encoder, "HevcVBVBufferSize", vbvBufferBits);
            SetPropInt64(_encoder, "HevcMinQP_I", minQpI);
            SetPropInt64(_encoder, "HevcMinQP_P", minQp);
        }
        else
        {
            SetPropInt64(_encoder, "TargetBitrate", targetBps);
            SetPropInt64(_encoder, "PeakBitrate", peakBps);
            SetPropInt64(_encoder, "VBVBufferSize", vbvBufferBits);
            SetPropInt64(_encoder, "MinQP", minQp);
        }
    }

    /// <summary>
    /// Pipelined half: wraps and submits one frame without fetching output, to be paired with
    /// WaitForNextEncodedPacket. Returns false, rather than reinitialising, when the even-rounded
    /// frame size, raised to the 320x240 floor, differs from the encoder's.
    /// </summary>
    public bool SubmitFrameOnly(CapturedFrame frame, long timestamp100Ns, CancellationToken ct)
    {
        if (_disposed || _encoder == IntPtr.Zero || _context == IntPtr.Zero) return false;

        int w = frame.Width & ~1;
        int h = frame.Height & ~1;
        if (Math.Max(320, w) != _width || Math.Max(240, h) != _height) return false;

        // The in-flight cap is 4 for 4K at 90 fps or more, 3 for other 90+ fps streams and 2
        // otherwise. At the cap, it spins for about 10 ms waiting for output to be fetched. It
        // then still submits unless the count has reached two over the cap: with cap 2, a count of
        // 3 submits and 4 returns false.
        int inFlightLimit = _width >= 3840 && _fps >= 90 ? 4 : _fps >= 90 ? 3 : 2;
        if (Volatile.Read(ref _inFlight) >= inFlightLimit)
        {
            var spin = new SpinWait();
            long deadline = Environment.TickCount64 + 10;
            while (!_disposed && !ct.IsCancellationRequested
                && Volatile.Read(ref _inFlight) >= inFlightLimit
                && Environment.TickCount64 < deadline)
            {
                spin.SpinOnce();
            }
            if (Volatile.Read(ref _inFlight) >= inFlightLimit + 2) return false;
        }

        // WrapInputSurface prefers the GPU texture and falls back to BGRA pixels; with neither,
        // nothing is submitted.
        IntPtr surface = WrapInputSurface(frame.GpuNv12Texture, MfCodecCommon.PadBgraToSize(frame.BgraData, w, h, _width, _height));
        if (surface == IntPtr.Zero) return false;

        try
        {
            // The frame index advances and a pending keyframe request is consumed here, before
            // submission, so a rejected submit still uses them up.
            PrepareSurfaceForSubmit(surface);
            int res = ComponentSubmitInput(_encoder, surface);
            int retry = 0;
            // An AMF_INPUT_FULL reply is retried up to eight times with a 1 ms sleep, stopping
            // early on disposal or cancellation.
            while (res == AMF_INPUT_FULL && retry++ < 8 && !_disposed && !ct.IsCancellationRequested)
            {
                Thread.Sleep(1);
                res = ComponentSubmitInput(_encoder, surface);
            }
            if (res == AMF_OK || res == AMF_NEED_MORE_INPUT)
            {
                // Only accepted submits count toward _inFlight.
                Interlocked.Increment(ref _inFlight);
                return true;
            }
            return false;
        }
        finally
        {
            // The local surface reference is released on every path, whether or not the encoder
            // accepted it.
            InterfaceRelease(surface);
        }
    }

    /// <summary>
    /// Makes a single query using the encoder's configured query timeout. Any result other than
    /// AMF_OK with a data pointer, AMF_REPEAT included, yields null and leaves _inFlight unchanged.
    /// </summary>
    public unsafe EncodedVideoPacket? WaitForNextEncodedPacket(CancellationToken ct)
    {
        if (_disposed || _encoder == IntPtr.Zero || ct.IsCancellationRequested) return null;

        IntPtr dataPtr = IntPtr.Zero;
        int res = ComponentQueryOutput(_encoder, &dataPtr);
        if (res != AMF_OK || dataPtr == IntPtr.Zero) return null;

        // The decrement is clamped back to zero, so output that arrives after a reset cannot drive
        // the count negative.
        if (Interlocked.Decrement(ref _inFlight) < 0) Interlocked.Exchange(ref _inFlight, 0);

        return ExtractEncodedPacket(dataPtr);
    }

    /// <summary>
    /// Synchronous entry point; when both inputs are present, the GPU texture is used.
    /// </summary>
    public EncodedVideoPacket? EncodeFrame(CapturedFrame frame, long timestamp100Ns)
    {
        if (_disposed || _encoder == IntPtr.Zero) return null;

        if (frame.GpuNv12Texture != null)
            return EncodeInternalSync(frame.GpuNv12Texture, null, frame.Width, frame.Height);
        else if (frame.BgraData != null)
            return EncodeInternalSync(null, frame.BgraData, frame.Width, frame.Height);

        return null;
    }

    public EncodedVideoPacket? Encode(byte[] bgraData, int width, int height, long timestamp100Ns)
    {
        if (_disposed || _encoder == IntPtr.Zero) return null;
        return EncodeInternalSync(null, bgraData, width, height);
    }

    /// <summary>
    /// Returns a surface reference or IntPtr.Zero, and callers release any non-zero result. The GPU
    /// path wraps the existing D3D11 texture without copying pixels. The CPU path converts to NV12
    /// in _nv12Staging, allocates a host-memory surface and copies the planes in.
    /// </summary>
    private unsafe IntPtr WrapInputSurface(ID3D11Texture2D? gpuNv12, byte[]? cpuBgra)
    {
        IntPtr surface = IntPtr.Zero;
        if (gpuNv12 != null)
        {
            int surfRes = ContextCreateSurfaceFromDX11Native(_context, gpuNv12.NativePointer, &surface, IntPtr.Zero);
            if (surfRes != AMF_OK) return IntPtr.Zero;
            return surface;
        }
        else if (cpuBgra != null)
        {
            // NV12 is a full-size luma plane followed by a half-height interleaved chroma plane,
            // so 1920x1080 needs 1920*1080*3/2 = 3,110,400 bytes.
            int nv12Size = _width * _height * 3 / 2;
            if (_nv12Staging == null || _nv12Staging.Length != nv12Size) _nv12Staging = new byte[nv12Size];
            MfCodecCommon.ConvertBgraToNv12(cpuBgra, _nv12Staging, _width, _height);

            int surfRes = ContextAllocSurface(_context, AMF_MEMORY_HOST, AMF_SURFACE_NV12, _width, _height, &surface);
            if (surfRes != AMF_OK || surface == IntPtr.Zero) return IntPtr.Zero;

            // On copy failure the newly allocated surface is released here, since the caller only
            // releases surfaces it receives.
            if (!CopyNv12ToHostSurface(surface, _nv12Staging, _width, _height))
            {
                InterfaceRelease(surface);
                return IntPtr.Zero;
            }
            return surface;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Stamps pts and duration. If a keyframe is pending, it also sets forced-picture and
    /// header-insertion properties on this surface only, using each codec's property names.
    /// </summary>
    private void PrepareSurfaceForSubmit(IntPtr surface)
    {
        long pts = _frameIndex * _frameDuration100Ns;
        DataSetPts(surface, pts);
        DataSetDuration(surface, _frameDuration100Ns);
        _frameIndex++;

        if (_forceKeyframe)
        {
            _forceKeyframe = false;
            if (_useHevc)
            {
                SetPropInt64(surface, "HevcForcePictureType", 2L);
                SetPropBool(surface, "HevcInsertHeader", true);
            }
            else
            {
                SetPropInt64(surface, "ForcePictureType", 2L);
                SetPropBool(surface, "InsertSPS", true);
                SetPropBool(surface, "InsertPPS", true);
            }
        }
    }

    /// <summary>
    /// A size change triggers a full Initialize, which rebuilds the context and encoder, resets the
    /// frame index and forces a keyframe. If that throws, the exception reaches the caller.
    /// </summary>
    private EncodedVideoPacket? EncodeInternalSync(ID3D11Texture2D? gpuNv12, byte[]? cpuBgra, int width, int height)
    {
        width &= ~1;
        height &= ~1;
        // Compared after the same 320x240 floor that Initialize applies, so a smaller frame does
        // not rebuild the encoder every time.
        if (Math.Max(320, width) != _width || Math.Max(240, height) != _height) Initialize(width, height, _fps, _bitrateKbps);
        if (_encoder == IntPtr.Zero || _context == IntPtr.Zero) return null;

        IntPtr surface = WrapInputSurface(gpuNv12, MfCodecCommon.PadBgraToSize(cpuBgra, width, height, _width, _height));
        if (surface == IntPtr.Zero) return null;

        try
        {
            PrepareSurfaceForSubmit(surface);
            EncodedVideoPacket? output = null;
            int res = ComponentSubmitInput(_encoder, surface);

            // When the queue is full, one packet is drained with a blocking poll and submission is
            // retried once. That drained packet is what gets returned; the new frame's output is
            // left for a later call.
            if (res == AMF_INPUT_FULL)
            {
                output = PollEncodedOutputSync(blockOnWait: true);
                res = ComponentSubmitInput(_encoder, surface);
            }

            if (res == AMF_OK || res == AMF_NEED_MORE_INPUT)
            {
                int inFlight = Interlocked.Increment(ref _inFlight);
                if (output != null) return output;

                // Waits for output only once enough frames are queued: the threshold is 3 at 90+
                // fps, 2 above 45 fps and 1 otherwise. At 60 fps the first frame (count 1) polls
                // without waiting and the second (count 2) waits.
                int releaseThreshold = _fps >= 90 ? 3 : _fps > 45 ? 2 : 1;
                bool block = inFlight >= releaseThreshold;
                return PollEncodedOutputSync(blockOnWait: block);
            }
            return output;
        }
        finally
        {
            InterfaceRelease(surface);
        }
    }

    /// <summary>
    /// Non-blocking drain for leftover output; does nothing when no frames are counted in flight.
    /// </summary>
    public EncodedVideoPacket? TryFlushPendingOutput()
    {
        if (_disposed || _encoder == IntPtr.Zero || Volatile.Read(ref _inFlight) <= 0) return null;
        return PollEncodedOutputSync(blockOnWait: false);
    }

    /// <summary>
    /// A non-blocking poll sets the encoder's query timeout to 0 for this one call and restores it
    /// to 8 afterwards, so this method temporarily changes shared encoder state. A blocking poll
    /// that gets AMF_REPEAT queries up to three more times.
    /// </summary>
    private unsafe EncodedVideoPacket? PollEncodedOutputSync(bool blockOnWait)
    {
        if (_encoder == IntPtr.Zero) return null;

        if (!blockOnWait)
            SetPropInt64(_encoder, _useHevc ? "HevcQueryTimeout" : "QueryTimeout", 0L);

        IntPtr dataPtr = IntPtr.Zero;
        int res = ComponentQueryOutput(_encoder, &dataPtr);

        if (!blockOnWait)
            SetPropInt64(_encoder, _useHevc ? "HevcQueryTimeout" : "QueryTimeout", 8L);

        if (res == AMF_REPEAT && blockOnWait)
        {
            for (int i = 0; i < 3 && res == AMF_REPEAT; i++)
                res = ComponentQueryOutput(_encoder, &dataPtr);
        }

        if (res != AMF_OK || dataPtr == IntPtr.Zero) return null;
        if (Interlocked.Decrement(ref _inFlight) < 0) Interlocked.Exchange(ref _inFlight, 0);

        return ExtractEncodedPacket(dataPtr);
    }

    /// <summary>
    /// Takes ownership of dataPtr and always releases it, along with the buffer view obtained by
    /// QueryInterface. Payloads that are empty or larger than 32 MiB (33,554,432 bytes) are dropped
    /// and yield null.
    /// </summary>
    private unsafe EncodedVideoPacket? ExtractEncodedPacket(IntPtr dataPtr)
    {
        byte[]? encoded = null;
        IntPtr bufferIface = IntPtr.Zero;

        try
        {
            var iidBuffer = IID_AMFBuffer;
            int rc = InterfaceQueryInterface(dataPtr, &iidBuffer, &bufferIface);
            if (rc == AMF_OK && bufferIface != IntPtr.Zero)
            {
                nuint size = BufferGetSize(bufferIface);
                IntPtr nativePtr = BufferGetNative(bufferIface);
                if (size > 0 && nativePtr != IntPtr.Zero && size <= 32 * 1024 * 1024)
                {
                    encoded = new byte[(int)size];
                    Marshal.Copy(nativePtr, encoded, 0, (int)size);
                }
            }
        }
        finally
        {
            if (bufferIface != IntPtr.Zero) InterfaceRelease(bufferIface);
            InterfaceRelease(dataPtr);
        }

        if (encoded == null || encoded.Length == 0) return null;

        // Flag value 1 marks a keyframe and 2 marks parameter sets, as the viewer's decoder reads
        // them. A keyframe that carries no parameter sets is prefixed with the cached config and
        // flagged as carrying it.
        MfCodecCommon.InspectAnnexB(encoded, _useHevc, out var hasConfig, out var isKeyframe, out var config);
        if (config is { Length: > 0 }) _cachedConfig = config;

        byte flags = 0;
        if (isKeyframe) flags |= 1;
        if (hasConfig) flags |= 2;

        if (isKeyframe && !hasConfig && _cachedConfig != null)
        {
            byte[] combined = new byte[_cachedConfig.Length + encoded.Length];
            Buffer.BlockCopy(_cachedConfig, 0, combined, 0, _cachedConfig.Length);
            Buffer.BlockCopy(encoded, 0, combined, _cachedConfig.Length, encoded.Length);
            encoded = combined;
            flags |= 2;
        }

        return new EncodedVideoPacket(encoded, _width, _height, CodecId, flags);
    }

    /// <summary>
    /// Plane 0 is luma and plane 1 is interleaved chroma. Source rows are packed at width bytes,
    /// while destination rows sit at each plane's pitch, so each row is copied separately. For
    /// 1920x1080 that is 1080 luma rows, then 540 chroma rows read from offset 2,073,600.
    /// </summary>
    private static unsafe bool CopyNv12ToHostSurface(IntPtr surface, byte[] nv12, int width, int height)
    {
        IntPtr planeY = SurfaceGetPlaneAt(surface, 0);
        IntPtr planeUV = SurfaceGetPlaneAt(surface, 1);
        if (planeY == IntPtr.Zero || planeUV == IntPtr.Zero) return false;

        int yPitch = PlaneGetHPitch(planeY);
        IntPtr yNative = PlaneGetNative(planeY);
        int uvPitch = PlaneGetHPitch(planeUV);
        IntPtr uvNative = PlaneGetNative(planeUV);
        if (yNative == IntPtr.Zero || uvNative == IntPtr.Zero) return false;

        fixed (byte* pSrc = nv12)
        {
            byte* pYDst = (byte*)yNative;
            for (int r = 0; r < height; r++)
                Buffer.MemoryCopy(pSrc + r * width, pYDst + r * yPitch, yPitch, width);

            byte* pSrcUV = pSrc + width * height;
            byte* pUVDst = (byte*)uvNative;
            int uvRows = height / 2;
            for (int r = 0; r < uvRows; r++)
                Buffer.MemoryCopy(pSrcUV + r * width, pUVDst + r * uvPitch, uvPitch, width);
        }
        return true;
    }

    /// <summary>
    /// Reads the object's first pointer as its method table and returns the function pointer at the
    /// given index.
    /// </summary>
    private static unsafe IntPtr GetVtblSlot(IntPtr obj, int slot)
    {
        IntPtr vtbl = *(IntPtr*)obj;
        return ((IntPtr*)vtbl)[slot];
    }

    private static int SetPropBool(IntPtr obj, string name, bool v) => SetProperty(obj, name, AMFVariantStruct.FromBool(v));
    private static int SetPropInt64(IntPtr obj, string name, long v) => SetProperty(obj, name, AMFVariantStruct.FromInt64(v));
    private static int SetPropSize(IntPtr obj, string name, int w, int h) => SetProperty(obj, name, AMFVariantStruct.FromSize(w, h));
    private static int SetPropRate(IntPtr obj, string name, uint num, uint den) => SetProperty(obj, name, AMFVariantStruct.FromRate(num, den));

    /// <summary>
    /// The encoder is flushed, terminated and released before the context it was created in is
    /// terminated and released. Each step swallows exceptions so teardown continues. Only the owned
    /// D3D device is disposed; a shared one stays with the caller.
    /// </summary>
    private void ReleaseEncoder()
    {
        if (_encoder != IntPtr.Zero)
        {
            try { ComponentFlush(_encoder); } catch { }
            try { ComponentTerminate(_encoder); } catch { }
            try { InterfaceRelease(_encoder); } catch { }
            _encoder = IntPtr.Zero;
        }
        if (_context != IntPtr.Zero)
        {
            try { ContextTerminate(_context); } catch { }
            try { InterfaceRelease(_context); } catch { }
            _context = IntPtr.Zero;
        }
        try { _ownedD3D?.Dispose(); } catch { }
        _ownedD3D = null;
        Interlocked.Exchange(ref _inFlight, 0);
    }

    /// <summary>
    /// Idempotent: the volatile _disposed flag is set before teardown, so the public methods that
    /// check it start returning early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReleaseEncoder();
    }
}
