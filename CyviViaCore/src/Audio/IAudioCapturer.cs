namespace CyviVia.Core.Audio;

/// <summary>
/// 主机声音采集源：以 48 kHz / 2 声道 / 16 位 PCM 块送出本机播放的声音。
/// </summary>
public interface IAudioCapturer : IDisposable
{
    /// <summary>一块交错的 16 位小端 PCM（48 kHz，立体声）。</summary>
    event Action<byte[]> AudioChunkReady;

    /// <summary>默认播放设备切换后，采集已转到新设备；参数为新设备名称。</summary>
    event Action<string> AudioDeviceChanged;

    /// <summary>开始采集；设备不可用时返回 false。</summary>
    bool TryStart();
}
