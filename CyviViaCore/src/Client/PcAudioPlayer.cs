/*
 * Plays incoming 16-bit PCM chunks through a shared-mode WASAPI output fed by a bounded buffer,
 * and rebuilds the output whenever the sample rate or channel count changes. Every buffer and
 * device change happens under one lock, so SubmitPcm, Muted and Dispose can be called from
 * different threads. Gain is applied per sample before queuing, and any backlog over 55 ms is
 * dropped so playback stays close to real time.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CyviVia.Core.Client;

/// <summary>
/// PC 互控接收端：用 WasapiOut（事件驱动，low-latency）播放对端发来的 PCM。
/// 如果 client 的 `BufferedWaveProvider` 堆积过多，会产生明显的声音延迟。
/// 因此控制最大堆叠：发现积压超 55ms 就强制清空，牺牲少部分声音换取实时流畅度。
/// </summary>
public sealed class PcAudioPlayer : IDisposable
{
    private readonly object _lock = new();
    private WasapiOut? _wasapi;
    private BufferedWaveProvider? _buffer;
    private int _sampleRate;
    private int _channels;
    private volatile bool _muted;
    private volatile float _volumeGain = 1f;
    private volatile bool _disposed;

    /// <summary>本地播放放大系数（0~1），写入时做 clamp。</summary>
    public float VolumeGain
    {
        get => _volumeGain;
        // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0, and the scaling in
        // SubmitPcm never amplifies.
        set => _volumeGain = Math.Clamp(value, 0f, 1f);
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            _muted = value;
            if (value)
            {
                lock (_lock)
                {
                    // Muting drops queued sound at once, and SubmitPcm rejects later chunks while
                    // muted.
                    try { _buffer?.ClearBuffer(); } catch { /* ignore */ }
                }
            }
        }
    }

    public void SubmitPcm(int sampleRate, int channels, byte[] pcmBytes)
    {
        if (_disposed || _muted || pcmBytes.Length == 0 || sampleRate <= 0 || channels <= 0)
            return;

        lock (_lock)
        {
            // Muted is checked again under the lock, where the setter clears the buffer, so a
            // chunk racing a mute is not queued after the clear.
            if (_disposed || _muted) return;
            try
            {
                // On a format change the old device is torn down and a new one is built, and the
                // chunk that caused it is then queued.
                if (_wasapi is null || _buffer is null || _sampleRate != sampleRate || _channels != channels)
                {
                    ReleaseLocked();
                    var fmt = new WaveFormat(sampleRate, 16, channels);
                    _buffer = new BufferedWaveProvider(fmt)
                    {
                        // 缓冲上限 120ms，溢出时丢弃新数据。
                        BufferDuration = TimeSpan.FromMilliseconds(120),
                        DiscardOnBufferOverflow = true,
                        ReadFully = true
                    };
                    _wasapi = new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 12);
                    _wasapi.Init(_buffer);
                    _wasapi.Play();
                    _sampleRate = sampleRate;
                    _channels = channels;
                }

                // 【核心】延迟-卡顿平衡：55ms 的抗抖动缓冲。
                // 如 >55ms 发生，说明积压了未播声音。此时强制清除旧声音，重新对接时钟。
                if (_buffer.BufferedDuration.TotalMilliseconds > 55)
                {
                    // At 48 kHz stereo, 55 ms is about 10,560 bytes. Past that the whole backlog
                    // is dropped, not just the excess, and only then is the new chunk queued.
                    _buffer.ClearBuffer();
                }

                var gain = _volumeGain;
                // A gain at or near 1 skips the copy and queues the bytes unchanged.
                if (gain >= 0.995f)
                {
                    _buffer.AddSamples(pcmBytes, 0, pcmBytes.Length);
                }
                else
                {
                    var scaled = new byte[pcmBytes.Length];
                    for (var i = 0; i + 1 < pcmBytes.Length; i += 2)
                    {
                        // Samples are little-endian: bytes 0xE8,0x03 give 1000, which at gain 0.5
                        // becomes 500 and is written back as 0xF4,0x01.
                        var s = (short)(pcmBytes[i] | (pcmBytes[i + 1] << 8));
                        var adjusted = (int)MathF.Round(s * gain);
                        adjusted = Math.Clamp(adjusted, short.MinValue, short.MaxValue);
                        scaled[i] = (byte)(adjusted & 0xFF);
                        scaled[i + 1] = (byte)((adjusted >> 8) & 0xFF);
                    }

                    _buffer.AddSamples(scaled, 0, scaled.Length);
                }
            }
            catch
            {
                // Any failure discards the device and the buffer, so the next chunk starts over
                // with a fresh output.
                ReleaseLocked();
            }
        }
    }

    private void ReleaseLocked()
    {
        try { _wasapi?.Stop(); } catch { /* ignore */ }
        try { _wasapi?.Dispose(); } catch { /* ignore */ }
        _wasapi = null;
        _buffer = null;
        _sampleRate = 0;
        _channels = 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // This is set before the lock is taken, so a concurrent SubmitPcm returns at its early
        // checks.
        _disposed = true;
        lock (_lock)
        {
            ReleaseLocked();
        }
    }
}
