/*
 * Picks and builds a video encoder for a session, moves text to and from the Windows clipboard,
 * shuts the server down, and declares the packet that the per-connection outbound queues carry.
 * HandleSessionAsync owns four queues (control, audio, video and file). Producers fill them and
 * signal through one shared semaphore. Its DrainOutgoingAsync is the single consumer and
 * writes them to the transport in strict priority order. Each video write frees a slot on
 * videoSlotFree and adds to windowed timing and byte counters, while session helpers switch audio
 * capture, cursor hiding and display announcements and check the session token first.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Audio;
using CyviVia.Core.Capture;
using CyviVia.Core.Codecs;
using CyviVia.Core.Input;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

public sealed partial class RemoteHostServer : IDisposable
{
    /// <summary>
    /// Maps a client request to one of jpeg, hevc or h264. JPEG is forced when H.264 is not
    /// allowed. jpeg and hevc/h265 are matched without regard to case, and anything else, including
    /// an empty or unknown name, becomes h264. Example: ("H265", true) gives "hevc", and ("hevc",
    /// false) gives "jpeg".
    /// </summary>
    private static string NormalizeCodecPreference(string requested, bool allowH264)
    {
        if (!allowH264) return "jpeg";
        if (string.Equals(requested, "jpeg", StringComparison.OrdinalIgnoreCase))
            return "jpeg";
        if (string.Equals(requested, "hevc", StringComparison.OrdinalIgnoreCase) || string.Equals(requested, "h265", StringComparison.OrdinalIgnoreCase))
            return "hevc";
        return "h264";
    }

    /// <summary>
    /// Tries encoders from most to least preferred, logging each failure and moving on, and always
    /// ends with JPEG, so it never returns null. For "hevc" on a likely-AMD adapter the order is
    /// native AMF HEVC, native AMF H.264, hardware HEVC, hardware H.264, software H.264, then JPEG.
    /// For "h264" the HEVC steps are skipped, and "jpeg" goes straight to JPEG.
    /// </summary>
    private IVideoEncoder CreateEncoderWithFallback(string codecPref, int w, int h, int fps, int bitrateKbps, int jpegQuality)
    {
        var d3dDevice = _capture.SharedD3DDevice;
        uint adapterVendorId = _capture.ActiveGpuVendorId;
        // A reported vendor id of zero also takes the AMF path, as long as NativeAmfVideoEncoder
        // reports itself available.
        bool isLikelyAmd = adapterVendorId == 0x1002 || adapterVendorId == 0;

        if ((codecPref == "hevc" || codecPref == "h264") && isLikelyAmd && NativeAmfVideoEncoder.IsAvailable())
        {
            if (codecPref == "hevc")
            {
                try { return new NativeAmfVideoEncoder(w, h, fps, bitrateKbps, true, d3dDevice); }
                catch (Exception ex) { EmitLog($"原生 AMD AMF HEVC 初始化失败，尝试 AMF H.264: {ex.Message}"); }
            }
            try { return new NativeAmfVideoEncoder(w, h, fps, bitrateKbps, false, d3dDevice); }
            catch (Exception ex) { EmitLog($"原生 AMD AMF H.264 初始化失败，尝试通用 GPU MFT: {ex.Message}"); }
        }

        // Reached for hevc when the AMF branch was skipped or all its attempts threw. The generic
        // hardware encoder receives the same device and vendor id.
        if (codecPref == "hevc")
        {
            try { return new HardwareMfVideoEncoder(w, h, fps, bitrateKbps, true, d3dDevice, -1, adapterVendorId); }
            catch (Exception ex) { EmitLog($"硬件 HEVC 初始化失败，尝试硬件 H.264: {ex.Message}"); }
        }

        if (codecPref == "h264" || codecPref == "hevc")
        {
            try { return new HardwareMfVideoEncoder(w, h, fps, bitrateKbps, false, d3dDevice, -1, adapterVendorId); }
            catch (Exception ex) { EmitLog($"硬件 GPU H.264 初始化失败，回退至软件 H.264: {ex.Message}"); }

            // Software H.264 takes no D3D device, so it is the last encoded option before JPEG.
            try { return new MediaFoundationH264Encoder(w, h, fps, bitrateKbps); }
            catch (Exception ex) { EmitLog($"H.264 初始化失败，自动启用 JPEG 兼容模式: {ex.Message}"); }
        }

        return new JpegVideoEncoder(jpegQuality);
    }

    /// <summary>
    /// Windows Forms clipboard access needs an STA thread, so the read runs on a short-lived thread
    /// set to STA. The caller waits at most 400 ms and returns whatever result holds by then, which
    /// is null if the read has not finished or threw. On the secure desktop it returns null at once
    /// without touching the clipboard.
    /// </summary>
    private static string? GetWindowsClipboardText()
    {
        if (DesktopSwitchHelper.IsCurrentlyOnSecureDesktop()) return null;
        string? result = null;
        try
        {
            var t = new Thread(() =>
            {
                try
                {
                    if (System.Windows.Forms.Clipboard.ContainsText()) result = System.Windows.Forms.Clipboard.GetText();
                }
                catch { }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join(400);
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Uses the same STA-thread pattern as the read. Exceptions and a write slower than 400 ms are
    /// swallowed, so the caller gets no signal that the text was not set.
    /// </summary>
    private static void SetWindowsClipboardText(string text)
    {
        try
        {
            var t = new Thread(() =>
            {
                try { System.Windows.Forms.Clipboard.SetText(text); }
                catch { }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join(400);
        }
        catch { }
    }

    /// <summary>
    /// Prefixes every line with local time as HH:mm:ss; nothing is emitted when no handler is
    /// attached.
    /// </summary>
    private void EmitLog(string message)
    {
        LogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    /// <summary>
    /// Drops the client first, then cancels the server token before stopping the listener. Both
    /// fields are cleared, so a second call finds them null and skips them. Cancel and listener
    /// Stop are wrapped because either may throw.
    /// </summary>
    public void Stop()
    {
        DisconnectCurrentClient();
        try { _serverCts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _serverCts?.Dispose();
        _serverCts = null;
    }

    /// <summary>
    /// Networking is stopped first, and only then are the cursor, privacy, audio-mute, display-mode
    /// and input helpers disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _localCursorMirror.Dispose();
        _cursorHider.Dispose();
        _privacyScreen.Dispose();
        _hostAudioMute.Dispose();
        _displayMode.Dispose();
        _input.Dispose();
    }

    /// <summary>
    /// One queued frame. The packet type and payload, plus flags, an auxiliary value and a
    /// millisecond timestamp, all go unchanged to PacketCodec.WritePacketAsync; the last three
    /// default to zero.
    /// </summary>
    private readonly record struct OutboundPacket(
        PacketType Type,
        byte[] Payload,
        byte Flags = 0,
        ushort Aux = 0,
        uint TimestampMs = 0);
}
