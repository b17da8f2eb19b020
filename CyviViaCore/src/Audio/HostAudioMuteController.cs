/*
 * Host mute and volume read on the default render endpoint (Core Audio through NAudio). Each call
 * opens the endpoint afresh, so a device switch between calls needs no extra handling. IsHostMuted
 * tells whether this controller muted the host, so only a mute it set is undone at the end.
 */
using NAudio.CoreAudioApi;

namespace CyviVia.Core.Audio;

public sealed class HostAudioMuteController : IDisposable
{
    public bool IsHostMuted { get; private set; }

    /// <summary>默认播放设备的主音量 0..100；取不到时返回 -1。</summary>
    public static int GetSystemMasterVolumePercent()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return (int)Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100f);
        }
        catch { return -1; }
    }

    public bool SetHostMuted(bool muted, out string message)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            device.AudioEndpointVolume.Mute = muted;
            IsHostMuted = muted;
            message = muted ? "主机已静音: " + device.FriendlyName : "主机已取消静音: " + device.FriendlyName;
            return true;
        }
        catch (Exception ex)
        {
            message = (muted ? "主机静音失败: " : "主机取消静音失败: ") + ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        if (IsHostMuted) SetHostMuted(false, out _);
    }
}
