/*
 * Picks and builds a video encoder for a session, moves text to and from the Windows clipboard,
 * shuts the server down, and holds the per-connection outbound queues and per-session state.
 * ConnectionContext owns four queues (control, audio, video and file). Producers fill them and
 * signal through one shared semaphore. ClientSession.DrainOutgoingAsync is the single consumer and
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
        var D3DDevice = _capture.SharedD3DDevice;
        uint adapterVendorId = _capture.ActiveGpuVendorId;
        // A reported vendor id of zero also takes the AMF path, as long as NativeAmfVideoEncoder
        // reports itself available.
        bool isLikelyAmd = adapterVendorId == 0x1002 || adapterVendorId == 0;

        if ((codecPref == "hevc" || codecPref == "h264") && isLikelyAmd && NativeAmfVideoEncoder.IsAvailable())
        {
            if (codecPref == "hevc")
            {
                try { return new NativeAmfVideoEncoder(w, h, fps, bitrateKbps, true, D3DDevice); }
                catch (Exception ex) { EmitLog($"原生 AMD AMF HEVC 初始化失败，尝试 AMF H.264: {ex.Message}"); }
            }
            try { return new NativeAmfVideoEncoder(w, h, fps, bitrateKbps, false, D3DDevice); }
            catch (Exception ex) { EmitLog($"原生 AMD AMF H.264 初始化失败，尝试通用 GPU MFT: {ex.Message}"); }
        }

        // Reached for hevc when the AMF branch was skipped or all its attempts threw. The generic
        // hardware encoder receives the same device and vendor id.
        if (codecPref == "hevc")
        {
            try { return new HardwareMfVideoEncoder(w, h, fps, bitrateKbps, true, D3DDevice, -1, adapterVendorId); }
            catch (Exception ex) { EmitLog($"硬件 HEVC 初始化失败，尝试硬件 H.264: {ex.Message}"); }
        }

        if (codecPref == "h264" || codecPref == "hevc")
        {
            try { return new HardwareMfVideoEncoder(w, h, fps, bitrateKbps, false, D3DDevice, -1, adapterVendorId); }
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

    /// <summary>
    /// Shared between the code that queues packets and the writer loop. writerSignal is released
    /// once per queued packet, so its count tracks pending packets and wakes the drain loop.
    /// </summary>
    private sealed class ConnectionContext
    {
        public ConcurrentQueue<OutboundPacket> controlQueue = null!;
        public SemaphoreSlim writerSignal = null!;
        public ConcurrentQueue<OutboundPacket> audioQueue = null!;
        public ConcurrentQueue<OutboundPacket> fileQueue = null!;
        public RemoteHostServer server = null!;
        public IRemoteTransport? transport;
        public ConcurrentQueue<OutboundPacket> videoQueue = null!;
        /// <summary>
        /// Counters for the current measuring window; the video branch of DrainOutgoingAsync adds
        /// to them with Interlocked.
        /// </summary>
        public long totalVideoWriteMsWindow;
        public int videoWriteCountWindow;
        public long maxVideoWriteMsWindow;
        public long totalVideoBytesSentWindow;
        public int totalVideoFramesSentWindow;
        /// <summary>
        /// Released once after every video write attempt, whether the write succeeded or threw.
        /// </summary>
        public SemaphoreSlim videoSlotFree = null!;
        public WasapiAudioCapturer? audioCapturer;
        public int? bitrateCapKbps;
        public int clientDecoderCapKbps;
        public IVideoEncoder? encoder;
        public int decoderCapDirty;
        public long congestionDrainPauseUntilMs;
        public int liveClientRttMs;
        public long lastActivityTickMs;
        public int pcSourceFramesWindow;
        public int livePcSourceFpsX10;
        public string? clientName;
        public VirtualGamepadInjector? gamepadInjector;
        public FileTransferEngine? fileEngine;
        public string? lastSyncedClipboard;
        public bool superScreenActivatedPrivacy;
        public int cachedHostVolumePct;
        public long lastVolPollTickMs;
        public HardwareTelemetryCollector? hwTelemetry;

        /// <summary>
        /// The packet is queued before the semaphore is released, so a writer woken by this release
        /// always finds it.
        /// </summary>
        public void EnqueueControl(PacketType type, byte[] payload, byte flags = 0, ushort aux = 0, uint ts = 0)
        {
            controlQueue.Enqueue(new OutboundPacket(type, payload, flags, aux, ts));
            writerSignal.Release();
        }

        public void EnqueueJson<T>(PacketType type, T obj)
        {
            // Serialized with the codec's shared JSON options and sent as a control packet, so it
            // goes ahead of any waiting audio, video or file data.
            var json = JsonSerializer.SerializeToUtf8Bytes(obj, PacketCodec.JsonOptions);
            EnqueueControl(type, json);
        }

        public void EnqueueAudio(byte[] payload)
        {
            // Keeps at most four audio packets waiting by dropping the oldest first, so stale
            // audio is discarded rather than delayed. Each dropped packet leaves an extra
            // semaphore count, which only costs the writer an empty pass.
            while (audioQueue.Count >= 4)
                audioQueue.TryDequeue(out _);
            audioQueue.Enqueue(new OutboundPacket(PacketType.AudioFrame, payload));
            writerSignal.Release();
        }

        /// <summary>
        /// Applies back-pressure to file data by polling every 4 ms until fewer than 16 packets are
        /// waiting, then queuing. It returns false if the token is already cancelled. Cancellation
        /// during Task.Delay, or before Task.Run starts, ends the returned task as cancelled rather
        /// than false.
        /// </summary>
        public Task<bool> EnqueueFileSync(PacketType type, byte[] payload, CancellationToken token)
        {
            if (token.IsCancellationRequested) return Task.FromResult(false);
            return Task.Run(async () =>
            {
                while (fileQueue.Count >= 16 && !token.IsCancellationRequested)
                    await Task.Delay(4, token).ConfigureAwait(false);
                if (token.IsCancellationRequested) return false;
                fileQueue.Enqueue(new OutboundPacket(type, payload));
                writerSignal.Release();
                return true;
            }, token);
        }

        /// <summary>
        /// Logs locally with a warning sign and sends the same text, without the sign, to the
        /// client as a UTF-8 HostNotice.
        /// </summary>
        public void SendHostWarning(string msg)
        {
            server.EmitLog("⚠\uFE0F " + msg);
            EnqueueControl(PacketType.HostNotice, Encoding.UTF8.GetBytes(msg));
        }

        public void NotifyPrivacyOffByPc(string msg)
        {
            server.EmitLog(msg);
            // The client receives the message with a [PRIVACY_OFF_BY_PC] prefix, which the log
            // line does not carry.
            EnqueueControl(PacketType.HostNotice, Encoding.UTF8.GetBytes("[PRIVACY_OFF_BY_PC] " + msg));
        }

        public void SendGamepadRumble(byte largeMotor, byte smallMotor)
        {
            // The payload is the two motor values followed by two fixed bytes.
            EnqueueControl(PacketType.GamepadRumble, new byte[] { largeMotor, smallMotor, 4, 176 });
        }

        public void OnHostAudioDeviceChanged(string newDev)
        {
            server.EmitLog("音频播放设备自动切换: " + newDev);
        }

        /// <summary>
        /// A cap of zero or below means no client limit, so the bitrate passes through; otherwise
        /// the lower value wins. Example: a cap of 8000 with 12000 requested gives 8000, and a cap
        /// of 0 gives 12000.
        /// </summary>
        public int ClampToDecoderCap(int br)
        {
            int cap = Volatile.Read(in clientDecoderCapKbps);
            if (cap <= 0) return br;
            return Math.Min(br, cap);
        }
    }

    private sealed partial class ClientSession
    {
        /// <summary>
        /// Serializes ApplyCursorCaptureFlags, so updates to the capture, the hider and the
        /// capturer flag from two callers cannot interleave.
        /// </summary>
        public readonly object cursorPolicyLock = new();
        public bool hideRemoteInVideo;
        public bool hidePhysicalCursor;
        public CursorShapeCapturer? cursorCapturer;
        public CancellationToken sessionToken;
        public CancellationTokenSource? sessionLinked;
        public Stopwatch? swClock;
        public bool audioRunning;
        /// <summary>
        /// Guards configDirty and forceImmediateFrame, which AnnounceActiveDisplayTopology sets
        /// together.
        /// </summary>
        public readonly object cfgLock = new();
        public bool configDirty;
        public bool forceImmediateFrame;
        public int maxWidth, targetFps, bitrateKbps, fpsPriorityFloor, videoW, jpegQuality, videoH;
        public string? streamPriority;
        public string? wantedCodec;
        public TaskCompletionSource? videoTcs;
        public long lastClientPacketTickMs;
        public bool grantedControl;
        public bool sessionClipboardEnabled, grantedClipboard;
        public bool forceCursorResend;
        public bool grantedAudio;
        public bool isAssistSession;
        public string? sessionAutoUnlockPwd;
        public ConnectionContext owner = null!;

        /// <summary>
        /// Pushes the session's cursor choices to the shared capture and hider, and always turns
        /// the local mirror off. The physical cursor is hidden only when the session both hides it
        /// in video and asks for the physical cursor hidden, and never on the secure desktop. The
        /// capturer is then told what the hider actually did. cursorCapturer must be set before
        /// this is called.
        /// </summary>
        public void ApplyCursorCaptureFlags()
        {
            lock (cursorPolicyLock)
            {
                owner.server._capture.HideCursorInVideo = hideRemoteInVideo;
                owner.server._localCursorMirror.SetEnabled(false);
                bool remoteLikelyAuthoritative = hideRemoteInVideo && hidePhysicalCursor && !DesktopSwitchHelper.IsCurrentlyOnSecureDesktop();
                owner.server._cursorHider.SetHidden(remoteLikelyAuthoritative);
                cursorCapturer!.IsSystemCursorHiddenByHost = owner.server._cursorHider.IsHidden;
            }
        }

        public Task<bool> EnqueueFileSync(PacketType type, byte[] data) => owner.EnqueueFileSync(type, data, sessionToken);

        /// <summary>
        /// Single writer for the connection. On each wake it sends one control packet, or else one
        /// audio, one video or one file packet, then rechecks from the top. Because of that, a
        /// burst of control traffic always goes out before any waiting video. It leaves the inner
        /// loop only when all four queues are empty. Cancellation ends it quietly, and any other
        /// error cancels sessionLinked.
        /// </summary>
        public async Task DrainOutgoingAsync()
        {
            try
            {
                while (!sessionToken.IsCancellationRequested)
                {
                    await owner.writerSignal.WaitAsync(sessionToken).ConfigureAwait(false);
                    while (!sessionToken.IsCancellationRequested)
                    {
                        if (owner.controlQueue.TryDequeue(out var pkt))
                        {
                            await PacketCodec.WritePacketAsync(owner.transport!.Stream, pkt.Type, pkt.Payload, pkt.Flags, pkt.Aux, pkt.TimestampMs, sessionToken).ConfigureAwait(false);
                            continue;
                        }
                        if (owner.audioQueue.TryDequeue(out var a))
                        {
                            await PacketCodec.WritePacketAsync(owner.transport!.Stream, a.Type, a.Payload, 0, 0, 0u, sessionToken).ConfigureAwait(false);
                            continue;
                        }
                        if (owner.videoQueue.TryDequeue(out var vid))
                        {
                            long wt0 = Stopwatch.GetTimestamp();
                            try
                            {
                                await PacketCodec.WritePacketAsync(owner.transport!.Stream, vid.Type, vid.Payload, vid.Flags, vid.Aux, vid.TimestampMs, sessionToken).ConfigureAwait(false);
                            }
                            finally
                            {
                                // Converts Stopwatch ticks to milliseconds. For example, 30,000
                                // ticks at a 10 MHz frequency is 3 ms.
                                long wMs = (Stopwatch.GetTimestamp() - wt0) * 1000L / Stopwatch.Frequency;
                                System.Threading.Interlocked.Add(ref owner.totalVideoWriteMsWindow, wMs);
                                System.Threading.Interlocked.Increment(ref owner.videoWriteCountWindow);
                                long prevMax = System.Threading.Volatile.Read(in owner.maxVideoWriteMsWindow);
                                if (wMs > prevMax)
                                    System.Threading.Interlocked.Exchange(ref owner.maxVideoWriteMsWindow, wMs);
                                System.Threading.Interlocked.Add(ref owner.totalVideoBytesSentWindow, (long)vid.Payload.Length);
                                System.Threading.Interlocked.Increment(ref owner.totalVideoFramesSentWindow);
                                owner.videoSlotFree.Release();
                            }
                            continue;
                        }
                        if (owner.fileQueue.TryDequeue(out var f))
                        {
                            await PacketCodec.WritePacketAsync(owner.transport!.Stream, f.Type, f.Payload, f.Flags, f.Aux, f.TimestampMs, sessionToken).ConfigureAwait(false);
                            continue;
                        }
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { sessionLinked!.Cancel(); }
        }

        public void SendWallpaperThumbnail()
        {
            try
            {
                // Thumbnails of 200 bytes or fewer are not sent. The timestamp is elapsed session
                // clock time, and any exception just skips the thumbnail.
                var thumb = WallpaperCapturer.GetWallpaperThumbnailJpeg(1600, 900, 92L);
                if (thumb != null && thumb.Length > 200 && !sessionToken.IsCancellationRequested)
                    owner.EnqueueControl(PacketType.WallpaperThumb, thumb, 0, 0, (uint)swClock!.ElapsedMilliseconds);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing when asked to start while running or to stop while stopped. Chunks that
        /// arrive after session cancellation are dropped. If TryStart fails, the capturer is
        /// disposed and cleared and audioRunning stays false, so a later call can try again.
        /// </summary>
        public void SetAudioCaptureRunning(bool enable)
        {
            if (enable && !audioRunning)
            {
                owner.audioCapturer = new WasapiAudioCapturer();
                owner.audioCapturer.AudioDeviceChanged += owner.OnHostAudioDeviceChanged;
                owner.audioCapturer.AudioChunkReady += pcm =>
                {
                    if (sessionToken.IsCancellationRequested) return;
                    var payload = PacketCodec.BuildAudioFramePayload(48000, 2, 16, pcm);
                    owner.EnqueueAudio(payload);
                };
                audioRunning = owner.audioCapturer.TryStart();
                if (!audioRunning)
                {
                    owner.audioCapturer.Dispose();
                    owner.audioCapturer = null;
                }
            }
            else if (!enable && audioRunning)
            {
                owner.audioCapturer?.Dispose();
                owner.audioCapturer = null;
                audioRunning = false;
            }
        }

        /// <summary>
        /// Returns early after cancellation. Otherwise the dirty and immediate-frame flags are set
        /// under cfgLock before the display list is queued as JSON.
        /// </summary>
        public void AnnounceActiveDisplayTopology(List<DisplayInfoDto> newDisplays, int newActiveId)
        {
            if (sessionToken.IsCancellationRequested) return;
            lock (cfgLock)
            {
                configDirty = true;
                forceImmediateFrame = true;
            }
            owner.EnqueueJson(PacketType.DisplayList, new { displays = newDisplays, activeDisplayId = newActiveId });
        }
    }
}
