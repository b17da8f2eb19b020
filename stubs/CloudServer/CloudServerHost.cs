/*
 * Stand-in for the cloud server CyviVia talks to (the real one can't be had here). One TCP port carries
 * PacketCodec frames (host presence and heartbeat, RelayDial probe and relay, RelayP2pInit, the device list)
 * and plain HTTP (POST /api/auth/login, GET /ota/*), told apart by the first bytes; a STUN responder
 * (RFC 5389 Binding, XOR-MAPPED-ADDRESS) runs on a UDP port. Sign-in accepts any valid username.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviVia.Core.Protocol;

namespace CyviVia.CloudServer;

public sealed class CloudServerHost : IAsyncDisposable
{
    private sealed class HostEntry(TcpClient tcp, string observedIp)
    {
        public TcpClient Tcp { get; } = tcp;
        public string ObservedIp { get; } = observedIp;
        public JsonObject Presence { get; set; } = new();
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public async Task SendAsync<T>(PacketType type, T dto, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try { await PacketCodec.WriteJsonAsync(Tcp.GetStream(), type, dto, cancellationToken: ct).ConfigureAwait(false); }
            finally { _writeLock.Release(); }
        }
    }

    private readonly IPAddress _bind;
    private readonly string? _otaDir;
    private readonly string? _secret;
    private readonly int _relayCapKbps;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, HostEntry> _hosts = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TcpClient>> _pendingRelays = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pendingP2p = new();
    private TcpListener? _listener;
    private UdpClient? _stun;

    public int Port { get; private set; }
    public int StunPort { get; private set; }

    /// <param name="port">TCP port for frames and HTTP; 0 picks a free one.</param>
    /// <param name="stunPort">UDP port of the STUN responder; 0 picks a free one.</param>
    /// <param name="otaDir">Folder served under /ota/ (latest.json and the files it names).</param>
    /// <param name="secret">When set, frames whose token differs are refused.</param>
    public CloudServerHost(int port, int stunPort, string? otaDir, IPAddress? bind = null, string? secret = null, int relayCapKbps = 1500, Action<string>? log = null)
    {
        _bind = bind ?? IPAddress.Any;
        Port = port;
        StunPort = stunPort;
        _otaDir = otaDir;
        _secret = string.IsNullOrWhiteSpace(secret) ? null : secret.Trim();
        _relayCapKbps = relayCapKbps;
        _log = log;
    }

    public void Start()
    {
        _listener = new TcpListener(_bind, Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _stun = new UdpClient(new IPEndPoint(_bind, StunPort));
        StunPort = ((IPEndPoint)_stun.Client.LocalEndPoint!).Port;
        _ = Task.Run(AcceptLoopAsync);
        _ = Task.Run(StunLoopAsync);
        _log?.Invoke($"cloud stand-in on TCP {Port} (frames + HTTP), STUN on UDP {StunPort}, OTA folder {_otaDir ?? "-"}");
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception) when (_cts.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            tcp.NoDelay = true;
            _ = Task.Run(() => HandleConnectionAsync(tcp));
        }
    }

    private async Task HandleConnectionAsync(TcpClient tcp)
    {
        bool handedOff = false;
        try
        {
            // 先窥探首字节：HTTP 请求行以 "GET " / "POST" 开头，其余按 PacketCodec 帧处理
            var head = new byte[4];
            int n = 0;
            using (var peekCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
            {
                peekCts.CancelAfter(10000);
                while (n < head.Length)
                {
                    n = await tcp.Client.ReceiveAsync(head, SocketFlags.Peek, peekCts.Token).ConfigureAwait(false);
                    if (n == 0) return;
                    if (n < head.Length) await Task.Delay(5, peekCts.Token).ConfigureAwait(false);
                }
            }
            var verb = Encoding.ASCII.GetString(head);
            if (verb is "GET " or "POST") await HandleHttpAsync(tcp.GetStream()).ConfigureAwait(false);
            else handedOff = await HandleFramedAsync(tcp).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log?.Invoke($"connection error: {ex.Message}"); }
        finally
        {
            if (!handedOff) tcp.Dispose();
        }
    }

    // ── PacketCodec frames ──

    /// <returns>true when the socket now belongs to a relay pipe.</returns>
    private async Task<bool> HandleFramedAsync(TcpClient tcp)
    {
        var ct = _cts.Token;
        var stream = tcp.GetStream();
        PacketFrame? first;
        using (var firstCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            firstCts.CancelAfter(10000);
            first = await PacketCodec.ReadPacketAsync(stream, firstCts.Token).ConfigureAwait(false);
        }
        if (first is null) return false;
        var type = first.Value.Type;
        using var doc = JsonDocument.Parse(first.Value.Payload);
        var req = doc.RootElement;

        if (_secret != null && !string.Equals(Str(req, "token"), _secret, StringComparison.Ordinal))
        {
            await PacketCodec.WriteJsonAsync(stream, type, new { ok = false, message = "云端服务令牌无效" }, cancellationToken: ct).ConfigureAwait(false);
            return false;
        }

        switch (type)
        {
            case PacketType.CloudHello:
                await RunHostControlAsync(tcp, first.Value.Payload, ct).ConfigureAwait(false);
                return false;
            case PacketType.RelayDial when req.TryGetProperty("relayId", out var rid):
                // 主机为某次中继请求打开的回连腿：交给等待中的控制端
                if (_pendingRelays.TryRemove(rid.GetString() ?? "", out var leg)) return leg.TrySetResult(tcp);
                return false;
            case PacketType.RelayDial:
                return await HandleDialAsync(tcp, req, ct).ConfigureAwait(false);
            case PacketType.RelayP2pInit:
                await HandleP2pInitAsync(stream, req, ct).ConfigureAwait(false);
                return false;
            case PacketType.DeviceList:
                var account = NormalizeAccount(Str(req, "account"));
                var devices = new JsonArray();
                foreach (var h in _hosts.Values)
                {
                    if (account.Length > 0 && NormalizeAccount(h.Presence["account"]?.GetValue<string>()) == account)
                        devices.Add(DescribeHost(h));
                }
                await PacketCodec.WriteJsonAsync(stream, PacketType.DeviceList, new JsonObject { ["ok"] = true, ["devices"] = devices }, cancellationToken: ct).ConfigureAwait(false);
                return false;
            default:
                return false;
        }
    }

    /// <summary>A host's control connection: presence on every CloudHello (about every 8 s), answers to P2P requests.</summary>
    private async Task RunHostControlAsync(TcpClient tcp, byte[] helloPayload, CancellationToken ct)
    {
        var entry = new HostEntry(tcp, ObservedIp(tcp));
        string key = "";
        try
        {
            var payload = helloPayload;
            while (true)
            {
                var presence = JsonNode.Parse(payload)!.AsObject();
                presence.Remove("token");
                var id = NormalizeDeviceId(presence["deviceId"]?.GetValue<string>());
                if (id.Length == 0)
                {
                    await entry.SendAsync(PacketType.CloudHello, new { ok = false, message = "缺少设备码" }, ct).ConfigureAwait(false);
                    return;
                }
                if (id != key)
                {
                    if (key.Length > 0) _hosts.TryRemove(new KeyValuePair<string, HostEntry>(key, entry));
                    key = id;
                    if (_hosts.TryGetValue(key, out var old) && old != entry) old.Tcp.Dispose();
                    _hosts[key] = entry;
                    _log?.Invoke($"host {presence["deviceId"]} online from {entry.ObservedIp}");
                }
                // 心跳只带变化的字段：值为 null 的字段（如壁纸）沿用上次登记
                foreach (var (name, value) in presence.ToList())
                {
                    if (value is not null) entry.Presence[name] = value.DeepClone();
                }
                await entry.SendAsync(PacketType.CloudHello, new
                {
                    ok = true,
                    publicIp = entry.ObservedIp,
                    stunServersV4 = StunServersFor(tcp),
                    relayAvailable = true,
                    relayCapKbps = _relayCapKbps
                }, ct).ConfigureAwait(false);

                // 30 秒内没有任何包（心跳约 8 秒一次）即视为离线
                PacketFrame? next;
                do
                {
                    using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    idleCts.CancelAfter(30000);
                    next = await PacketCodec.ReadPacketAsync(tcp.GetStream(), idleCts.Token).ConfigureAwait(false);
                    if (next is null) return;
                    if (next.Value.Type == PacketType.RelayP2pInit)
                    {
                        using var answerDoc = JsonDocument.Parse(next.Value.Payload);
                        var answer = answerDoc.RootElement.Clone();
                        if (_pendingP2p.TryRemove(Str(answer, "sessionToken"), out var wait)) wait.TrySetResult(answer);
                    }
                } while (next.Value.Type != PacketType.CloudHello);
                payload = next.Value.Payload;
            }
        }
        finally
        {
            if (key.Length > 0 && _hosts.TryRemove(new KeyValuePair<string, HostEntry>(key, entry)))
                _log?.Invoke($"host {key} offline");
        }
    }

    /// <returns>true when the viewer socket was handed to a relay pipe.</returns>
    private async Task<bool> HandleDialAsync(TcpClient viewer, JsonElement req, CancellationToken ct)
    {
        var stream = viewer.GetStream();
        if (!_hosts.TryGetValue(NormalizeDeviceId(Str(req, "targetDeviceId")), out var host))
        {
            await PacketCodec.WriteJsonAsync(stream, PacketType.RelayDial, new { ok = false, message = "目标电脑当前不在线" }, cancellationToken: ct).ConfigureAwait(false);
            return false;
        }

        bool requestRelay = req.TryGetProperty("requestRelay", out var rr) && rr.ValueKind == JsonValueKind.True;
        if (!requestRelay)
        {
            var p = host.Presence;
            await PacketCodec.WriteJsonAsync(stream, PacketType.RelayDial, new JsonObject
            {
                ["ok"] = true,
                ["lanEndpoints"] = p["lanEndpoints"]?.DeepClone() ?? new JsonArray(),
                ["ipv6Endpoints"] = p["ipv6Endpoints"]?.DeepClone() ?? new JsonArray(),
                ["stunServersV4"] = new JsonArray(StunServersFor(viewer).Select(s => (JsonNode)s!).ToArray()),
                ["stunServersV6"] = new JsonArray(),
                ["publicIp"] = host.ObservedIp,
                ["clientObservedIp"] = ObservedIp(viewer),
                ["p2pCapable"] = p["p2pCapable"]?.GetValue<bool>() ?? false,
                ["relayAvailable"] = true,
                ["relayCapKbps"] = _relayCapKbps
            }, cancellationToken: ct).ConfigureAwait(false);
            return false;
        }

        // 让主机经控制连接回连一条中继腿，再把两端字节对接
        var relayId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var leg = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingRelays[relayId] = leg;
        TcpClient hostLeg;
        try
        {
            await host.SendAsync(PacketType.RelayDial, new { relayId, clientName = Str(req, "clientName"), maxRelayKbps = _relayCapKbps }, ct).ConfigureAwait(false);
            hostLeg = await leg.Task.WaitAsync(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or ObjectDisposedException)
        {
            _pendingRelays.TryRemove(relayId, out _);
            await PacketCodec.WriteJsonAsync(stream, PacketType.RelayDial, new { ok = false, message = "目标电脑未响应云端中转请求" }, cancellationToken: ct).ConfigureAwait(false);
            return false;
        }

        try { await PacketCodec.WriteJsonAsync(stream, PacketType.RelayDial, new { ok = true, maxRelayKbps = _relayCapKbps }, cancellationToken: ct).ConfigureAwait(false); }
        catch { hostLeg.Dispose(); throw; }
        _log?.Invoke($"relay {relayId}: {ObservedIp(viewer)} <-> host {Str(req, "targetDeviceId")}");
        _ = PipeAsync(viewer, hostLeg);
        return true;
    }

    private static async Task PipeAsync(TcpClient a, TcpClient b)
    {
        var up = a.GetStream().CopyToAsync(b.GetStream());
        var down = b.GetStream().CopyToAsync(a.GetStream());
        try { await Task.WhenAny(up, down).ConfigureAwait(false); } catch { }
        a.Dispose();
        b.Dispose();
        try { await Task.WhenAll(up, down).ConfigureAwait(false); } catch { }
    }

    /// <summary>Gives the host the viewer's endpoints and a fresh session token, and the viewer the host's answer.</summary>
    private async Task HandleP2pInitAsync(Stream viewer, JsonElement req, CancellationToken ct)
    {
        if (!_hosts.TryGetValue(NormalizeDeviceId(Str(req, "targetDeviceId")), out var host))
        {
            await PacketCodec.WriteJsonAsync(viewer, PacketType.RelayP2pInit, new { ok = false, message = "目标电脑当前不在线" }, cancellationToken: ct).ConfigureAwait(false);
            return;
        }
        var sessionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var wait = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingP2p[sessionToken] = wait;
        try
        {
            await host.SendAsync(PacketType.RelayP2pInit, new
            {
                sessionToken,
                clientName = Str(req, "clientName"),
                clientEndpoints = req.TryGetProperty("clientEndpoints", out var ce) ? ce : default(JsonElement?),
                clientNatType = Str(req, "clientNatType"),
                clientPortDelta = req.TryGetProperty("clientPortDelta", out var cd) && cd.TryGetInt32(out var d) ? d : 0,
                stunServersV4 = StunServersFor(host.Tcp)
            }, ct).ConfigureAwait(false);
            var answer = await wait.Task.WaitAsync(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
            await PacketCodec.WriteJsonAsync(viewer, PacketType.RelayP2pInit, new
            {
                ok = true,
                sessionToken,
                hostEndpoints = answer.TryGetProperty("hostEndpoints", out var he) ? he : default(JsonElement?),
                hostNatType = Str(answer, "hostNatType"),
                hostPortDelta = answer.TryGetProperty("hostPortDelta", out var hd) && hd.TryGetInt32(out var h) ? h : 0
            }, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or ObjectDisposedException)
        {
            await PacketCodec.WriteJsonAsync(viewer, PacketType.RelayP2pInit, new { ok = false, message = "目标电脑未响应 P2P 协商" }, cancellationToken: ct).ConfigureAwait(false);
        }
        finally
        {
            _pendingP2p.TryRemove(sessionToken, out _);
        }
    }

    /// <summary>A host as the viewer's peer list reads it (RemotePeerInfo's names).</summary>
    private JsonObject DescribeHost(HostEntry h)
    {
        var o = h.Presence.DeepClone().AsObject();
        o["publicIp"] = h.ObservedIp;
        o["isCloudOnline"] = true;
        o["relayAvailable"] = true;
        o["relayCapKbps"] = _relayCapKbps;
        return o;
    }

    /// <summary>This machine's STUN responder, at the address the peer reached us on.</summary>
    private List<string> StunServersFor(TcpClient tcp)
    {
        var local = ((IPEndPoint)tcp.Client.LocalEndPoint!).Address;
        if (local.IsIPv4MappedToIPv6) local = local.MapToIPv4();
        return local.AddressFamily == AddressFamily.InterNetwork ? [$"{local}:{StunPort}"] : [];
    }

    private static string ObservedIp(TcpClient tcp)
    {
        var ip = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;
        return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string NormalizeDeviceId(string? id) => (id ?? "").Replace("-", "").Replace(" ", "").Trim();

    private static string NormalizeAccount(string? account) => (account ?? "").Trim().ToLowerInvariant();

    // ── HTTP (sign-in stand-in and OTA files) ──

    private async Task HandleHttpAsync(NetworkStream stream)
    {
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        readCts.CancelAfter(10000);
        var buf = new List<byte>();
        var one = new byte[1];
        while (buf.Count < 16384 && !(buf.Count >= 4 && buf[^4] == '\r' && buf[^3] == '\n' && buf[^2] == '\r' && buf[^1] == '\n'))
        {
            if (await stream.ReadAsync(one, readCts.Token).ConfigureAwait(false) == 0) return;
            buf.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n");
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) return;
        var (method, path) = (parts[0], parts[1].Split('?')[0]);
        int contentLength = 0;
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line[15..].Trim(), out contentLength);
        }
        var body = new byte[Math.Clamp(contentLength, 0, 65536)];
        if (!await PacketCodec.ReadExactAsync(stream, body, 0, body.Length, readCts.Token).ConfigureAwait(false)) return;

        if (method == "POST" && path == "/api/auth/login")
        {
            string username = "";
            try { username = Str(JsonDocument.Parse(body).RootElement, "username").Trim(); } catch (JsonException) { }
            bool valid = username.Length is > 0 and <= 32;
            var reply = valid
                ? JsonSerializer.SerializeToUtf8Bytes(new { ok = true, username, message = "登录成功" })
                : JsonSerializer.SerializeToUtf8Bytes(new { ok = false, message = "请输入 1~32 位有效用户名" });
            _log?.Invoke($"login {(valid ? "ok" : "refused")}: {username}");
            await WriteHttpAsync(stream, valid ? "200 OK" : "400 Bad Request", "application/json", reply.Length, new MemoryStream(reply)).ConfigureAwait(false);
            return;
        }

        if (method == "GET" && path.StartsWith("/ota/", StringComparison.Ordinal) && _otaDir != null)
        {
            var name = Path.GetFileName(Uri.UnescapeDataString(path["/ota/".Length..]));
            var file = Path.Combine(_otaDir, name);
            if (name.Length > 0 && File.Exists(file))
            {
                await using var fs = File.OpenRead(file);
                var type = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
                await WriteHttpAsync(stream, "200 OK", type, fs.Length, fs).ConfigureAwait(false);
                return;
            }
        }

        var notFound = Encoding.UTF8.GetBytes("not found");
        await WriteHttpAsync(stream, "404 Not Found", "text/plain", notFound.Length, new MemoryStream(notFound)).ConfigureAwait(false);
    }

    private async Task WriteHttpAsync(NetworkStream stream, string status, string contentType, long length, Stream body)
    {
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {length}\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), _cts.Token).ConfigureAwait(false);
        await body.CopyToAsync(stream, _cts.Token).ConfigureAwait(false);
    }

    // ── STUN (RFC 5389 Binding) ──

    private async Task StunLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _stun!.ReceiveAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception) when (_cts.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            var reply = BuildBindingSuccess(r.Buffer, r.RemoteEndPoint);
            if (reply is null) continue;
            try { await _stun.SendAsync(reply, r.RemoteEndPoint, _cts.Token).ConfigureAwait(false); }
            catch (SocketException) { }
        }
    }

    /// <summary>Binding success carrying the sender's address as XOR-MAPPED-ADDRESS; null for anything but a Binding request.</summary>
    internal static byte[]? BuildBindingSuccess(byte[] req, IPEndPoint from)
    {
        const uint cookie = 0x2112A442;
        if (req.Length < 20 || req[0] != 0x00 || req[1] != 0x01 || System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(req.AsSpan(4)) != cookie)
            return null;
        var addr = (from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address).GetAddressBytes();
        var resp = new byte[20 + 4 + 4 + addr.Length];
        resp[0] = 0x01; resp[1] = 0x01;                                  // Binding Success Response
        resp[3] = (byte)(4 + 4 + addr.Length);                           // message length
        Buffer.BlockCopy(req, 4, resp, 4, 16);                           // cookie + transaction id
        resp[21] = 0x20;                                                 // XOR-MAPPED-ADDRESS
        resp[23] = (byte)(4 + addr.Length);
        resp[25] = addr.Length == 4 ? (byte)0x01 : (byte)0x02;
        var xport = (ushort)(from.Port ^ (cookie >> 16));
        resp[26] = (byte)(xport >> 8); resp[27] = (byte)xport;
        for (int i = 0; i < addr.Length; i++) resp[28 + i] = (byte)(addr[i] ^ resp[4 + i]); // cookie, then transaction id
        return resp;
    }

    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        try { _stun?.Dispose(); } catch { }
        foreach (var h in _hosts.Values) h.Tcp.Dispose();
        return ValueTask.CompletedTask;
    }
}
