/*
 * Keeps this host present at the cloud server (Relay.ServerHost:ServerPort) while Relay.Enabled and not
 * LanOnlyMode. One control connection carries CloudHello: the presence (device id, account key, LAN and
 * IPv6 endpoints, PIN need, screen, wallpaper thumbnail), sent again about every 8 s as the heartbeat.
 * Over the same connection the server brings a viewer's relay request (RelayDial with a relayId: a new TCP
 * leg to the server is opened and handed to RemoteHostServer with the relay cap) and a P2P request
 * (RelayP2pInit: STUN, answer with this side's endpoints, punch as host, hand the UDP transport in).
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CyviVia.Core.Capture;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

public sealed class RelayAgentClient : IDisposable
{
    /// <summary>
    /// Gap between presence resends, and the unit of the dead-link limit: 3 × 8000 = 24000 ms with
    /// no incoming packet.
    /// </summary>
    private const int HeartbeatMs = 8000;

    private readonly HostSettings _settings;
    private readonly ScreenCaptureEngine _capture;
    private readonly RemoteHostServer _server;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards _loopCts and _disposed so Restart and Dispose decide start or stop atomically.
    /// </summary>
    private readonly object _gate = new();
    // ForceHeartbeatOrReconnect 释放它：在线时立即发心跳，离线时立即重连
    private readonly SemaphoreSlim _kick = new(0, 1);
    /// <summary>
    /// Token source of the running RunAsync loop; null when stopped, disabled or disposed, which
    /// ForceHeartbeatOrReconnect reads as needing Restart.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Written by loop tasks and read through IsConnected from other threads.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// TickCount64 of the last received packet, or of the first hello; read and written through
    /// Volatile.
    /// </summary>
    private long _lastHeardTickMs;
    private bool _disposed;

    public event Action<RelayAgentStatus>? StatusChanged;
    public bool IsConnected => _connected;

    public RelayAgentClient(HostSettings settings, ScreenCaptureEngine capture, RemoteHostServer server, Action<string> log)
    {
        _settings = settings;
        _capture = capture;
        _server = server;
        _log = log;
    }

    /// <summary>Drops the current connection and, when the settings allow it, connects again with the current settings.</summary>
    public void Restart()
    {
        // Cancelling the old token before creating a new one leaves only the newest loop tied to
        // _loopCts; the old loop exits at its next cancellation check.
        lock (_gate)
        {
            if (_disposed) return;
            _loopCts?.Cancel();
            _loopCts = null;
            _connected = false;
            // Disabled or LAN-only leaves _loopCts null and reports offline with the matching
            // reason.
            if (!_settings.Relay.Enabled || _settings.LanOnlyMode)
            {
                RaiseStatus(false, false, _settings.LanOnlyMode ? "局域网模式，已暂停云端在线" : "云端在线服务未开启");
                return;
            }
            var cts = new CancellationTokenSource();
            _loopCts = cts;
            // The loop captures this cts's token, so a later Restart or Dispose cancels exactly
            // this loop.
            _ = Task.Run(() => RunAsync(cts.Token));
        }
    }

    /// <summary>
    /// With no loop this calls Restart, which re-checks settings and may only report disabled;
    /// Monitor lets it take _gate again. Otherwise the kick is released outside the lock: online it
    /// wakes the heartbeat to send at once, offline it ends the retry wait. A pending kick makes
    /// Release throw, which is ignored.
    /// </summary>
    public void ForceHeartbeatOrReconnect()
    {
        lock (_gate)
        {
            if (_loopCts is null)
            {
                Restart();
                return;
            }
        }
        try { _kick.Release(); } catch (SemaphoreFullException) { }
    }

    private void RaiseStatus(bool connected, bool signalingOnly, string message)
    {
        // Handler exceptions are swallowed so a subscriber cannot break the connection loop.
        try { StatusChanged?.Invoke(new RelayAgentStatus(connected, signalingOnly, message)); } catch { }
    }

    private (string Host, int Port, string Token) ServerAddress()
    {
        var r = _settings.Relay;
        // Host and secret are trimmed and null becomes empty; a port of zero or below falls back
        // to 18443.
        return ((r.ServerHost ?? "").Trim(), r.ServerPort > 0 ? r.ServerPort : 18443, (r.SecretKey ?? "").Trim());
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // failures drives the backoff and is reset only after a connection the server accepted.
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            string reason;
            try
            {
                await RunConnectionAsync(ct).ConfigureAwait(false);
                reason = "连接已断开";
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { reason = ex.Message; }

            bool wasConnected = _connected;
            _connected = false;
            if (wasConnected) failures = 0;
            // Post-increment means the first failure uses 0: delays run 3000, 6000, 12000, 24000
            // ms, then 3000 << 4 = 48000 is capped at 30000.
            int delayMs = Math.Min(30000, 3000 << Math.Min(failures++, 4));
            RaiseStatus(false, false, $"云端服务未连接（{reason}），{delayMs / 1000} 秒后重试");
            // A kick ends the wait early; timeout or kick both lead to the next attempt.
            try { await _kick.WaitAsync(delayMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One control connection, until it fails or ct ends.</summary>
    private async Task RunConnectionAsync(CancellationToken ct)
    {
        var (host, port, token) = ServerAddress();
        // An empty host throws, so RunAsync reports it and keeps retrying with backoff.
        if (host.Length == 0) throw new InvalidOperationException("未配置云端服务器地址");

        using var tcp = new TcpClient { NoDelay = true };
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // A 5 s connect limit, linked so cancelling the loop also stops the connect.
            connectCts.CancelAfter(5000);
            await tcp.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
        }
        var stream = tcp.GetStream();
        // Serializes writes from the first hello, the heartbeat task and P2P replies so frames
        // never interleave on the stream.
        var writeLock = new SemaphoreSlim(1, 1);
        async Task SendAsync<T>(PacketType type, T dto)
        {
            await writeLock.WaitAsync(ct).ConfigureAwait(false);
            try { await PacketCodec.WriteJsonAsync(stream, type, dto, cancellationToken: ct).ConfigureAwait(false); }
            finally { writeLock.Release(); }
        }

        byte[]? wallpaper = null;
        try { wallpaper = WallpaperCapturer.GetWallpaperThumbnailJpeg(320, 180, 70L); } catch { }
        // Set before the first hello so the dead-link limit counts from now, not from an earlier
        // connection.
        Volatile.Write(ref _lastHeardTickMs, Environment.TickCount64);
        // Only this first hello carries the 320x180 quality-70 thumbnail; if capture fails it goes
        // out without one.
        await SendAsync(PacketType.CloudHello, BuildPresence(token, wallpaper)).ConfigureAwait(false);

        using var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Waits up to HeartbeatMs or a kick, checks liveness, then resends. Stale liveness or a
        // send error falls through to tcp.Dispose, which fails the pending read below and makes
        // RunAsync reconnect. Only cancellation of connCts returns without disposing.
        var heartbeat = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await _kick.WaitAsync(HeartbeatMs, connCts.Token).ConfigureAwait(false);
                    // 三个心跳周期都没有任何应答：链路已死，关闭以触发重连
                    if (Environment.TickCount64 - Volatile.Read(ref _lastHeardTickMs) > 3 * HeartbeatMs) break;
                    // Sending does not refresh _lastHeardTickMs; only packets from the server keep
                    // the link alive.
                    await SendAsync(PacketType.CloudHello, BuildPresence(token, null)).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (connCts.IsCancellationRequested) { return; }
            catch { }
            tcp.Dispose();
        });

        try
        {
            while (true)
            {
                var packet = await PacketCodec.ReadPacketAsync(stream, ct).ConfigureAwait(false);
                // A null packet means the server closed cleanly; returning lets RunAsync report a
                // disconnect and retry.
                if (packet is null) return;
                // Any packet type counts as proof the link is alive.
                Volatile.Write(ref _lastHeardTickMs, Environment.TickCount64);
                using var doc = JsonDocument.Parse(packet.Value.Payload);
                var msg = doc.RootElement;
                switch (packet.Value.Type)
                {
                    case PacketType.CloudHello:
                        // A reply without ok set to true throws, ending this connection with the
                        // server's message as the retry reason.
                        if (!msg.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                            throw new InvalidOperationException(Str(msg, "message") is { Length: > 0 } m ? m : "云端服务拒绝登记");
                        // Only the first accepted reply flips _connected and reports status; later
                        // heartbeat replies are silent. relayAvailable false yields the
                        // signaling-only status.
                        if (!_connected)
                        {
                            _connected = true;
                            bool relay = msg.TryGetProperty("relayAvailable", out var ra) && ra.GetBoolean();
                            RaiseStatus(true, !relay, relay ? "云端在线（跨网直连 / P2P / 中转就绪）" : "云端在线（仅信令）");
                            _log($"已登记云端在线 {host}:{port}（公网出口 {Str(msg, "publicIp")}）");
                        }
                        break;
                    case PacketType.RelayDial:
                        // A missing or non-integer maxRelayKbps becomes 0, which OpenRelayLegAsync
                        // treats as no cap.
                        int cap = msg.TryGetProperty("maxRelayKbps", out var c) && c.TryGetInt32(out var k) ? k : 0;
                        var relayId = Str(msg, "relayId");
                        var viewer = Str(msg, "clientName");
                        // The leg gets the loop token ct, not connCts, so a dropped control
                        // connection does not cancel a leg still opening.
                        _ = Task.Run(() => OpenRelayLegAsync(host, port, token, relayId, viewer, cap, ct));
                        break;
                    case PacketType.RelayP2pInit:
                        // Cloned because doc is disposed when this iteration ends, while the task
                        // reads the request later.
                        var request = msg.Clone();
                        // The reply goes out on this control connection through writeLock; if the
                        // connection has closed by then, the send throws inside AnswerP2pAsync.
                        _ = Task.Run(() => AnswerP2pAsync(request, r => SendAsync(PacketType.RelayP2pInit, r), ct));
                        break;
                }
            }
        }
        finally
        {
            // Stops the heartbeat and waits for it, so none outlives this connection before the
            // using disposes tcp.
            connCts.Cancel();
            try { await heartbeat.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>The presence; the server keeps fields a heartbeat leaves null (the wallpaper goes only with the first).</summary>
    private object BuildPresence(string token, byte[]? wallpaper)
    {
        var displays = _capture.GetDisplays();
        var active = _capture.GetActiveDisplay();
        int tcpPort = _settings.TcpPort;
        return new
        {
            token,
            deviceId = _settings.DeviceId,
            account = _settings.AccountKey,
            hostName = Environment.MachineName,
            lanEndpoints = NetworkHelper.GetOrderedLanIps(null).Select(ip => $"{ip}:{tcpPort}").ToList(),
            ipv6Endpoints = NetworkHelper.GetGlobalIpv6Addresses().Select(ip => $"[{ip}]:{tcpPort}").ToList(),
            macAddress = NetworkHelper.GetPrimaryPhysicalMacAddress(null),
            port = tcpPort,
            screenWidth = active.Width,
            screenHeight = active.Height,
            monitorCount = displays.Count,
            requiresPin = _settings.RequirePin,
            version = UpdateChecker.CurrentVersion,
            p2pCapable = true,
            wallpaperJpeg = wallpaper
        };
    }

    /// <summary>The relay leg: a new connection to the server naming the request, then the viewer's bytes.</summary>
    private async Task OpenRelayLegAsync(string host, int port, string token, string relayId, string viewer, int capKbps, CancellationToken ct)
    {
        // Not in a using: on success the transport takes ownership of tcp, on failure it is
        // disposed below.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // An 8 s limit covers both the connect and the RelayDial frame naming the relayId.
            cts.CancelAfter(8000);
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            await PacketCodec.WriteJsonAsync(tcp.GetStream(), PacketType.RelayDial,
                new { token, deviceId = _settings.DeviceId, relayId }, cancellationToken: cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            _log($"云端中转回连失败 ({viewer}): {ex.Message}");
            return;
        }
        _log($"云端中转：{viewer} 经服务器接入（码率上限 {capKbps} kbps）");
        // A cap of zero or below passes null; the method stays in this task for as long as the
        // server handles the transport.
        await _server.AcceptExternalTransportAsync(new LanTcpTransport(tcp, "Cloud-Relay", $"{host}:{port}"), capKbps > 0 ? capKbps : null).ConfigureAwait(false);
    }

    /// <summary>The host side of a punch: STUN on this side's socket, tell the server our endpoints, punch toward the viewer's.</summary>
    private async Task AnswerP2pAsync(JsonElement req, Func<object, Task> reply, CancellationToken ct)
    {
        var sessionToken = Str(req, "sessionToken");
        // Owns every socket created here until one is handed over; finally disposes whatever is
        // left.
        var sockets = new List<Socket>();
        bool handedOver = false;
        try
        {
            var lan = NetworkHelper.GetActiveLanInterfaces().FirstOrDefault(i => !i.IsVirtual);
            var globalV6 = NetworkHelper.GetGlobalIpv6Addresses();
            Socket? s6 = null;
            // An IPv6 socket exists only with a global IPv6 address; DualMode false keeps it
            // IPv6-only on an ephemeral port.
            if (globalV6.Count > 0)
            {
                s6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = false };
                s6.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
                sockets.Add(s6);
            }
            var s4 = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sockets.Add(s4);
            // Bound to the first physical NIC's address when there is one, otherwise to any
            // address.
            s4.Bind(new IPEndPoint(lan?.IpAddress ?? IPAddress.Any, 0));

            var stunV4 = ReadStrList(req, "stunServersV4");
            // STUN runs on s4 itself so the mapped endpoint matches the port used for punching; a
            // server-sent list replaces the default, and the timeout is 700 ms.
            var stun = await StunClient.ProbeNatMappingAsync(s4, stunV4.Count > 0 ? stunV4 : null, timeoutMs: 700, ct: ct).ConfigureAwait(false);

            var hostEndpoints = new List<string>();
            // Case-insensitive dedupe keeps the order IPv6, STUN primary, STUN secondary, then
            // LAN.
            void Add(string ep) { if (!hostEndpoints.Contains(ep, StringComparer.OrdinalIgnoreCase)) hostEndpoints.Add(ep); }
            if (s6?.LocalEndPoint is IPEndPoint v6Local) globalV6.ForEach(ip => Add($"[{ip}]:{v6Local.Port}"));
            if (stun.PrimaryMapped is not null) Add(StunClient.FormatEndpoint(stun.PrimaryMapped));
            if (stun.SecondaryMapped is not null) Add(StunClient.FormatEndpoint(stun.SecondaryMapped));
            if (lan is not null && s4.LocalEndPoint is IPEndPoint v4Local) Add($"{lan.IpAddress}:{v4Local.Port}");

            // This reply is sent before the checks below, so the server gets host endpoints even
            // if no punch follows.
            await reply(new { sessionToken, hostEndpoints, hostNatType = stun.NatType, hostPortDelta = stun.PortDelta }).ConfigureAwait(false);

            var peers = ReadStrList(req, "clientEndpoints").Select(StunClient.ParseEndpoint).OfType<IPEndPoint>().ToList();
            // Unparseable client endpoints are dropped by OfType; without a session token or any
            // usable endpoint there is no punch.
            if (string.IsNullOrEmpty(sessionToken) || peers.Count == 0) return;
            // clientPortDelta missing or not an integer becomes 0.
            var options = new UdpPunchOptions(
                ClientIsSymmetric: string.Equals(Str(req, "clientNatType"), "symmetric", StringComparison.OrdinalIgnoreCase),
                HostIsSymmetric: stun.IsSymmetric,
                HostPortDelta: stun.PortDelta,
                PreferredV4Egress: lan?.IpAddress,
                SprayParallel: 32,
                SprayTotalBudgetMs: 320,
                ClientPortDelta: req.TryGetProperty("clientPortDelta", out var d) && d.TryGetInt32(out var cd) ? cd : 0);
            var match = await UdpP2pPuncher.PunchAsync(sockets, peers, sessionToken, false, options, 3600, ct, isHost: true).ConfigureAwait(false);
            // A null match only logs; the sockets are disposed in finally.
            if (match is null)
            {
                _log($"P2P 打洞未成功 ({Str(req, "clientName")})，对方将改走云端中转");
                return;
            }
            // From here exceptions bypass the filter and leave the task; removing the matched
            // socket keeps finally from disposing what the transport now owns.
            handedOver = true;
            sockets.Remove(match.Socket);
            var transport = new UdpP2pTransport(match.Socket, match.RemoteEndPoint, sessionToken, isHost: true);
            _log($"P2P 打洞成功：{Str(req, "clientName")} @ {transport.RemoteEndpointDescription}");
            await _server.AcceptExternalTransportAsync(transport, null).ConfigureAwait(false);
        }
        catch (Exception ex) when (!handedOver)
        {
            _log($"P2P 协商失败: {ex.Message}");
        }
        finally
        {
            foreach (var s in sockets) { try { s.Dispose(); } catch { } }
        }
    }

    /// <summary>
    /// Returns "" for a missing or non-string property, so callers never see null.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Skips non-string items, trims the rest and drops blanks; missing or non-array gives an empty
    /// list.
    /// </summary>
    private static List<string> ReadStrList(JsonElement e, string name)
        => e.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()!.Trim()).Where(s => s.Length > 0).ToList()
            : new List<string>();

    /// <summary>
    /// _disposed makes later Restart calls return at once, so ForceHeartbeatOrReconnect cannot
    /// restart the loop either.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _loopCts?.Cancel();
            _loopCts = null;
            _connected = false;
        }
    }
}
