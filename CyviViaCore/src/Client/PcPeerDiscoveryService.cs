/*
 * The peer list of the main window. LAN half: every few seconds (and on TriggerImmediateRefresh) it
 * sends CYVIVIA_DISCOVER_V1 to DiscoveryPort by broadcast and multicast on each LAN interface; hosts
 * answer to the sending socket and also beacon to DiscoveryPort, where a second socket listens. Both
 * carry a DiscoveryHostDto, which becomes a RemotePeerInfo. Peers silent for 8 s are dropped.
 * Cloud half: every 8 s the account's online hosts come from the cloud server (DeviceList) as
 * IsCloudOnline peers; a host seen both ways stays one LAN entry marked cloud-online.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Client;

/// <summary>
/// Keeps two peer stores under one lock: LAN peers keyed by UniqueKey and refreshed by UDP, and a
/// cloud list replaced whole on each server query. Publish merges the two for subscribers.
/// </summary>
public sealed class PcPeerDiscoveryService : IDisposable
{
    /// <summary>
    /// Joined by the beacon socket on every non-virtual interface, and a target of each discover
    /// send.
    /// </summary>
    private static readonly IPAddress MulticastGroup = IPAddress.Parse("239.255.211.19");
    private static readonly byte[] DiscoverBytes = Encoding.UTF8.GetBytes("CYVIVIA_DISCOVER_V1");
    private const int RefreshIntervalMs = 2500;
    /// <summary>
    /// With discover sent every 2.5 s, a host misses about three rounds (8000 / 2500 = 3.2) before
    /// it is dropped.
    /// </summary>
    private const int ExpireAfterMs = 8000;
    private const int CloudRefreshMs = 8000;

    private readonly HostSettings _settings;
    private readonly object _lock = new();
    /// <summary>
    /// Each entry is replaced on every reply, which keeps LastSeenTickMs current for expiry.
    /// </summary>
    private readonly Dictionary<string, RemotePeerInfo> _lanPeers = new();
    private List<RemotePeerInfo> _cloudPeers = new();
    private readonly List<UdpClient> _sockets = new();
    /// <summary>
    /// Non-null once Start has run; Start uses it to return early on later calls.
    /// </summary>
    private CancellationTokenSource? _cts;
    private UdpClient? _querySocket;

    /// <summary>Raised from a background thread with the whole current list.</summary>
    public event Action<IReadOnlyList<RemotePeerInfo>>? PeersUpdated;

    public PcPeerDiscoveryService(HostSettings settings) => _settings = settings;

    public void Start()
    {
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            // Port 0 takes an ephemeral port, so host replies come back to this socket. If
            // creation fails, discovery sends are skipped.
            _querySocket = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
            _sockets.Add(_querySocket);
        }
        catch { }
        try
        {
            // 与本机的 LanDiscoveryResponder 共用端口，接收各主机的信标。
            var beacon = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress has to be set before Bind, or binding the shared port would fail.
            beacon.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            beacon.Client.Bind(new IPEndPoint(IPAddress.Any, _settings.DiscoveryPort));
            foreach (var nic in NetworkHelper.GetActiveLanInterfaces().Where(i => !i.IsVirtual))
            {
                // A failure on one interface does not stop the joins on the others.
                try { beacon.JoinMulticastGroup(MulticastGroup, nic.IpAddress); } catch { }
            }
            _sockets.Add(beacon);
        }
        catch { }
        // Starts one receive loop for each socket that was created, which may be zero, one or two.
        foreach (var s in _sockets)
            _ = Task.Run(() => ReceiveLoopAsync(s, ct), ct);
        _ = Task.Run(() => RefreshLoopAsync(ct), ct);
        _ = Task.Run(() => CloudLoopAsync(ct), ct);
    }

    /// <summary>
    /// Before Start there is no query socket and no token, so this does nothing; the cloud refresh
    /// is not awaited.
    /// </summary>
    public void TriggerImmediateRefresh()
    {
        SendDiscover();
        if (_cts is { } cts) _ = RefreshCloudAsync(cts.Token);
    }

    public void ClearPeers()
    {
        // The emptied list is published at once; the running loops fill it again.
        lock (_lock) { _lanPeers.Clear(); _cloudPeers = new(); }
        Publish();
    }

    /// <summary>Parses "a.b.c.d:port" and "[v6]:port" (StunClient.ParseEndpoint); an IPv6 host must be bracketed.</summary>
    public static bool TryParseEndpoint(string ep, out IPAddress ip, out int port)
    {
        var s = (ep ?? "").Trim();
        // Accepts a bracketed host or at most one colon, so "a.b.c.d:port" is parsed while an
        // unbracketed IPv6 host with several colons yields false without calling the parser.
        var parsed = s.StartsWith('[') || s.IndexOf(':') == s.LastIndexOf(':') ? StunClient.ParseEndpoint(s) : null;
        // On failure, ip is IPAddress.None and port is 0.
        ip = parsed?.Address ?? IPAddress.None;
        port = parsed?.Port ?? 0;
        return parsed is not null;
    }

    private void SendDiscover()
    {
        var udp = _querySocket;
        if (udp is null) return;
        // Sends a limited broadcast, then on each interface a directed broadcast and a multicast;
        // each send fails on its own without stopping the others.
        try { udp.Send(DiscoverBytes, DiscoverBytes.Length, new IPEndPoint(IPAddress.Broadcast, _settings.DiscoveryPort)); } catch { }
        foreach (var nic in NetworkHelper.GetActiveLanInterfaces().Where(i => !i.IsVirtual))
        {
            try { udp.Send(DiscoverBytes, DiscoverBytes.Length, new IPEndPoint(nic.BroadcastAddress, _settings.DiscoveryPort)); } catch { }
            try
            {
                // Selects the outgoing interface before each multicast send so every NIC gets its
                // own copy.
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, nic.IpAddress.GetAddressBytes());
                udp.Send(DiscoverBytes, DiscoverBytes.Length, new IPEndPoint(MulticastGroup, _settings.DiscoveryPort));
            }
            catch { }
        }
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SendDiscover();
            bool expired;
            lock (_lock)
            {
                var now = Environment.TickCount64;
                // Keys are collected into a list first because removing from the dictionary while
                // enumerating it would throw.
                var stale = _lanPeers.Where(kv => now - kv.Value.LastSeenTickMs > ExpireAfterMs).Select(kv => kv.Key).ToList();
                stale.ForEach(k => _lanPeers.Remove(k));
                expired = stale.Count > 0;
            }
            // Publish takes the lock itself, so it runs after this block releases it.
            if (expired) Publish();
            try { await Task.Delay(RefreshIntervalMs, ct).ConfigureAwait(false); } catch { return; }
        }
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var res = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                // Malformed JSON throws and the generic catch below skips the datagram.
                var dto = JsonSerializer.Deserialize<DiscoveryHostDto>(res.Buffer, PacketCodec.JsonOptions);
                // Drops packets without the host magic, without a device id, or from this
                // machine's own id (trimmed, case-insensitive).
                if (dto is null || dto.Magic != "CYVIVIA_HOST_V1" || string.IsNullOrWhiteSpace(dto.DeviceId)
                    || string.Equals(dto.DeviceId.Trim(), _settings.DeviceId.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // A host that lists no IPs is reached at the datagram's source address, for
                // example "sender:Port".
                var ips = dto.Ips.Count > 0 ? dto.Ips : new List<string> { res.RemoteEndPoint.Address.ToString() };
                var peer = new RemotePeerInfo
                {
                    DeviceId = dto.DeviceId,
                    HostName = dto.HostName,
                    LanEndpoints = ips.Select(ip => $"{ip}:{dto.Port}").ToList(),
                    MacAddress = dto.MacAddress,
                    Port = dto.Port,
                    ScreenWidth = dto.ScreenWidth,
                    ScreenHeight = dto.ScreenHeight,
                    MonitorCount = dto.MonitorCount,
                    RequiresPin = dto.RequiresPin,
                    IsLanVisible = true,
                    LastSeenTickMs = Environment.TickCount64
                };
                bool isNew;
                lock (_lock)
                {
                    // Only a newly seen key triggers Publish; a known host's changed fields reach
                    // subscribers with the next publish for another reason.
                    isNew = !_lanPeers.ContainsKey(peer.UniqueKey);
                    _lanPeers[peer.UniqueKey] = peer;
                }
                if (isNew) Publish();
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch { }
        }
    }

    private async Task CloudLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await RefreshCloudAsync(ct).ConfigureAwait(false);
            try { await Task.Delay(CloudRefreshMs, ct).ConfigureAwait(false); } catch { return; }
        }
    }

    /// <summary>Asks the cloud server for the account's online hosts; none while logged out, LAN-only or unreachable.</summary>
    private async Task RefreshCloudAsync(CancellationToken ct)
    {
        var relay = _settings.Relay;
        var found = new List<RemotePeerInfo>();
        // If any condition fails, found stays empty and the code below clears the cloud list.
        if (_settings.IsAccountLoggedIn && relay.Enabled && !_settings.LanOnlyMode && !string.IsNullOrWhiteSpace(relay.ServerHost))
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 4 s limit covers connect, request and reply together.
                cts.CancelAfter(4000);
                using var tcp = new TcpClient { NoDelay = true };
                // A ServerPort of zero or less falls back to a built-in default port.
                await tcp.ConnectAsync(relay.ServerHost.Trim(), relay.ServerPort > 0 ? relay.ServerPort : 18443, cts.Token).ConfigureAwait(false);
                var stream = tcp.GetStream();
                await PacketCodec.WriteJsonAsync(stream, PacketType.DeviceList, new { token = relay.SecretKey, account = _settings.AccountKey }, cancellationToken: cts.Token).ConfigureAwait(false);
                var reply = await PacketCodec.ReadPacketAsync(stream, cts.Token).ConfigureAwait(false);
                if (reply is not null)
                {
                    using var doc = JsonDocument.Parse(reply.Value.Payload);
                    if (doc.RootElement.TryGetProperty("devices", out var devices))
                        found = devices.Deserialize<List<RemotePeerInfo>>(PacketCodec.JsonOptions) ?? found;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { }
        }
        found.RemoveAll(p => string.Equals(p.DeviceId.Trim(), _settings.DeviceId.Trim(), StringComparison.OrdinalIgnoreCase));
        found.ForEach(p => { p.IsCloudOnline = true; p.LastSeenTickMs = Environment.TickCount64; });
        bool changed;
        lock (_lock)
        {
            // Compares key sets only: {A, B} after {B, A} counts as unchanged and is not
            // published, even though the list is still stored.
            changed = !_cloudPeers.Select(p => p.UniqueKey).ToHashSet().SetEquals(found.Select(p => p.UniqueKey));
            _cloudPeers = found;
        }
        if (changed) Publish();
    }

    /// <summary>LAN peers plus the cloud peers not seen on the LAN.</summary>
    private void Publish()
    {
        List<RemotePeerInfo> list;
        lock (_lock)
        {
            list = _lanPeers.Values.ToList();
            foreach (var cloud in _cloudPeers)
            {
                // A host seen both ways stays its LAN entry; the cloud entry supplies only its
                // wallpaper when the LAN entry has none.
                var lan = list.Find(p => p.UniqueKey == cloud.UniqueKey);
                if (lan is null) list.Add(cloud);
                else { lan.IsCloudOnline = true; lan.WallpaperJpeg ??= cloud.WallpaperJpeg; }
            }
            // Sorted by host name, ignoring case, so the order is stable between publishes.
            list = list.OrderBy(p => p.HostName, StringComparer.OrdinalIgnoreCase).ToList();
        }
        // Exceptions from subscribers are swallowed so that they cannot end the calling loop.
        try { PeersUpdated?.Invoke(list); } catch { }
    }

    public void Dispose()
    {
        // Cancelling stops the refresh and cloud loops at their next delay; disposing the sockets
        // ends the receive loops.
        try { _cts?.Cancel(); } catch { }
        foreach (var s in _sockets)
        {
            try { s.Dispose(); } catch { }
        }
        _sockets.Clear();
        _querySocket = null;
    }
}
