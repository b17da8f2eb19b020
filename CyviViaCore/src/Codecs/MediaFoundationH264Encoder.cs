/*
 * Software H.264 through the in-box Media Foundation encoder transform, a synchronous MFT. BGRA frames
 * are converted to NV12 on the CPU, submitted, and output is collected straight after each input. The
 * host uses it when no hardware encoder configures, before falling back to JPEG. A size change
 * rebuilds the transform.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace CyviVia.Core.Codecs;

/// <summary>
/// Runs one software encoder transform at a time, rebuilding it when the frame size changes, and
/// returns at most one packet for each frame submitted.
/// </summary>
public sealed class MediaFoundationH264Encoder : IVideoEncoder
{
    private readonly int _fps;
    private readonly int _bitrateKbps;
    private readonly long _frameDuration100Ns;

    /// <summary>
    /// The first activate object from the enumeration; released in Release together with the
    /// transform.
    /// </summary>
    private IMFActivate? _activate;
    private IMFTransform? _mft;
    /// <summary>
    /// Stays null when the transform does not expose ICodecAPI; the setters are then called with
    /// null.
    /// </summary>
    private MfCodecCommon.ICodecAPI? _codecApi;
    /// <summary>
    /// When the transform does not allocate output samples, one sample and buffer are reused for
    /// every ProcessOutput call.
    /// </summary>
    private bool _providesSamples;
    private IMFSample? _reusableOutSample;
    private IMFMediaBuffer? _reusableOutBuf;
    private byte[]? _nv12Buffer;
    /// <summary>
    /// The last parameter sets seen in the output, put in front of IDR packets that lack them.
    /// </summary>
    private byte[]? _cachedConfig;
    private long _frameIndex;
    /// <summary>
    /// Volatile because RequestKeyframe may run on another thread; starts true so the first frame
    /// is a keyframe.
    /// </summary>
    private volatile bool _forceKeyframe = true;

    public MediaFoundationH264Encoder(int width, int height, int fps, int bitrateKbps)
    {
        MfCodecCommon.EnsureMfStartup();
        // For example, 240 fps becomes 144 and 5 fps becomes 10.
        _fps = Math.Clamp(fps, 10, 144);
        _bitrateKbps = Math.Clamp(bitrateKbps, 500, 500000);
        // Integer division: 60 fps gives 166666 units of 100 ns per frame.
        _frameDuration100Ns = 10000000L / _fps;
        Initialize(width, height);
    }

    public byte CodecId => 1;
    public string CodecName => "H.264 (Software MFT)";
    public bool PrefersGpuNv12 => false;
    public int Width { get; private set; }
    public int Height { get; private set; }

    public void RequestKeyframe() => _forceKeyframe = true;

    private void Initialize(int width, int height)
    {
        Release();
        // Rounds each dimension down to even, as NV12 needs: 1366x767 becomes 1366x766.
        Width = width & ~1;
        Height = height & ~1;
        _frameIndex = 0;
        _cachedConfig = null;
        _forceKeyframe = true;

        // 只枚举同步（软件）编码器，取排序后的第一个，其余释放。
        var outInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MfCodecCommon.MFVideoFormat_H264 };
        MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, MftEnumFlag.Syncmft | MftEnumFlag.Sortandfilter,
            null, outInfo, out IntPtr pActivate, out uint count);
        if (count == 0 || pActivate == IntPtr.Zero)
            throw new InvalidOperationException("未找到软件 H.264 编码器 MFT");
        try
        {
            // Keeps the first (best sorted) activate object and disposes the others before the
            // array is freed.
            for (var i = 0; i < count; i++)
            {
                var act = new IMFActivate(Marshal.ReadIntPtr(pActivate, i * IntPtr.Size));
                if (_activate == null) _activate = act;
                else act.Dispose();
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(pActivate);
        }

        _mft = _activate!.ActivateObject<IMFTransform>();
        try
        {
            var iid = MfCodecCommon.IID_ICodecAPI;
            if (Marshal.QueryInterface(_mft.NativePointer, in iid, out var codecPtr) == 0 && codecPtr != IntPtr.Zero)
            {
                _codecApi = (MfCodecCommon.ICodecAPI)Marshal.GetObjectForIUnknown(codecPtr);
                Marshal.Release(codecPtr);
            }
        }
        catch
        {
        }

        MfCodecCommon.TrySetCodecBool(_codecApi, MfCodecCommon.CODECAPI_AVLowLatencyMode, true);
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncMPVDefaultBPictureCount, 0u);
        // The GOP is 30 seconds of frames: 60 fps gives 1800.
        MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncMPVGOPSize, (uint)(_fps * 30));

        // Encoder MFTs take the output type before the input type.
        using (var outType = MediaFactory.MFCreateMediaType())
        {
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, MfCodecCommon.MFVideoFormat_H264);
            // Kbps converted to bits per second: 100000 becomes 100,000,000.
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(_bitrateKbps * 1000));
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outType.Set(MediaTypeAttributeKeys.FrameSize, MfCodecCommon.PackUInt64((uint)Width, (uint)Height));
            outType.Set(MediaTypeAttributeKeys.FrameRate, MfCodecCommon.PackUInt64((uint)_fps, 1u));
            outType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfCodecCommon.PackUInt64(1u, 1u));
            outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 77u);
            _mft.SetOutputType(0, outType, 0);
        }

        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, MfCodecCommon.MFVideoFormat_NV12);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            inType.Set(MediaTypeAttributeKeys.FrameSize, MfCodecCommon.PackUInt64((uint)Width, (uint)Height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, MfCodecCommon.PackUInt64((uint)_fps, 1u));
            inType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MfCodecCommon.PackUInt64(1u, 1u));
            _mft.SetInputType(0, inType, 0);
        }

        var info = _mft.GetOutputStreamInfo(0);
        // When neither flag bit is set, the caller must supply the output sample.
        _providesSamples = (info.Flags & 0x300) != 0;
        if (!_providesSamples)
        {
            _reusableOutSample = MediaFactory.MFCreateSample();
            // At least one NV12 frame's size: 1920x1080 gives 1920*1080*3/2 = 3,110,400 bytes.
            _reusableOutBuf = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, Width * Height * 3 / 2));
            _reusableOutSample.AddBuffer(_reusableOutBuf);
        }

        // Streaming is started here, before the first ProcessInput.
        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    public EncodedVideoPacket? Encode(byte[] bgraData, int width, int height, long timestamp100Ns)
    {
        // The incoming size is rounded down to even before comparing, so odd sizes do not rebuild
        // the transform on every frame.
        if ((width & ~1) != Width || (height & ~1) != Height)
            Initialize(width, height);
        if (_mft == null) return null;

        if (_forceKeyframe)
        {
            _forceKeyframe = false;
            // The flag is cleared before the request, so a RequestKeyframe arriving during
            // encoding is kept for the next frame.
            MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncVideoForceKeyFrame, 1u);
        }

        var nv12Size = Width * Height * 3 / 2;
        if (_nv12Buffer == null || _nv12Buffer.Length != nv12Size)
            _nv12Buffer = new byte[nv12Size];
        MfCodecCommon.ConvertBgraToNv12(bgraData, _nv12Buffer, Width, Height);

        using (var sample = MediaFactory.MFCreateSample())
        using (var buf = MediaFactory.MFCreateMemoryBuffer(nv12Size))
        {
            buf.Lock(out var p, out _, out _);
            try
            {
                Marshal.Copy(_nv12Buffer, 0, p, nv12Size);
            }
            finally
            {
                buf.Unlock();
            }

            // CurrentLength has to be set, or the buffer counts as holding no data.
            buf.CurrentLength = nv12Size;
            sample.AddBuffer(buf);
            // Sample time comes from the frame counter: frame 3 at 60 fps is 3 * 166666 = 499998.
            sample.SampleTime = _frameIndex * _frameDuration100Ns;
            sample.SampleDuration = _frameDuration100Ns;
            _frameIndex++;
            _mft.ProcessInput(0, sample, 0);
        }

        // Exactly one output pull per input; null while the transform still needs more input.
        return DrainOutput();
    }

    /// <summary>
    /// Pulls one output sample; a failed ProcessOutput (for example, more input needed) gives null.
    /// Flags: 0x01 = IDR, 0x02 = carries parameter sets. An IDR without them gets the cached ones
    /// in front.
    /// </summary>
    private EncodedVideoPacket? DrainOutput()
    {
        var outBuf = new OutputDataBuffer { StreamID = 0 };
        if (!_providesSamples)
        {
            // The reused buffer is reset to length 0 so the transform writes from the start.
            _reusableOutBuf!.CurrentLength = 0;
            outBuf.Sample = _reusableOutSample;
        }

        if (_mft!.ProcessOutput(ProcessOutputFlags.None, 1, ref outBuf, out _).Failure || outBuf.Sample == null)
            return null;

        byte[]? annexB = null;
        try
        {
            using var mediaBuf = outBuf.Sample.ConvertToContiguousBuffer();
            mediaBuf.Lock(out var ptr, out _, out var len);
            try
            {
                if (len > 0)
                {
                    annexB = new byte[len];
                    Marshal.Copy(ptr, annexB, 0, len);
                }
            }
            finally
            {
                mediaBuf.Unlock();
            }
        }
        finally
        {
            // Only a transform-allocated sample is disposed; the reused one survives for the next
            // call.
            if (_providesSamples) outBuf.Sample.Dispose();
        }

        if (annexB == null) return null;

        MfCodecCommon.InspectAnnexB(annexB, false, out var hasConfig, out var hasIdr, out var cfg);
        // The cache is refreshed whenever parameter sets appear, even in packets that are not IDR.
        if (cfg is { Length: > 0 }) _cachedConfig = cfg;
        if (hasIdr && !hasConfig && _cachedConfig != null)
        {
            annexB = [.. _cachedConfig, .. annexB];
            hasConfig = true;
        }

        // An IDR packet that got the cached sets in front is flagged 0x03; an ordinary frame is
        // flagged 0.
        var flags = (byte)((hasIdr ? 0x01 : 0) | (hasConfig ? 0x02 : 0));
        return new EncodedVideoPacket(annexB, Width, Height, CodecId, flags);
    }

    private void Release()
    {
        // End of stream and flush are sent before the transform is disposed; each step is guarded
        // so one failure does not stop the rest.
        try { _mft?.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
        try { _mft?.ProcessMessage(TMessageType.CommandFlush, 0); } catch { }
        try { _reusableOutBuf?.Dispose(); } catch { }
        try { _reusableOutSample?.Dispose(); } catch { }
        _reusableOutBuf = null;
        _reusableOutSample = null;
        if (_codecApi != null)
        {
            try { Marshal.ReleaseComObject(_codecApi); } catch { }
            _codecApi = null;
        }

        try { _mft?.Dispose(); } catch { }
        _mft = null;
        try { _activate?.ShutdownObject(); } catch { }
        try { _activate?.Dispose(); } catch { }
        _activate = null;
    }

    public void Dispose() => Release();
}
