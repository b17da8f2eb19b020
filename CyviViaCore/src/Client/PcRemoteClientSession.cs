/*
 * Runs one client connection to a remote PC on a background task. RunSessionAsync connects through
 * PcPeerConnector, starts a single writer task that drains three outbound queues in priority
 * order, queues a Hello, and then reads packets in a loop, raising an event for each kind. Public
 * send methods only enqueue a packet and signal _writeSignal, so callers never touch the transport
 * stream, and most of them do nothing until an accepted HelloAck marks the session authenticated.
 * Drop-target, drag-out and folder-expansion requests each park a TaskCompletionSource under a
 * short request id, which the read loop completes when the matching response arrives. Call Start
 * once; Disconnect or Dispose cancels the run, and its finally block cancels pending requests,
 * releases the transport and raises Disconnected with the end reason.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Client;

/// <summary>
/// Persistent native-PC session: handshake, PIN gate, real frame receive,
/// mouse forward, ping loop. Reports stats every second.
/// </summary>
public sealed class PcRemoteClientSession : IDisposable
{
    private readonly RemotePeerInfo _peer;
    private readonly HostSettings _localSettings;
    private readonly PcClientConnectOptions _options;
    /// <summary>
    /// Optional callback polled once per stats window. Its return is used as the number of frames
    /// rendered since the previous call; when it is absent or negative, render fps is reported
    /// equal to receive fps.
    /// </summary>
    private readonly Func<int>? _renderedFramesConsumer;

    /// <summary>
    /// Created by Start. Because it is non-null from then on, a second Start call cannot launch
    /// another session loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set once the connection is made, and cleared by Disconnect or by the session's finally
    /// block, whichever runs first. Only one of them disposes it.
    /// </summary>
    private IRemoteTransport? _transport;
    /// <summary>
    /// Nonce from the last HelloAck that asked for a PIN. SubmitPin ignores calls until this is
    /// set.
    /// </summary>
    private string? _pendingNonce;
    /// <summary>
    /// Set only when a HelloAck is accepted and cleared on disconnect. It gates every send and
    /// request method and the stats report. It is volatile because UI threads read it while the
    /// session task writes it.
    /// </summary>
    private volatile bool _authenticated;
    private volatile bool _disposed;
    /// <summary>
    /// Round-trip time in ms from the latest Pong, clamped to 0..9999. The ping task echoes it to
    /// the host and the stats report reads it.
    /// </summary>
    private int _lastRttMs;
    /// <summary>
    /// Incremented with Interlocked because the send methods may be called from several threads.
    /// They count packets queued, not packets actually written.
    /// </summary>
    private long _mousePacketsSent;
    private long _keyPacketsSent;
    public long MousePacketsSent => Interlocked.Read(ref _mousePacketsSent);
    public long KeyPacketsSent => Interlocked.Read(ref _keyPacketsSent);

    /// <summary>
    /// Placeholder label; it is replaced by the connector's mode label once the transport is up.
    /// </summary>
    public string ActiveModeLabel { get; private set; } = "连接中";
    public string RemoteEndpoint { get; private set; } = "";

    public event Action<string>? StatusChanged;
    /// <summary>
    /// Arguments are host name, device id and auth nonce, in that order.
    /// </summary>
    public event Action<string, string, string>? PinRequired;
    public event Action<HelloAckDto, string>? Connected;
    public event Action<IncomingPcVideoFrame>? VideoFrameReceived;
    public event Action<int, int, byte[]>? AudioFrameReceived;
    public event Action<List<DisplayInfoDto>, int>? DisplaysUpdated;
    public event Action<string>? ClipboardReceived;
    public event Action<string>? HostNoticeReceived;
    public event Action<bool>? RelativeMouseModeChanged; // true while the host expects relative mouse input
    /// <summary>File transfer and drag-and-drop packets received from the host.</summary>
    public event Action<PacketType, byte[]>? FilePacketReceived;
    public event Action<PcClientStreamStats>? StatsUpdated;
    public event Action<string>? Disconnected;

    public bool IsAuthenticated => _authenticated;

    /// <summary>
    /// Control packets; the single writer sends these before input and file data.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(PacketType type, byte[] payload)> _ctrlQueue = new();
    /// <summary>Mouse/key input packets. Kept separate from control packets.</summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(PacketType type, byte[] payload)> _inputQueue = new();
    /// <summary>File data — lower priority than control and input packets.</summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(PacketType type, byte[] payload)> _fileQueue = new();
    /// <summary>
    /// Counts free slots for file packets. SendFilePacketAsync takes a slot before enqueueing and
    /// the writer returns it after the write, so at most 16 file packets wait at once.
    /// </summary>
    private readonly SemaphoreSlim _fileQueueSlots = new(16, 16);
    /// <summary>Signal-based writer so control/input packets wake the transport writer immediately.</summary>
    private readonly SemaphoreSlim _writeSignal = new(0, int.MaxValue);

    /// <summary>
    /// Pending request/response calls keyed by request id. The read loop removes and completes the
    /// matching entry, the caller removes it on timeout, and the session's finally block cancels
    /// whatever is left.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<DragDropTargetRespDto>> _pendingDropTargets = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<DragOutProbeRespDto>> _pendingDragProbes = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<FileExpandDirRespDto>> _pendingDirExpands = new();

    public PcRemoteClientSession(
        RemotePeerInfo peer,
        HostSettings localSettings,
        PcClientConnectOptions options,
        Func<int>? renderedFramesConsumer = null)
    {
        _peer = peer;
        _localSettings = localSettings;
        _options = options;
        _renderedFramesConsumer = renderedFramesConsumer;
    }

    public void Start()
    {
        // A disposed session, or one already started, ignores the call.
        if (_disposed || _cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The session runs fire-and-forget. Its outcome reaches callers only through the events,
        // ending with Disconnected.
        _ = Task.Run(() => RunSessionAsync(ct), ct);
    }

    public void SubmitPin(string pin)
    {
        // Read into a local once, since the read loop may replace the nonce when another HelloAck
        // arrives.
        var nonce = _pendingNonce;
        if (string.IsNullOrEmpty(nonce)) return;
        // The trimmed PIN is combined with the host's nonce, and only the resulting proof is sent
        // as JSON. No authentication check is made here, because this reply is what leads to
        // authentication.
        var proof = HostSettings.ComputePinProof(nonce, pin.Trim());
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { proof }, PacketCodec.JsonOptions);
        EnqueueControl(PacketType.AuthResponse, payload);
    }

    public void SendMouse(MouseAction action, MouseButtonCode button = MouseButtonCode.None, short wheelDelta = 0, float normX = -1, float normY = -1, short relDx = 0, short relDy = 0)
    {
        if (!_authenticated || _disposed) return;
        // Backpressure: drop mouse move/wheel when host hasn't drained — never block the UI thread.
        if ((action == MouseAction.MouseMove || action == MouseAction.MouseWheel) && _inputQueue.Count > 28)
            return;
        // Fixed 16-byte big-endian layout: action at 0, button at 1, wheel delta at 2, normX at 4,
        // normY at 8, relative dx at 12, relative dy at 14. Default arguments are written as-is;
        // for example, a click without coordinates sends -1 for both normX and normY.
        var payload = new byte[16];
        payload[0] = (byte)action;
        payload[1] = (byte)button;
        BinaryPrimitives.WriteInt16BigEndian(payload.AsSpan(2, 2), wheelDelta);
        BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(4, 4), normX);
        BinaryPrimitives.WriteSingleBigEndian(payload.AsSpan(8, 4), normY);
        BinaryPrimitives.WriteInt16BigEndian(payload.AsSpan(12, 2), relDx);
        BinaryPrimitives.WriteInt16BigEndian(payload.AsSpan(14, 2), relDy);
        // Only moves and wheel steps are dropped, and only once more than 28 input packets are
        // waiting. Button and key events always reach the queue.
        Interlocked.Increment(ref _mousePacketsSent);
        EnqueueInput(PacketType.InputMouse, payload);
    }

    public void SendKey(KeyAction action, byte modifiers, ushort vkCode, ushort scanCode = 0)
    {
        if (!_authenticated || _disposed) return;
        // 8-byte key payload: action at 0, modifier bits at 1, virtual-key code at 2, scan code at
        // 4. Bytes 6 and 7 stay zero.
        var payload = new byte[8];
        payload[0] = (byte)action;
        payload[1] = modifiers;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2, 2), vkCode);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(4, 2), scanCode);
        Interlocked.Increment(ref _keyPacketsSent);
        EnqueueInput(PacketType.InputKey, payload);
    }

    /// <summary>Sends a keyboard shortcut to the host by name.</summary>
    public void SendShortcut(string name)
    {
        if (!_authenticated || _disposed || string.IsNullOrWhiteSpace(name)) return;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { name }, PacketCodec.JsonOptions);
        // Shortcuts travel on the control queue, so they are written before any key or mouse
        // packets still waiting in the input queue.
        EnqueueControl(PacketType.InputShortcut, payload);
    }

    public void SendClipboard(string text)
    {
        if (!_authenticated || _disposed || string.IsNullOrEmpty(text)) return;
        // The clipboard text is sent as raw UTF-8, not JSON. Empty text is not sent.
        EnqueueControl(PacketType.ClipboardSync, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Ask host for an immediate keyframe.</summary>
    public void RequestKeyframe()
    {
        if (!_authenticated || _disposed) return;
        // Carries no payload. It goes on the control queue, so it overtakes queued input and file
        // data.
        EnqueueControl(PacketType.RequestKeyframe, Array.Empty<byte>());
    }

    /// <summary>Sends updated stream settings to the host.</summary>
    public void UpdateStreamConfig(StreamConfigDto cfg)
    {
        if (!_authenticated || _disposed) return;
        var payload = JsonSerializer.SerializeToUtf8Bytes(cfg, PacketCodec.JsonOptions);
        EnqueueControl(PacketType.StreamConfig, payload);
    }

    /// <summary>
    /// Queues a file transfer packet behind control and input packets;
    /// waits while 16 file packets are still pending.
    /// </summary>
    public async Task<bool> SendFilePacketAsync(PacketType type, byte[] payload, CancellationToken ct = default)
    {
        // Returns false without queueing when the session is not authenticated or is disposed.
        // Otherwise it returns true once the packet is queued, which is not confirmation that it
        // was written.
        if (!_authenticated || _disposed) return false;
        try
        {
            // Waits while 16 file packets are still unwritten. Cancellation, or a semaphore
            // already disposed, lands in the outer catch and returns false.
            await _fileQueueSlots.WaitAsync(ct).ConfigureAwait(false);
            // The session may have ended during the wait, so the state is checked again and the
            // slot handed back. Otherwise the slot would stay taken with no writer left to release
            // it.
            if (!_authenticated || _disposed) { try { _fileQueueSlots.Release(); } catch { } return false; }
            _fileQueue.Enqueue((type, payload));
            try { _writeSignal.Release(); } catch { }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Asks the host for the drop target at a remote screen point (normalized display coords).</summary>
    public async Task<DragDropTargetRespDto?> RequestDropTargetAsync(int displayId, float normX, float normY, int timeoutMs = 2600)
    {
        if (!_authenticated || _disposed) return null;
        // The first 12 hex characters of a new GUID form the request id that the response must
        // carry in ReqId.
        var reqId = Guid.NewGuid().ToString("N")[..12];
        // RunContinuationsAsynchronously keeps the caller's continuation off the read-loop thread
        // that calls TrySetResult, so the loop is not stalled by caller code.
        var tcs = new TaskCompletionSource<DragDropTargetRespDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the request is queued, so even an immediate response finds its entry.
        _pendingDropTargets[reqId] = tcs;
        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new DragDropTargetReqDto
            {
                ReqId = reqId,
                DisplayId = displayId,
                NormX = normX,
                NormY = normY
            }, PacketCodec.JsonOptions);
            EnqueueControl(PacketType.DragDropTargetReq, payload);
            // If the delay wins, null is returned and the finally block removes the entry; a
            // response that arrives later finds no entry and is ignored. If the session ends
            // first, its finally block cancels the task and awaiting it throws.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            return completed == tcs.Task ? await tcs.Task.ConfigureAwait(false) : null;
        }
        finally { _pendingDropTargets.TryRemove(reqId, out _); }
    }

    /// <summary>
    /// Same request pattern as RequestDropTargetAsync, sending both the drag start point and the
    /// current point with a 2200 ms default timeout. Null means not authenticated or no reply in
    /// time.
    /// </summary>
    public async Task<DragOutProbeRespDto?> ProbeDragOutAsync(int displayId, float startNormX, float startNormY, float curNormX, float curNormY, int timeoutMs = 2200)
    {
        if (!_authenticated || _disposed) return null;
        var reqId = Guid.NewGuid().ToString("N")[..12];
        var tcs = new TaskCompletionSource<DragOutProbeRespDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingDragProbes[reqId] = tcs;
        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new DragOutProbeReqDto
            {
                ReqId = reqId,
                DisplayId = displayId,
                StartNormX = startNormX,
                StartNormY = startNormY,
                CurNormX = curNormX,
                CurNormY = curNormY
            }, PacketCodec.JsonOptions);
            EnqueueControl(PacketType.DragOutProbeReq, payload);
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            return completed == tcs.Task ? await tcs.Task.ConfigureAwait(false) : null;
        }
        finally { _pendingDragProbes.TryRemove(reqId, out _); }
    }

    /// <summary>Expand a remote folder on the serving host. Response payload is JSON.</summary>
    public async Task<FileExpandDirRespDto?> ExpandRemoteDirAsync(string remoteDirPath, int timeoutMs = 10000)
    {
        // Same request pattern, with a longer 10 s default timeout. A blank path returns null
        // without sending anything.
        if (!_authenticated || _disposed || string.IsNullOrWhiteSpace(remoteDirPath)) return null;
        var reqId = Guid.NewGuid().ToString("N")[..12];
        var tcs = new TaskCompletionSource<FileExpandDirRespDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingDirExpands[reqId] = tcs;
        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new FileExpandDirReqDto
            {
                ReqId = reqId,
                DirPath = remoteDirPath
            }, PacketCodec.JsonOptions);
            EnqueueControl(PacketType.FileExpandDirReq, payload);
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            return completed == tcs.Task ? await tcs.Task.ConfigureAwait(false) : null;
        }
        finally { _pendingDirExpands.TryRemove(reqId, out _); }
    }

    public void Disconnect()
    {
        if (_disposed) return;
        // Cleared first, so send methods stop queueing while the shutdown proceeds.
        _authenticated = false;
        try
        {
            // The Disconnect packet goes on the control queue, and the 30 ms sleep gives the
            // writer a chance to send it before cancellation. The writer task returns right after
            // writing it.
            EnqueueControl(PacketType.Disconnect, Array.Empty<byte>());
            Thread.Sleep(30);
        }
        catch { }
        // Cancelling ends the session loop, whose finally block raises Disconnected.
        try { _cts?.Cancel(); } catch { }
        // The transport is taken here and disposed on a thread-pool task, so a slow close does not
        // block the caller. The session's finally block then sees null and does not dispose it a
        // second time.
        var t = _transport;
        _transport = null;
        if (t != null)
            _ = Task.Run(async () => { try { await t.DisposeAsync(); } catch { } });
    }

    /// <summary>
    /// Both enqueue helpers release _writeSignal once per packet; a release on an already disposed
    /// semaphore is swallowed.
    /// </summary>
    private void EnqueueControl(PacketType type, byte[] payload)
    {
        _ctrlQueue.Enqueue((type, payload));
        try { _writeSignal.Release(); } catch { }
    }

    private void EnqueueInput(PacketType type, byte[] payload)
    {
        _inputQueue.Enqueue((type, payload));
        try { _writeSignal.Release(); } catch { }
    }

    private async Task RunSessionAsync(CancellationToken ct)
    {
        // Default end reason. It is replaced by the host's rejection message, the host's
        // disconnect text, the idle timeout text or an exception message, and is finally passed to
        // Disconnected.
        var endReason = "连接已断开";
        try
        {
            PcClientDiagLogger.Info("Session", $"Start connect -> peer='{_peer.HostName}' id='{_peer.DeviceId}' lan=[{string.Join(",", _peer.LanEndpoints)}] v6=[{string.Join(",", _peer.Ipv6Endpoints)}] codec={_options.PreferredCodec} maxW={_options.MaxWidth} fps={_options.TargetFps} br={_options.BitrateKbps}k");
            StatusChanged?.Invoke("正在连接 " + _peer.HostName + "...");

            // The case-insensitive session type "assist" is passed to the connector as a flag.
            var isAssistSession = string.Equals(_options.SessionType, "assist", StringComparison.OrdinalIgnoreCase);
            // Connect progress messages are forwarded as StatusChanged. A failure here lands in
            // the general catch, with its message in the end reason.
            var link = await PcPeerConnector.ConnectAsync(_peer, _localSettings, _options.ForceRelayOnly, msg => StatusChanged?.Invoke(msg), ct, isAssistSession).ConfigureAwait(false);
            _transport = link.Transport;
            ActiveModeLabel = link.ModeLabel;
            RemoteEndpoint = link.Transport.RemoteEndpointDescription;
            PcClientDiagLogger.Info("Session", $"Transport connected: mode='{ActiveModeLabel}' ep='{RemoteEndpoint}' relayed={link.IsRelayed} cap={link.RelayCapKbps}k");

            var maxW = _options.MaxWidth;
            var fps = _options.TargetFps;
            var bitrate = _options.BitrateKbps;
            // Over a relay with a known cap, the requested settings are lowered. For example, a
            // cap of 3000 kbps with 8000 requested gives min(8000, max(400, 2800)) = 2800 kbps,
            // while a cap of 500 gives the 400 floor. Width is limited to 1280 and fps to 25.
            if (link.IsRelayed && link.RelayCapKbps > 0)
            {
                bitrate = Math.Min(bitrate, Math.Max(400, link.RelayCapKbps - 200));
                maxW = Math.Min(maxW, 1280);
                fps = Math.Min(fps, 25);
            }

            // Cancelled by the caller's token or by the session itself: rejection, host
            // disconnect, idle timeout or a writer failure.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var sCt = sessionCts.Token;

            // Single outbound writer owns the stream. Mouse/control never blocks the UI thread.
            var writerTask = Task.Run(async () =>
            {
                // Any write error or cancellation cancels the whole session, so the read loop
                // stops too.
                try
                {
                    while (!sCt.IsCancellationRequested)
                    {
                        // Wake immediately when a packet is queued.
                        await _writeSignal.WaitAsync(sCt).ConfigureAwait(false);
                        while (!sCt.IsCancellationRequested)
                        {
                            // Each iteration writes one packet, then checks the queues again from
                            // the top. Control packets therefore always go first, input next, and
                            // at most one file packet is written before higher-priority queues are
                            // looked at again.
                            if (_ctrlQueue.TryDequeue(out var p))
                            {
                                await PacketCodec.WritePacketAsync(_transport!.Stream, p.type, p.payload, 0, 0, 0, sCt).ConfigureAwait(false);
                                if (p.type == PacketType.Disconnect) return;
                                continue;
                            }
                            if (_inputQueue.TryDequeue(out var inp))
                            {
                                await PacketCodec.WritePacketAsync(_transport!.Stream, inp.type, inp.payload, 0, 0, 0, sCt).ConfigureAwait(false);
                                continue;
                            }
                            // All three queues are empty, so the writer goes back to waiting on
                            // the signal.
                            if (!_fileQueue.TryDequeue(out var fp))
                                break;
                            try
                            {
                                await PacketCodec.WritePacketAsync(_transport!.Stream, fp.type, fp.payload, 0, 0, 0, sCt).ConfigureAwait(false);
                            }
                            finally
                            {
                                // The slot is returned even if the write throws, so a failed write
                                // does not permanently shrink the 16-slot window.
                                try { _fileQueueSlots.Release(); } catch { }
                            }
                        }
                    }
                }
                catch { sessionCts.Cancel(); }
            }, sCt);

            // Carries the possibly relay-lowered settings. Blank optional strings are sent as
            // null, and the session type defaults to personal.
            var hello = new HelloDto
            {
                ProtocolVersion = 1,
                ClientName = Environment.MachineName + " (PC)",
                PreferredCodec = _options.PreferredCodec,
                MaxWidth = maxW,
                Fps = fps,
                BitrateKbps = bitrate,
                JpegQuality = 78,
                AudioEnabled = _options.AudioEnabled,
                DirectPin = string.IsNullOrWhiteSpace(_options.InitialPin) ? null : _options.InitialPin.Trim(),
                TransportMode = link.IsRelayed ? "relay" : "lan",
                SessionType = string.IsNullOrWhiteSpace(_options.SessionType) ? "personal" : _options.SessionType.Trim(),
                AssistCode = string.IsNullOrWhiteSpace(_options.AssistCode) ? null : _options.AssistCode.Trim(),
                TargetDeviceId = string.IsNullOrWhiteSpace(_peer.DeviceId) ? null : _peer.DeviceId.Trim(),
                AccountUsername = string.IsNullOrWhiteSpace(_localSettings.AccountUsername) ? null : _localSettings.AccountUsername.Trim(),
                HideRemoteCursor = _options.HideRemoteCursor,
                StreamPriority = _options.StreamPriority,
                FpsPriorityFloor = _options.FpsPriorityFloor,
            };
            // Queued before the read loop starts, so it is the first packet the writer sends.
            EnqueueControl(PacketType.Hello, JsonSerializer.SerializeToUtf8Bytes(hello, PacketCodec.JsonOptions));

            // Time of the last received packet of any kind, shared with the ping task to detect an
            // idle link.
            var lastRxMs = Environment.TickCount64;
            Task? pingTask = null;
            var sessionSw = Stopwatch.StartNew();
            var winSw = Stopwatch.StartNew();
            // Per-window counters, reset every time a stats report is sent.
            var rxFramesWin = 0;
            long rxBytesWin = 0;
            // -1 until the first video frame, so the first frame counts as one expected frame with
            // no gap.
            int lastSeq = -1;
            int expectedWin = 0;
            int droppedWin = 0;
            int lastW = 0, lastH = 0;
            var lastCodec = _options.PreferredCodec.ToUpperInvariant();
            var lastRelMouse = false;

            while (!sCt.IsCancellationRequested)
            {
                var frame = await PacketCodec.ReadPacketAsync(_transport!.Stream, sCt).ConfigureAwait(false);
                // A null packet ends the loop normally, keeping the default end reason.
                if (frame is null) break;
                Volatile.Write(ref lastRxMs, Environment.TickCount64);

                switch (frame.Value.Type)
                {
                    case PacketType.HelloAck:
                    {
                        var ack = PacketCodec.DeserializeJson<HelloAckDto>(frame.Value.Payload);
                        if (ack is null) break;

                        // Waiting for the remote side to approve the connection.
                        if (ack.WaitingApproval)
                        {
                            StatusChanged?.Invoke(ack.ApprovalMessage ?? "等待对方电脑确认...");
                            break;
                        }

                        // PIN flow: the nonce is stored and PinRequired raised. The session
                        // continues once SubmitPin sends a proof and the host answers with another
                        // HelloAck.
                        if (ack.AuthRequired && !string.IsNullOrEmpty(ack.AuthNonce))
                        {
                            _pendingNonce = ack.AuthNonce;
                            StatusChanged?.Invoke("请输入对方电脑 6 位安全密码");
                            PinRequired?.Invoke(ack.HostName, ack.DeviceId, ack.AuthNonce);
                            break;
                        }
                        // Any other unaccepted ack ends the session. The host's error message is
                        // used, or a reason built from its error code, defaulting to REJECTED.
                        if (!ack.Accepted)
                        {
                            endReason = ack.ErrorMessage ?? ("对方拒绝连接 (" + (ack.ErrorCode ?? "REJECTED") + ")");
                            sessionCts.Cancel();
                            break;
                        }

                        // Only this branch authenticates, which unlocks the send methods. The
                        // frame size and codec seed the stats until video arrives. Accepted acks
                        // after that are the host's 2 s telemetry and raise no Connected.
                        bool firstAccept = !_authenticated;
                        _authenticated = true;
                        lastW = ack.VideoWidth;
                        lastH = ack.VideoHeight;
                        lastCodec = ack.Codec.ToUpperInvariant();
                        StatusChanged?.Invoke($"已连接 {ack.HostName} ({ActiveModeLabel})");
                        if (firstAccept) Connected?.Invoke(ack, ActiveModeLabel);

                        // The ping task is started only once, even if more accepted acks arrive
                        // later.
                        if (pingTask is null)
                        {
                            pingTask = Task.Run(async () =>
                            {
                                try
                                {
                                    while (!sCt.IsCancellationRequested)
                                    {
                                        await Task.Delay(600, sCt).ConfigureAwait(false);
                                        var idleMs = Environment.TickCount64 - Volatile.Read(ref lastRxMs);
                                        // No packet of any kind for more than 10 s ends the
                                        // session with a timeout reason. The check runs every 600
                                        // ms, so detection lags by up to that much.
                                        if (idleMs > 10_000)
                                        {
                                            endReason = $"连接超时 ({idleMs / 1000}s 无响应)";
                                            sessionCts.Cancel();
                                            return;
                                        }
                                        // Ping payload: current Unix time in ms at 0 and the last
                                        // measured RTT at 8. The Pong handler reads its first 8
                                        // bytes as this send time.
                                        var payload = new byte[12];
                                        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(0, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                                        BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(8, 4), Volatile.Read(ref _lastRttMs));
                                        EnqueueControl(PacketType.Ping, payload);
                                    }
                                }
                                catch { }
                            }, sCt);
                        }
                        break;
                    }
                    case PacketType.VideoFrame:
                    {
                        var payload = frame.Value.Payload;
                        // An 8-byte header precedes the image data: width, height, codec byte,
                        // flags byte and display id. A payload with no data after the header
                        // is skipped.
                        if (payload.Length <= 8) break;
                        var w = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0, 2));
                        var h = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(2, 2));
                        var codec = payload[4];
                        var flags = payload[5];
                        var displayId = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(6, 2));
                        var data = new byte[payload.Length - 8];
                        Buffer.BlockCopy(payload, 8, data, 0, data.Length);
                        // The header's Aux field serves as the frame sequence number.
                        var seq = frame.Value.Aux;
                        if (lastSeq >= 0)
                        {
                            // Sequence numbers wrap at 16 bits. For example, last 65535 then 2
                            // gives (2 - 65535) & 0xFFFF = 3, so 3 frames are expected and 2
                            // counted as dropped. A gap of 0 or over 1000 counts as a single frame
                            // with no loss.
                            var gap = (seq - lastSeq) & 0xFFFF;
                            if (gap >= 1 && gap <= 1000) { expectedWin += gap; if (gap > 1) droppedWin += (gap - 1); }
                            else expectedWin++;
                        }
                        else expectedWin++;
                        lastSeq = seq;
                        lastW = w; lastH = h;
                        // Codec byte 1 is labelled H.264 and 3 HEVC; every other value is labelled
                        // JPEG.
                        lastCodec = codec == 1 ? "H.264" : codec == 3 ? "HEVC" : "JPEG";
                        VideoFrameReceived?.Invoke(new IncomingPcVideoFrame(w, h, codec, flags, displayId, data, frame.Value.TimestampMs));
                        rxFramesWin++;
                        rxBytesWin += payload.Length;

                        // Stats are sent only from here, so they stop whenever video frames stop
                        // arriving.
                        if (winSw.ElapsedMilliseconds >= 1000 && _authenticated)
                        {
                            var secs = winSw.Elapsed.TotalSeconds;
                            var renderedWin = _renderedFramesConsumer?.Invoke() ?? -1;
                            var rxFps = rxFramesWin / secs;
                            var renderFps = renderedWin >= 0 ? renderedWin / secs : rxFps;
                            // For example, 250000 bytes received over 1.0 s gives 250000 × 8 / 1 /
                            // 1000000 = 2.0 Mbps.
                            var mbps = rxBytesWin * 8.0 / secs / 1_000_000.0;
                            // For example, 3 dropped out of 60 expected gives 5%. A window with
                            // nothing expected reports 0.
                            var lossPct = expectedWin > 0
                                ? Math.Clamp(droppedWin * 100.0 / expectedWin, 0.0, 100.0)
                                : 0.0;
                            StatsUpdated?.Invoke(new PcClientStreamStats(
                                (long)sessionSw.Elapsed.TotalSeconds,
                                ActiveModeLabel,
                                rxFps,
                                renderFps,
                                mbps,
                                Volatile.Read(ref _lastRttMs),
                                lossPct,
                                lastW, lastH,
                                lastCodec,
                                RemoteEndpoint));
                            rxFramesWin = 0;
                            rxBytesWin = 0;
                            expectedWin = 0;
                            droppedWin = 0;
                            winSw.Restart();
                        }
                        break;
                    }
                    case PacketType.AudioFrame:
                    {
                        var payload = frame.Value.Payload;
                        if (payload.Length <= 8) break;
                        // Audio header: sample rate at 0 and channel count at 4. Bytes 5 to 7 are
                        // skipped, and the rest is passed on as PCM.
                        var rate = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(0, 4));
                        var ch = payload[4];
                        var pcm = new byte[payload.Length - 8];
                        Buffer.BlockCopy(payload, 8, pcm, 0, pcm.Length);
                        AudioFrameReceived?.Invoke(rate, ch, pcm);
                        break;
                    }
                    case PacketType.DisplayList:
                    {
                        try
                        {
                            // Malformed JSON is ignored without raising the event. A missing list
                            // gives an empty list, and a missing or non-integer active id gives 0.
                            using var doc = JsonDocument.Parse(frame.Value.Payload);
                            var root = doc.RootElement;
                            var displays = root.TryGetProperty("displays", out var da)
                                ? JsonSerializer.Deserialize<List<DisplayInfoDto>>(da.GetRawText(), PacketCodec.JsonOptions) ?? new()
                                : new List<DisplayInfoDto>();
                            var active = root.TryGetProperty("activeDisplayId", out var ad) && ad.TryGetInt32(out var ai) ? ai : 0;
                            DisplaysUpdated?.Invoke(displays, active);
                        }
                        catch { }
                        break;
                    }
                    case PacketType.ClipboardSync:
                    {
                        ClipboardReceived?.Invoke(Encoding.UTF8.GetString(frame.Value.Payload));
                        break;
                    }
                    case PacketType.HostNotice:
                    {
                        var notice = Encoding.UTF8.GetString(frame.Value.Payload);
                        if (!string.IsNullOrWhiteSpace(notice)) HostNoticeReceived?.Invoke(notice);
                        break;
                    }
                    case PacketType.CursorShape:
                    {
                        // Relative mouse mode when byte 8 is zero or flag 0x10 is set in byte 9.
                        if (frame.Value.Payload.Length >= 10)
                        {
                            var cursorVisible = frame.Value.Payload[8] != 0;
                            var flags = frame.Value.Payload[9];
                            var relMouse = !cursorVisible || (flags & Capture.CursorShapeCapturer.CursorFlagRelativeMouse) != 0;
                            // Raised only when the mode changes. The tracked value starts false,
                            // so the first notice comes only when relative mode turns on.
                            if (relMouse != lastRelMouse) { lastRelMouse = relMouse; RelativeMouseModeChanged?.Invoke(relMouse); }
                        }
                        break;
                    }
                    case PacketType.Pong:
                    {
                        if (frame.Value.Payload.Length >= 8)
                        {
                            var sent = BinaryPrimitives.ReadInt64BigEndian(frame.Value.Payload.AsSpan(0, 8));
                            // RTT is the current time minus the send time echoed back. The clamp
                            // keeps clock jumps within 0..9999 ms.
                            var rtt = (int)Math.Clamp(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sent, 0, 9999);
                            Volatile.Write(ref _lastRttMs, rtt);
                        }
                        break;
                    }
                    case PacketType.FileListResp:
                    case PacketType.FileAccept:
                    case PacketType.FileChunk:
                    case PacketType.FileComplete:
                    case PacketType.FileControl:
                        // File transfer packets are passed through raw; their handling belongs to
                        // the event subscriber.
                        FilePacketReceived?.Invoke(frame.Value.Type, frame.Value.Payload);
                        break;
                    case PacketType.DragDropTargetResp:
                    {
                        var resp = PacketCodec.DeserializeJson<DragDropTargetRespDto>(frame.Value.Payload);
                        // The entry is matched by ReqId and removed here. Unknown, late or
                        // duplicate responses find no entry and are ignored.
                        if (resp is not null && _pendingDropTargets.TryRemove(resp.ReqId, out var tcs))
                            tcs.TrySetResult(resp);
                        break;
                    }
                    case PacketType.DragOutProbeResp:
                    {
                        var resp = PacketCodec.DeserializeJson<DragOutProbeRespDto>(frame.Value.Payload);
                        if (resp is not null && _pendingDragProbes.TryRemove(resp.ReqId, out var tcs))
                            tcs.TrySetResult(resp);
                        break;
                    }
                    case PacketType.FileExpandDirResp:
                    {
                        var resp = PacketCodec.DeserializeJson<FileExpandDirRespDto>(frame.Value.Payload);
                        if (resp is not null && _pendingDirExpands.TryRemove(resp.ReqId, out var tcs))
                            tcs.TrySetResult(resp);
                        break;
                    }
                    case PacketType.Disconnect:
                        // The host's UTF-8 text becomes the end reason, or a default message when
                        // the payload is empty.
                        endReason = frame.Value.Payload.Length > 0
                            ? Encoding.UTF8.GetString(frame.Value.Payload)
                            : "对方电脑已断开连接";
                        sessionCts.Cancel();
                        break;
                }
            }

            // The waits are bounded, so a stuck writer or ping task cannot delay the teardown by
            // more than about half a second.
            sessionCts.Cancel();
            try { await writerTask.WaitAsync(TimeSpan.FromMilliseconds(300)); } catch { }
            if (pingTask is not null)
            {
                try { await pingTask.WaitAsync(TimeSpan.FromMilliseconds(200)); } catch { }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Disconnect, Dispose or the outer token ends up here, with a
            // generic disconnected reason. When the session cancelled itself (the idle timeout),
            // the reason it set is kept.
            if (ct.IsCancellationRequested) endReason = "已断开连接";
        }
        catch (Exception ex)
        {
            // After Disconnect, the transport it took away can fail the loop; that is a normal end.
            endReason = ct.IsCancellationRequested ? "已断开连接" : "连接失败: " + ex.Message;
        }
        finally
        {
            // Runs on every exit path, so callers see the session as unauthenticated before
            // Disconnected fires.
            _authenticated = false;
            // Pending requests are cancelled, so their awaiting callers get a cancellation
            // exception instead of waiting out the timeout.
            foreach (var kv in _pendingDropTargets) kv.Value.TrySetCanceled();
            _pendingDropTargets.Clear();
            foreach (var kv in _pendingDragProbes) kv.Value.TrySetCanceled();
            _pendingDragProbes.Clear();
            foreach (var kv in _pendingDirExpands) kv.Value.TrySetCanceled();
            _pendingDirExpands.Clear();
            // The transport is swapped to null before disposal, so it is disposed only once even
            // if Disconnect runs at the same time.
            var transport = _transport;
            _transport = null;
            if (transport is not null)
            {
                try { await transport.DisposeAsync(); } catch { }
            }
            // Raised exactly once per session run, with the last end reason that was set.
            Disconnected?.Invoke(endReason);
        }
    }

    /// <summary>
    /// After this, all send and request methods return early, because they check _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        Disconnect();
        _disposed = true;
        try { _cts?.Dispose(); } catch { }
        try { _fileQueueSlots.Dispose(); } catch { }
        try { _writeSignal.Dispose(); } catch { }
    }
}
