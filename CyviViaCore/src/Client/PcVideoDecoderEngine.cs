/*
 * Runs one background decode thread that takes remote screen frames from a bounded queue and shows
 * them through a D3D11VideoRenderer. SubmitFrame fills the queue and sheds backlog. DecodeLoop
 * sends JPEG frames to a software path and H.264/HEVC frames to a Media Foundation transform,
 * which is created lazily, reused while codec and size stay the same, and released on a change, a
 * failure, a JPEG frame or disposal. Transform state is touched only under _codecLock. Decoded
 * NV12 is shown straight from a GPU texture when the transform is bound to the renderer's device,
 * and otherwise copied through CPU memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CyviVia.Core.Codecs;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace CyviVia.Core.Client;

public sealed partial class PcVideoDecoderEngine : IDisposable
{
    // CLSID_CMSH264DecoderMFT: {62CE7E72-4C71-4D20-B15D-452831A87D9D}
    private static readonly Guid CLSID_CMSH264DecoderMFT = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");

    // CODECAPI_AVDecVideoAcceleration_H264: {F7DB8A2F-4F48-4EE8-AE31-8B6EBE558AE2}
    private static readonly Guid CODECAPI_AVDecVideoAcceleration_H264 = new("F7DB8A2F-4F48-4EE8-AE31-8B6EBE558AE2");

    /// <summary>
    /// HRESULT codes that DrainAllReadyOutputsLocked compares against the ProcessOutput result: one
    /// ends the drain, the other makes it renegotiate the output type.
    /// </summary>
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

    private readonly D3D11VideoRenderer _renderer;
    /// <summary>
    /// Capacity 24, but SubmitFrame flushes at 18. TryAdd without a timeout returns false at once
    /// when the queue is full, so a full queue drops the frame and never blocks the submitter.
    /// </summary>
    private readonly BlockingCollection<IncomingPcVideoFrame> _queue = new(boundedCapacity: 24);
    /// <summary>
    /// Guards _mft and every transform field below it; methods whose names end in Locked expect the
    /// caller to hold it.
    /// </summary>
    private readonly object _codecLock = new();
    private Thread? _decodeThread;
    private volatile bool _running;
    private volatile bool _disposed;

    // 复用 MFT
    private IMFActivate? _activate;
    private IMFTransform? _mft;
    private IMFDXGIDeviceManager? _dxgiManager;
    private MfCodecCommon.ICodecAPI? _codecApi;
    /// <summary>
    /// True when the transform allocates its own output samples. Each returned sample is then
    /// disposed after use, and the reusable sample and buffer stay null.
    /// </summary>
    private bool _providesSamples;
    private bool _d3dBound;
    private int _outBufSize;
    /// <summary>
    /// Exist only when the transform expects the caller to supply output. They are passed to every
    /// ProcessOutput call and disposed on reconfigure or release.
    /// </summary>
    private IMFSample? _reusableOutSample;
    private IMFMediaBuffer? _reusableOutBuf;

    /// <summary>
    /// Describe the current transform configuration. ReleaseMftLocked zeroes them, so the next
    /// H.264/HEVC frame never matches them and always forces a re-initialisation.
    /// </summary>
    private int _codecW;
    private int _codecH;
    private int _surfaceH;          // 输出 buffer 实际行数（≥ _codecH），用于定位 NV12 UV 平面
    private byte _codecId; // 1=H.264, 2=JPEG, 3=HEVC

    public string ActiveDecoderName { get; private set; } = "待机";

    public event Action<int, int, string>? ResolutionOrDecoderChanged;
    public event Action<byte, string>? CodecFallbackRequested;
    public event Action? RequestKeyframeNeeded;

    /// <summary>
    /// Starts true, so decoding begins only at a keyframe. It is volatile because SubmitFrame sets
    /// it on the caller's thread while the decode thread reads it.
    /// </summary>
    private volatile bool _waitingForKeyframe = true;
    /// <summary>
    /// Counts frames fed since the last configure and drives the sample timestamps.
    /// </summary>
    private long _frameIdx;
    private int _renderedInWindow;

    /// <summary>
    /// Returns the count since the previous call and resets it in one atomic step, so no increment
    /// between read and reset is lost. For example, 30 presents followed by a call return 30, and a
    /// second call with no presents in between returns 0.
    /// </summary>
    public int ConsumeRenderedFrameCount() => Interlocked.Exchange(ref _renderedInWindow, 0);

    public PcVideoDecoderEngine(D3D11VideoRenderer renderer)
    {
        _renderer = renderer;
    }

    public void Start()
    {
        // Makes a second Start a no-op, and no thread is started after Dispose.
        if (_running || _disposed) return;
        _running = true;
        // Background thread, so it does not keep the process alive on exit.
        _decodeThread = new Thread(DecodeLoop)
        {
            Name = "CyviVia-PcClientDecoder",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        _decodeThread.Start();
    }

    public void SubmitFrame(IncomingPcVideoFrame frame)
    {
        if (!_running || _disposed) return;
        if (frame.CodecId == 2) // JPEG 降级: 清空序列队列极速响应
        {
            while (_queue.TryTake(out _)) { }
            _queue.TryAdd(frame);
            return;
        }
        // Backlog handling at 18 queued frames. An arriving delta frame empties the queue, is
        // itself dropped, sets the keyframe wait and asks the sender for a keyframe. An arriving
        // keyframe also empties the queue but is queued as a fresh start point.
        if (_queue.Count >= 18)
        {
            var isKeyFrame = (frame.Flags & 0x01) != 0; // IsKeyFrame
            while (_queue.TryTake(out _)) { }
            if (!isKeyFrame)
            {
                _waitingForKeyframe = true;
                RequestKeyframeNeeded?.Invoke();
                return;
            }
        }
        _queue.TryAdd(frame);
    }

    private void DecodeLoop()
    {
        try
        {
            // Media Foundation is started on this thread before any transform call.
            MfCodecCommon.EnsureMfStartup();

            while (_running && !_disposed)
            {
                // The 40 ms timeout lets the loop recheck _running and _disposed. Frames whose
                // codec id is not 1, 2 or 3 are taken and ignored.
                if (!_queue.TryTake(out var frame, 40)) continue;

                if (frame.CodecId == 2)
                {
                    DecodeJpeg(frame);
                }
                else if (frame.CodecId == 1 || frame.CodecId == 3)
                {
                    DecodeHardwareVideo(frame);
                }
            }
        }
        catch
        {
            // 线程致命错误: 退出，并停止接收新帧（SubmitFrame 随之直接返回）
            _running = false;
        }
        finally
        {
            // Runs whether the loop ends normally or by an exception, so the transform is always
            // released on the decode thread.
            lock (_codecLock)
            {
                ReleaseMftLocked();
            }
        }
    }

    private void DecodeJpeg(IncomingPcVideoFrame frame)
    {
        lock (_codecLock)
        {
            // Dropping the hardware transform zeroes the codec fields, so a later H.264/HEVC frame
            // must re-initialise from a keyframe or config frame.
            if (_mft is not null)
            {
                ReleaseMftLocked();
            }
        }

        try
        {
            using var ms = new MemoryStream(frame.Data, writable: false);
            using var bmp = new System.Drawing.Bitmap(ms);
            int w = bmp.Width;
            int h = bmp.Height;
            var rect = new System.Drawing.Rectangle(0, 0, w, h);
            // Locking as 32bppArgb gives B, G, R, A byte order in memory, which is the layout
            // PresentBgra receives.
            var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Abs is taken because stride can be negative for bottom-up bitmaps, and the
                // length includes row padding. For example, a width of 1920 gives stride 7680, and
                // 7680 × 1080 rows is 8,294,400 bytes.
                int length = Math.Abs(data.Stride) * h;
                byte[] bgra = new byte[length];
                Marshal.Copy(data.Scan0, bgra, 0, length);
                if (_renderer.PresentBgra(bgra, Math.Abs(data.Stride), w, h))
                {
                    Interlocked.Increment(ref _renderedInWindow);
                    // The event fires only when codec or size changes, so a steady JPEG stream
                    // reports once.
                    if (_codecId != 2 || _codecW != w || _codecH != h)
                    {
                        _codecId = 2;
                        _codecW = w;
                        _codecH = h;
                        ActiveDecoderName = "JPEG 4:4:4";
                        ResolutionOrDecoderChanged?.Invoke(w, h, ActiveDecoderName);
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }
        catch
        {
        }
    }

    private void DecodeHardwareVideo(IncomingPcVideoFrame frame)
    {
        bool isKeyFrame = (frame.Flags & 0x01) != 0;
        bool isConfig = (frame.Flags & 0x02) != 0;

        lock (_codecLock)
        {
            // A new transform is needed when none exists or size or codec differ. Only a keyframe
            // or config frame may start one, because a delta frame has no reference. Until then
            // delta frames are dropped without a keyframe request.
            if (_mft is null || _codecW != frame.Width || _codecH != frame.Height || _codecId != frame.CodecId)
            {
                if (!isKeyFrame && !isConfig)
                {
                    return;
                }
                // On failure the keyframe wait stays set and the caller hears of the fallback with
                // the error text.
                if (!InitDecoderLocked(frame.Width, frame.Height, frame.CodecId, out var errMsg))
                {
                    _waitingForKeyframe = true;
                    CodecFallbackRequested?.Invoke(frame.CodecId, errMsg);
                    return;
                }
                // A freshly built transform takes this same frame, even when it is a config-only
                // frame.
                _waitingForKeyframe = false;
            }

            // After a flush or overload, everything up to the next keyframe is skipped, including
            // config-only frames.
            if (_waitingForKeyframe)
            {
                if (!isKeyFrame)
                {
                    return;
                }
                _waitingForKeyframe = false;
            }

            if (_mft is null) return;
            try
            {
                // The payload is copied into a new Media Foundation buffer. CurrentLength must be
                // set, or the transform sees an empty buffer.
                using var sample = MediaFactory.MFCreateSample();
                using var buf = MediaFactory.MFCreateMemoryBuffer(frame.Data.Length);
                buf.Lock(out nint ptr, out _, out _);
                try
                {
                    Marshal.Copy(frame.Data, 0, ptr, frame.Data.Length);
                    buf.CurrentLength = frame.Data.Length;
                }
                finally
                {
                    buf.Unlock();
                }
                sample.AddBuffer(buf);
                // Timestamps grow by a fixed 83333 per frame since the last configure: index 0
                // gets 0, and index 2 gets 166666.
                sample.SampleTime = _frameIdx * 83333L;
                sample.SampleDuration = 83333L;
                _frameIdx++;

                // A rejected input is retried once after draining ready output, which can free
                // room in the transform. If the retry also fails, the transform is flushed,
                // decoding waits for a keyframe and the sender is asked for one.
                try
                {
                    _mft.ProcessInput(0, sample, 0);
                }
                catch
                {
                    DrainAllReadyOutputsLocked();
                    try
                    {
                        _mft.ProcessInput(0, sample, 0);
                    }
                    catch
                    {
                        try { _mft.ProcessMessage(TMessageType.CommandFlush, nuint.Zero); } catch { }
                        _waitingForKeyframe = true;
                        RequestKeyframeNeeded?.Invoke();
                        return;
                    }
                }

                // Draining after every accepted input lets a decoded frame appear without waiting
                // for the next input.
                DrainAllReadyOutputsLocked();
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed buffer creation, tears the transform down.
                // The next frame then needs a keyframe and a full re-initialisation.
                ReleaseMftLocked();
                _waitingForKeyframe = true;
                CodecFallbackRequested?.Invoke(frame.CodecId, ex.Message);
                return;
            }
        }
    }

    /// <summary>
    /// Pulls up to 12 outputs per call and presents only the newest; earlier decoded frames are
    /// discarded. A stream change renegotiates the output type and keeps pulling within the same
    /// 12-step budget.
    /// </summary>
    private void DrainAllReadyOutputsLocked()
    {
        if (_mft is null) return;
        IMFSample? latestSample = null;
        bool latestOwned = false;
        try
        {
            for (int guard = 0; guard < 12; guard++)
            {
                // When the engine supplies output, the same reusable sample is passed every time.
                // That is why latestSample can be the same object and why ReferenceEquals is
                // checked before disposing.
                var outBuf = new OutputDataBuffer { StreamID = 0 };
                if (!_providesSamples)
                {
                    if (_reusableOutBuf is not null) _reusableOutBuf.CurrentLength = 0;
                    outBuf.Sample = _reusableOutSample;
                }

                var hr = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref outBuf, out _);
                if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    // An output held from before the change is dropped: it has the old layout,
                    // and the reusable sample it may be is disposed by the reconfiguration.
                    if (latestSample is not null && latestOwned) { try { latestSample.Dispose(); } catch { } }
                    latestSample = null;
                    ConfigureNv12OutputTypeLocked();
                    continue;
                }
                // Needing more input is the normal end of a drain; any other failure also ends it
                // without raising.
                if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT || hr.Failure)
                    break;

                if (outBuf.Sample is null) continue;

                // 覆盖保留最新：丢弃上一张未展示的输出
                if (latestSample is not null && latestOwned && !ReferenceEquals(latestSample, outBuf.Sample))
                {
                    try { latestSample.Dispose(); } catch { }
                }
                latestSample = outBuf.Sample;
                // Only samples allocated by the transform belong to this method. The reusable
                // sample stays owned by the engine.
                latestOwned = _providesSamples;
            }

            // Presenting happens inside the try, so the finally still disposes an owned sample if
            // presenting throws.
            if (latestSample is not null)
                PresentDecodedSampleLocked(latestSample);
        }
        finally
        {
            if (latestSample is not null && latestOwned)
            {
                try { latestSample.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Tries three paths in order: the GPU texture, a locked IMF2DBuffer with its real pitch, and a
    /// raw buffer lock that assumes pitch equals width. Each successful present is counted.
    /// </summary>
    private void PresentDecodedSampleLocked(IMFSample sample)
    {
        if (sample.BufferCount == 0) return;
        using var buffer = sample.GetBufferByIndex(0);
        // The GPU path is used only when the transform shares the renderer's device. The
        // subresource index picks the slice inside a texture array. If PresentGpuNv12 returns
        // false, control falls through to the CPU paths.
        if (_d3dBound)
        {
            try
            {
                using var dxgiBuffer = buffer.QueryInterfaceOrNull<IMFDXGIBuffer>();
                if (dxgiBuffer is not null)
                {
                    var texPtr = dxgiBuffer.GetResource(MfCodecCommon.IID_ID3D11Texture2D);
                    if (texPtr != IntPtr.Zero)
                    {
                        // The using block releases the reference that GetResource returned.
                        using var srcTex = new ID3D11Texture2D(texPtr);
                        uint index = dxgiBuffer.SubresourceIndex;
                        if (_renderer.PresentGpuNv12(srcTex, index, _codecW, _codecH))
                        {
                            Interlocked.Increment(ref _renderedInWindow);
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // 显存直拷失败 → CPU 读回
        try
        {
            using var b2d = buffer.QueryInterfaceOrNull<IMF2DBuffer>();
            if (b2d is not null)
            {
                b2d.Lock2D(out nint data2d, out int pitch);
                try
                {
                    int absPitch = Math.Abs(pitch);
                    int yVisibleH = _surfaceH >= _codecH ? _surfaceH : _codecH;
                    // NV12 puts the interleaved UV plane after the Y rows, with the same pitch.
                    // Decoders can pad the height, so the offset uses the surface height. For
                    // example, pitch 2048 with a 1088-row surface puts UV at 2,228,224 bytes.
                    nint uvPtr = IntPtr.Add(data2d, absPitch * yVisibleH);
                    if (_renderer.PresentCpuNv12(data2d, absPitch, uvPtr, absPitch, _codecW, _codecH))
                        Interlocked.Increment(ref _renderedInWindow);
                }
                finally
                {
                    b2d.Unlock2D();
                }
                // Returns even if presenting failed, so the raw lock is not tried after a
                // successful 2D lock.
                return;
            }
        }
        catch
        {
        }

        try
        {
            buffer.Lock(out nint dataPtr, out _, out int currLen);
            try
            {
                int yVisibleH = _surfaceH >= _codecH ? _surfaceH : _codecH;
                // Requires room for Y plus half-height UV at pitch _codecW; a shorter buffer skips
                // the frame. For example, 1920×1080 with a 1088-row surface needs 2,088,960 +
                // 1,036,800 = 3,125,760 bytes.
                int uvExpectedLen = _codecW * yVisibleH + _codecW * (_codecH / 2);
                if (currLen < uvExpectedLen)
                    return;
                nint uvPtr = IntPtr.Add(dataPtr, _codecW * yVisibleH);
                if (_renderer.PresentCpuNv12(dataPtr, _codecW, uvPtr, _codecW, _codecW, _codecH))
                    Interlocked.Increment(ref _renderedInWindow);
            }
            finally
            {
                buffer.Unlock();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a decoder for the codec: for H.264 the in-box decoder by CLSID first, then the
    /// synchronous decoders Media Foundation lists for the subtype, each activated into _activate.
    /// Each candidate goes through TryConfigureDecoderMftLocked; a failed one is released before the
    /// next is tried.
    /// </summary>
    private bool InitDecoderLocked(int width, int height, byte codecId, out string errMsg)
    {
        ReleaseMftLocked();
        var subtype = codecId == 3 ? MfCodecCommon.MFVideoFormat_HEVC : MfCodecCommon.MFVideoFormat_H264;
        errMsg = $"未找到 {(codecId == 3 ? "HEVC" : "H.264")} 解码器 MFT";
        if (codecId == 1)
        {
            try
            {
                var clsid = CLSID_CMSH264DecoderMFT;
                var iid = MfCodecCommon.IID_IMFTransform;
                int hr = MfCodecCommon.CoCreateInstance(ref clsid, IntPtr.Zero, 1 /* CLSCTX_INPROC_SERVER */, ref iid, out var pMft);
                if (hr < 0) throw new COMException("CoCreateInstance(CMSH264DecoderMFT) failed", hr);
                if (TryConfigureDecoderMftLocked(new IMFTransform(pMft), "Microsoft H.264", width, height, codecId, subtype)) return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            ReleaseMftLocked();
        }

        IntPtr pActivate;
        uint count;
        try
        {
            var inInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = subtype };
            MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder, MftEnumFlag.Syncmft | MftEnumFlag.Sortandfilter, inInfo, null, out pActivate, out count);
        }
        catch (Exception ex)
        {
            errMsg = ex.Message;
            return false;
        }

        var activates = new List<IMFActivate>();
        for (var i = 0; i < count; i++) activates.Add(new IMFActivate(Marshal.ReadIntPtr(pActivate, i * IntPtr.Size)));
        if (pActivate != IntPtr.Zero) Marshal.FreeCoTaskMem(pActivate);
        bool ok = false;
        foreach (var act in activates)
        {
            if (ok)
            {
                act.Dispose();
                continue;
            }
            try
            {
                _activate = act;
                string name;
                try { name = act.GetString(MfCodecCommon.MFT_FRIENDLY_NAME_Attribute); } catch { name = "MFT"; }
                ok = TryConfigureDecoderMftLocked(act.ActivateObject<IMFTransform>(), name, width, height, codecId, subtype);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            // ReleaseMftLocked also disposes _activate.
            if (!ok) ReleaseMftLocked();
        }
        return ok;
    }

    /// <summary>
    /// State is set first so ConfigureNv12OutputTypeLocked sees the new size. The order is
    /// attributes, D3D manager, codec API, input type, output type, then the streaming messages. It
    /// returns false only when no output type is set; exceptions from the media type calls
    /// propagate.
    /// </summary>
    private bool TryConfigureDecoderMftLocked(IMFTransform mft, string friendlyName, int width, int height, byte codecId, Guid subtype)
    {
        _mft = mft;
        _codecW = width;
        _codecH = height;
        _codecId = codecId;
        _frameIdx = 0;

        try
        {
            using var attrs = _mft.Attributes;
            uint isAsync = 0;
            // An asynchronous transform must be unlocked before use. If the attribute cannot be
            // read, the transform is treated as synchronous.
            try { isAsync = attrs.GetUInt32(TransformAttributeKeys.TransformAsync); } catch { }
            if (isAsync != 0)
            {
                attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
            }
            try { attrs.Set(MfCodecCommon.MF_LOW_LATENCY, 1u); } catch { }
            try { attrs.Set(CODECAPI_AVDecVideoAcceleration_H264, 1u); } catch { }
        }
        catch { }

        _d3dBound = false;
        var dev = _renderer.Device;
        if (dev is not null)
        {
            try
            {
                // Binding the renderer's device makes outputs GPU textures the renderer can draw
                // without a copy. On failure the manager is discarded and output stays in CPU
                // memory.
                _dxgiManager = MediaFactory.MFCreateDXGIDeviceManager();
                _dxgiManager.ResetDevice(dev);
                _mft.ProcessMessage(TMessageType.SetD3DManager, (nuint)_dxgiManager.NativePointer.ToInt64());
                _d3dBound = true;
            }
            catch
            {
                _d3dBound = false;
                try { _dxgiManager?.Dispose(); } catch { }
                _dxgiManager = null;
            }
        }

        try
        {
            var iidCodecApi = MfCodecCommon.IID_ICodecAPI;
            nint pCodecApi;
            if (Marshal.QueryInterface(_mft.NativePointer, in iidCodecApi, out pCodecApi) == 0 && pCodecApi != IntPtr.Zero)
            {
                _codecApi = (MfCodecCommon.ICodecAPI)Marshal.GetObjectForIUnknown(pCodecApi);
                // QueryInterface added a reference and the runtime wrapper holds its own, so this
                // Release balances the query.
                Marshal.Release(pCodecApi);
                MfCodecCommon.TrySetCodecBool(_codecApi, MfCodecCommon.CODECAPI_AVLowLatencyMode, true);
                MfCodecCommon.TrySetCodecUInt32(_codecApi, MfCodecCommon.CODECAPI_AVEncNumWorkerThreads, 0);
            }
        }
        catch { }

        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, subtype);
            inType.Set(MediaTypeAttributeKeys.FrameSize, MfCodecCommon.PackUInt64((uint)width, (uint)height));
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
            _mft.SetInputType(0, inType, 0);
        }

        // The output type must be set before the streaming messages are sent.
        if (!ConfigureNv12OutputTypeLocked()) return false;

        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

        var c = codecId == 3 ? "HEVC" : "H.264";
        ActiveDecoderName = $"{c} ({friendlyName}{(_d3dBound ? " · GPU 零拷贝" : "")})";
        ResolutionOrDecoderChanged?.Invoke(width, height, ActiveDecoderName);
        return true;
    }

    /// <summary>
    /// Picks the first NV12 type the transform offers among up to 32 candidates, stopping at a null
    /// or an error. If none is found, it sets a hand-built NV12 type at the codec size. It is also
    /// called on a stream change.
    /// </summary>
    private bool ConfigureNv12OutputTypeLocked()
    {
        if (_mft is null) return false;
        bool outputTypeSet = false;
        for (int cand = 0; cand < 32; cand++)
        {
            IMFMediaType? available = null;
            try
            {
                available = _mft.GetOutputAvailableType(0, cand);
                if (available is null) break;
                if (available.GetGUID(MediaTypeAttributeKeys.Subtype) == MfCodecCommon.MFVideoFormat_NV12)
                {
                    _mft.SetOutputType(0, available, 0);
                    outputTypeSet = true;
                    break;
                }
            }
            catch
            {
                break;
            }
            finally
            {
                available?.Dispose();
            }
        }

        if (!outputTypeSet)
        {
            using var outType = MediaFactory.MFCreateMediaType();
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, MfCodecCommon.MFVideoFormat_NV12);
            outType.Set(MediaTypeAttributeKeys.FrameSize, MfCodecCommon.PackUInt64((uint)_codecW, (uint)_codecH));
            _mft.SetOutputType(0, outType, 0);
        }

        _surfaceH = _codecH;
        try
        {
            using var curOut = _mft.GetOutputCurrentType(0);
            // The low 32 bits of FrameSize hold the height. For example, a 1920×1088 output gives
            // _surfaceH = 1088, while a reported height below _codecH is ignored.
            int realH = (int)(curOut.GetUInt64(MediaTypeAttributeKeys.FrameSize) & 0xFFFFFFFF);
            if (realH >= _codecH) _surfaceH = realH;
        }
        catch
        {
        }

        var si = _mft.GetOutputStreamInfo(0);
        // If either bit of 0x300 is set, the transform is treated as allocating its own output
        // samples.
        _providesSamples = (si.Flags & 0x300) != 0;
        // The buffer size is the largest of the stream-info size, the NV12 frame size plus 4096,
        // and 2 MiB. For 1920×1080 that is 3,110,400 + 4096 = 3,114,496 bytes.
        _outBufSize = Math.Max(si.Size, Math.Max(_codecW * _codecH * 3 / 2 + 4096, 2 * 1024 * 1024));
        // The old reusable objects are disposed before replacement because a stream change can
        // alter the size.
        try { _reusableOutBuf?.Dispose(); } catch { }
        try { _reusableOutSample?.Dispose(); } catch { }
        _reusableOutBuf = null;
        _reusableOutSample = null;
        if (!_providesSamples)
        {
            _reusableOutSample = MediaFactory.MFCreateSample();
            _reusableOutBuf = MediaFactory.MFCreateMemoryBuffer(_outBufSize);
            _reusableOutSample.AddBuffer(_reusableOutBuf);
        }

        return true;
    }

    /// <summary>
    /// Can be called repeatedly. It flushes before disposing, and zeroing the codec fields forces
    /// the next hardware frame to re-initialise.
    /// </summary>
    private void ReleaseMftLocked()
    {
        if (_mft is not null)
        {
            try { _mft.ProcessMessage(TMessageType.CommandFlush, UIntPtr.Zero); } catch { }
            try { _mft.Dispose(); } catch { }
            _mft = null;
        }
        if (_codecApi is not null)
        {
            try { Marshal.ReleaseComObject(_codecApi); } catch { }
            _codecApi = null;
        }
        try { _reusableOutBuf?.Dispose(); } catch { }
        try { _reusableOutSample?.Dispose(); } catch { }
        _reusableOutBuf = null;
        _reusableOutSample = null;
        try { _dxgiManager?.Dispose(); } catch { }
        _dxgiManager = null;
        try { _activate?.Dispose(); } catch { }
        _activate = null;
        _d3dBound = false;
        _codecW = _codecH = 0;
        _codecId = 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flags first makes SubmitFrame ignore new frames and the loop stop.
        _disposed = true;
        _running = false;

        try { _queue.CompleteAdding(); } catch { }
        // Waits up to 500 ms for the thread. The release below is then repeated here;
        // ReleaseMftLocked can run twice because it nulls each field it frees.
        try { _decodeThread?.Join(500); } catch { }

        lock (_codecLock)
        {
            ReleaseMftLocked();
        }
        // The queue is disposed last, after the thread has had its chance to exit.
        try { _queue.Dispose(); } catch { }
    }
}
