/*
 * WASAPI loopback of the default render device. The device's mix format (usually 32-bit float,
 * any rate and channel count) goes through a small NAudio chain: a buffer, stereo mapping, a
 * resampler to 48 kHz and a 16-bit converter, and each captured block leaves as one PCM chunk.
 * An endpoint notification client follows the default device: when it changes, capture is rebuilt
 * on the new device and AudioDeviceChanged reports its name.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dmo;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CyviVia.Core.Audio;

public sealed class WasapiAudioCapturer : IAudioCapturer, IMMNotificationClient
{
    private const int OutRate = 48000;

    private readonly object _lock = new();
    /// <summary>
    /// Rebuilds after a default-device change run under this lock, so two quick notifications can't
    /// interleave their StopCapture and StartCapture. It is taken before _lock, never inside it.
    /// </summary>
    private readonly object _restartLock = new();
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private WasapiLoopbackCapture? _capture;
    private BufferedWaveProvider? _buffer;
    private IWaveProvider? _pcm16;
    /// <summary>
    /// These hold the input frame size in bytes and the input sample rate, which OnDataAvailable
    /// uses to turn buffered bytes into a count of output frames.
    /// </summary>
    private int _inBlockAlign, _inRate;
    private bool _disposed;

    public event Action<byte[]>? AudioChunkReady;
    public event Action<string>? AudioDeviceChanged;

    public bool TryStart()
    {
        try
        {
            lock (_lock)
            {
                if (_disposed) return false;
                // The enumerator is created and registered only on the first call, so callbacks
                // are never registered twice.
                if (_enumerator == null)
                {
                    _enumerator = new MMDeviceEnumerator();
                    _enumerator.RegisterEndpointNotificationCallback(this);
                }
            }
            // StartCapture runs outside _lock and takes the lock only to publish the objects it
            // built.
            return StartCapture();
        }
        catch { return false; }
    }

    /// <summary>在当前默认播放设备上建立回环采集与格式转换链；失败时不留下半建好的对象。</summary>
    private bool StartCapture()
    {
        MMDevice? device = null;
        WasapiLoopbackCapture? capture = null;
        // Once the objects are stored in the fields, cleanup goes through StopCapture so the
        // fields are cleared too. Before that, only the local objects need disposing.
        bool assigned = false;
        try
        {
            device = _enumerator!.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            capture = new WasapiLoopbackCapture(device);
            var wf = capture.WaveFormat;
            // NAudio 的 ToSampleProvider 不认 WAVE_FORMAT_EXTENSIBLE，按其子格式换成等价的普通格式（字节不变）
            bool isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat
                || (wf is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            var plain = isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(wf.SampleRate, wf.Channels) : new WaveFormat(wf.SampleRate, wf.BitsPerSample, wf.Channels);
            // With ReadFully off, Read returns only the buffered bytes and adds no silence. With
            // DiscardOnBufferOverflow on, a full buffer drops new data instead of throwing.
            var buffer = new BufferedWaveProvider(plain) { ReadFully = false, DiscardOnBufferOverflow = true };
            ISampleProvider sp = buffer.ToSampleProvider();
            // A mono input is copied to both channels. More than two channels are cut to two
            // output channels with the multiplexer's default mapping.
            if (sp.WaveFormat.Channels == 1) sp = new MonoToStereoSampleProvider(sp);
            else if (sp.WaveFormat.Channels > 2) sp = new MultiplexingSampleProvider(new[] { sp }, 2);
            if (sp.WaveFormat.SampleRate != OutRate) sp = new WdlResamplingSampleProvider(sp, OutRate);

            lock (_lock)
            {
                // Dispose may have run while the chain was being built. Throwing here reaches the
                // catch with assigned still false, so the new capture and device are disposed.
                if (_disposed) throw new ObjectDisposedException(nameof(WasapiAudioCapturer));
                _device = device;
                _capture = capture;
                _buffer = buffer;
                _pcm16 = new SampleToWaveProvider16(sp);
                _inBlockAlign = wf.BlockAlign;
                _inRate = wf.SampleRate;
                assigned = true;
            }
            // The handler is attached only after _capture is set, so the sender check in
            // OnDataAvailable matches from the first block.
            capture.DataAvailable += OnDataAvailable;
            capture.StartRecording();
            return true;
        }
        catch
        {
            if (assigned) StopCapture();
            else
            {
                try { capture?.Dispose(); } catch { }
                try { device?.Dispose(); } catch { }
            }
            return false;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        byte[]? chunk = null;
        lock (_lock)
        {
            // Blocks from a capture that was already stopped or replaced fail the sender check and
            // are dropped.
            if (!ReferenceEquals(sender, _capture) || _buffer == null || _pcm16 == null || e.BytesRecorded <= 0) return;
            _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            // 缓冲中的输入帧数换算为 48 kHz 下的输出帧数，每帧 4 字节（2 声道 × 16 位）
            int outBytes = (int)((long)_buffer.BufferedBytes / _inBlockAlign * OutRate / _inRate) * 4;
            // For example, stereo float at 44.1 kHz has a block align of 8, so 3528 bytes are 441
            // frames. That gives 480 frames at 48 kHz, or 1920 bytes. Less than one output frame
            // leaves the input buffered for the next block.
            if (outBytes <= 0) return;
            var buf = new byte[outBytes];
            // The resampler can return fewer bytes than asked, so the chunk is trimmed to n.
            int n = _pcm16.Read(buf, 0, outBytes);
            if (n > 0) chunk = n == outBytes ? buf : buf[..n];
        }
        // The event is raised outside _lock, so handlers never hold up StopCapture or a rebuild.
        if (chunk != null) AudioChunkReady?.Invoke(chunk);
    }

    /// <summary>摘下当前采集；在锁外释放，因为采集线程的回调也要取这把锁。</summary>
    private void StopCapture()
    {
        WasapiLoopbackCapture? capture;
        MMDevice? device;
        lock (_lock)
        {
            capture = _capture;
            device = _device;
            _capture = null;
            _device = null;
            _buffer = null;
            _pcm16 = null;
        }
        if (capture != null)
        {
            // The handler is detached before disposal, so no more chunks come from this capture.
            capture.DataAvailable -= OnDataAvailable;
            try { capture.Dispose(); } catch { }
        }
        try { device?.Dispose(); } catch { }
    }

    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only the render multimedia default is followed, the same endpoint StartCapture opens.
        if (flow != DataFlow.Render || role != Role.Multimedia) return;
        lock (_lock)
        {
            if (_disposed || _enumerator == null || _device?.ID == defaultDeviceId) return;
        }
        // 通知回调里不宜重建音频客户端，转到线程池；重建逐个进行，上次失败（无设备）后换到新设备也会重建
        Task.Run(() =>
        {
            lock (_restartLock)
            {
                // Dispose may have run between the notification and this task.
                if (_disposed) return;
                StopCapture();
                if (!StartCapture()) return;
            }
            string name;
            lock (_lock) name = _device?.FriendlyName ?? defaultDeviceId;
            AudioDeviceChanged?.Invoke(name);
        });
    }

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) { }
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) { }
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) { }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    public void Dispose()
    {
        MMDeviceEnumerator? enumerator;
        lock (_lock)
        {
            if (_disposed) return;
            // _disposed is set first, so a rebuild still in flight stops, either here or at the
            // check in StartCapture.
            _disposed = true;
            enumerator = _enumerator;
            _enumerator = null;
        }
        // The callback is unregistered before capture stops, so no new rebuild is queued during
        // teardown.
        try { enumerator?.UnregisterEndpointNotificationCallback(this); } catch { }
        StopCapture();
        try { enumerator?.Dispose(); } catch { }
    }
}
