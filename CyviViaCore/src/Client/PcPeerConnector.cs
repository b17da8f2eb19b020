/*
 * Picks a connection to a remote PC by trying routes in a fixed order and returning the first one
 * that works. It first races TCP connects to the peer's known LAN and IPv6 endpoints. It then runs
 * a short signalling exchange with the relay server, which returns more endpoints and NAT details,
 * and uses them for further TCP races and for UDP hole punching coordinated by that server. As a
 * last resort it opens a relayed TCP stream through the same server. Each stage has its own
 * timeout linked to the caller's token, and failures of the direct stages are collected as text
 * that ends up in the final error or in the relay request.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Client;

/// <summary>
/// PC 互联引擎：极速直连 → 公网直连 → UDP P2P 穿透 → 云端中转
/// 智能降级！
/// </summary>
public static class PcPeerConnector
{
    /// <summary>
    /// Returns the first route that succeeds. forceRelayOnly skips every direct and P2P stage, but
    /// the signalling exchange still runs because it reports whether relay is available. Throws
    /// InvalidOperationException when the peer has no device id, when signalling fails or reports
    /// not ok, or when nothing direct works and the target has no relay. Socket and cancellation
    /// exceptions from the signalling or relay connect propagate to the caller.
    /// </summary>
    public static async Task<PcResolvedTransport> ConnectAsync(
        RemotePeerInfo peer,
        HostSettings localSettings,
        bool forceRelayOnly,
        Action<string>? onProgress,
        CancellationToken ct,
        bool assistMode = false)
    {
        // Reasons from failed stages, later joined with " · " into error text and the relay's
        // fallbackReason.
        var diag = new List<string>();

        // 1. 局域网直连
        if (!forceRelayOnly && peer.LanEndpoints.Count > 0)
        {
            onProgress?.Invoke("正在尝试局域网极速直连...");
            // Races every known LAN endpoint under a 1100 ms cap. A null result means every
            // attempt failed or the cap ran out; the reason is then recorded and the next stage
            // runs.
            var lan = await TryConnectTcpParallelAsync(peer.LanEndpoints, "LAN-TCP", 1100, ct).ConfigureAwait(false);
            if (lan is not null)
            {
                return new PcResolvedTransport(lan, "极速直连", IsRelayed: false, 0, "");
            }
            diag.Add("局域网直连超时");
        }

        // 2. 公网 IPv6 直连
        if (!forceRelayOnly && peer.Ipv6Endpoints.Count > 0 && NetworkHelper.GetGlobalIpv6Addresses().Count > 0)
        {
            onProgress?.Invoke("正在尝试公网 IPv6 满速直连...");
            // Only attempted when this machine reports at least one global IPv6 address, and it
            // gets a longer 1600 ms cap.
            var ipv6 = await TryConnectTcpParallelAsync(peer.Ipv6Endpoints, "Direct-IPv6", 1600, ct).ConfigureAwait(false);
            if (ipv6 is not null)
            {
                return new PcResolvedTransport(ipv6, "公网直连 (IPv6)", IsRelayed: false, 0, "");
            }
            diag.Add("IPv6直连超时");
        }

        // 3. 获取目标 Peer 详细信息及 P2P 协商
        var relayCfg = localSettings.Relay;
        // Blank relay settings fall back to a built-in host, port 18443 and a built-in key.
        // Because of this, the emptiness check below can in effect only reject a missing device
        // id.
        var rHost = string.IsNullOrWhiteSpace(relayCfg.ServerHost) ? "203.0.113.10" : relayCfg.ServerHost.Trim();
        var rPort = relayCfg.ServerPort > 0 ? relayCfg.ServerPort : 18443;
        var token = string.IsNullOrWhiteSpace(relayCfg.SecretKey) ? "YOUR_RELAY_SECRET" : relayCfg.SecretKey.Trim();

        if (string.IsNullOrWhiteSpace(peer.DeviceId) || string.IsNullOrWhiteSpace(rHost) || string.IsNullOrWhiteSpace(token))
        {
            // The message carries the diag reasons gathered so far.
            throw new InvalidOperationException($"无法直连到 {peer.HostName} ({peer.PrimaryDisplayAddress})：{string.Join(" · ", diag)}");
        }

        onProgress?.Invoke("正在通过信令服务获取最佳直连/P2P 路由...");
        List<string> targetLanEps;
        List<string> sigV6Eps;
        List<string> stunV4;
        string targetPublicIp;
        string observedIp;
        bool p2pCapable;
        bool relayAvailable;
        int relayCapKbps;
        // This first signalling connection only fetches route details: requestRelay is false, and
        // the connection closes when the block ends, before any later attempt. Connect, send and
        // read share one 4500 ms budget linked to ct.
        using (var sigTcp = new TcpClient { NoDelay = true })
        {
            using var sCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sCts.CancelAfter(4500);

            await sigTcp.ConnectAsync(rHost, rPort, sCts.Token).ConfigureAwait(false);
            var stream = sigTcp.GetStream();

            await PacketCodec.WriteJsonAsync(stream, PacketType.RelayDial, new
            {
                token,
                account = localSettings.AccountUsername.Trim(),
                accountPassword = localSettings.AccountPassword,
                targetDeviceId = peer.DeviceId.Trim(),
                clientName = Environment.MachineName,
                preferDirect = !forceRelayOnly,
                requestRelay = false,
                assistMode
            }, cancellationToken: sCts.Token).ConfigureAwait(false);

            var sigResp = await PacketCodec.ReadPacketAsync(stream, sCts.Token).ConfigureAwait(false);
            // A null packet is treated as a timeout and aborts the whole connect, relay stage
            // included.
            if (sigResp is null) throw new InvalidOperationException("在线信令服务响应超时");

            using var sigDoc = JsonDocument.Parse(sigResp.Value.Payload);
            var sigRoot = sigDoc.RootElement;
            // A reply with no ok property, or with ok false, throws using the server's message
            // when one is present. GetBoolean itself throws if ok is not a JSON boolean.
            if (!sigRoot.TryGetProperty("ok", out var sigOk) || !sigOk.GetBoolean())
            {
                string errMsg = sigRoot.TryGetProperty("message", out var em) ? (em.GetString() ?? "目标电脑当前不在线") : "目标电脑当前不在线";
                throw new InvalidOperationException(errMsg);
            }

            targetLanEps = ReadStrList(sigRoot, "lanEndpoints");
            sigV6Eps = ReadStrList(sigRoot, "ipv6Endpoints");
            stunV4 = ReadStrList(sigRoot, "stunServersV4");
            var stunV6 = ReadStrList(sigRoot, "stunServersV6");
            targetPublicIp = sigRoot.TryGetProperty("publicIp", out var pIp) ? (pIp.GetString() ?? "").Trim() : "";
            observedIp = sigRoot.TryGetProperty("clientObservedIp", out var oIp) ? (oIp.GetString() ?? "").Trim() : "";
            p2pCapable = sigRoot.TryGetProperty("p2pCapable", out var p2pC) && p2pC.GetBoolean();
            relayAvailable = sigRoot.TryGetProperty("relayAvailable", out var relA) && relA.GetBoolean();
            // The relay cap defaults to 1500 kbps when it is missing or not an int. It is used
            // only if the relay's own reply lacks maxRelayKbps.
            relayCapKbps = sigRoot.TryGetProperty("relayCapKbps", out var cC) && cC.TryGetInt32(out var cap) ? cap : 1500;
        }

        // True when either address is empty or the two match ignoring case, so the extra LAN race
        // runs unless the server reports two different public addresses.
        bool v4Symmetric = string.IsNullOrEmpty(targetPublicIp) || string.IsNullOrEmpty(observedIp)
                         || string.Equals(targetPublicIp, observedIp, StringComparison.OrdinalIgnoreCase);

        // 4. 同公网局域网二次极速直连
        if (!forceRelayOnly && v4Symmetric)
        {
            // Keeps only server-reported LAN endpoints that were not already tried, compared
            // case-insensitively. For example, known [A] and reported [A, B] races only B, under a
            // shorter 1000 ms cap.
            var extraLan = targetLanEps.Where(e => !peer.LanEndpoints.Contains(e, StringComparer.OrdinalIgnoreCase)).ToList();
            if (extraLan.Count > 0)
            {
                var extraLanTransport = await TryConnectTcpParallelAsync(extraLan, "LAN-TCP", 1000, ct).ConfigureAwait(false);
                if (extraLanTransport is not null)
                {
                    return new PcResolvedTransport(extraLanTransport, "极速直连", IsRelayed: false, 0, "");
                }
            }
        }

        // 5. Direct IPv6 in session
        if (!forceRelayOnly && sigV6Eps.Count > 0 && NetworkHelper.GetGlobalIpv6Addresses().Count > 0)
        {
            // Same filtering for IPv6: only endpoints absent from the peer record are raced, so
            // stage 2 attempts are not repeated.
            var newV6 = sigV6Eps.Where(e => !peer.Ipv6Endpoints.Contains(e, StringComparer.OrdinalIgnoreCase)).ToList();
            if (newV6.Count > 0)
            {
                onProgress?.Invoke("正在尝试公网 IPv6 直连...");
                var newIpv6 = await TryConnectTcpParallelAsync(newV6, "Direct-IPv6", 1600, ct).ConfigureAwait(false);
                if (newIpv6 is not null)
                {
                    return new PcResolvedTransport(newIpv6, "公网直连 (IPv6)", IsRelayed: false, 0, "");
                }
            }
        }

        // 6. UDP 跨网打洞 P2P 穿透
        if (!forceRelayOnly && p2pCapable)
        {
            onProgress?.Invoke("正在建立跨网 P2P 满速穿透...");
            // Runs only when the server says p2pCapable. The punch turns every failure into null
            // instead of throwing, so control falls through to the relay stage.
            var punched = await TryUdpP2pPunchAsync(rHost, rPort, token, localSettings.AccountUsername.Trim(), localSettings.AccountPassword, peer.DeviceId.Trim(), stunV4, ct, assistMode).ConfigureAwait(false);
            if (punched is not null)
            {
                // The label follows the punched transport's name: any name containing "IPv6" gets
                // the IPv6 label, and everything else is labelled IPv4.
                string modeLabel = punched.TransportName.Contains("IPv6", StringComparison.OrdinalIgnoreCase) ? "P2P直连 (IPv6)" : "P2P直连 (IPv4)";
                return new PcResolvedTransport(punched, modeLabel, IsRelayed: false, 0, "");
            }
            diag.Add("P2P穿透未建立");
        }

        // 7. 云端保底中转
        string finalDiag = forceRelayOnly ? "手动强制云端中转" : string.Join(" · ", diag);
        // With forceRelayOnly, finalDiag is a fixed text instead of the collected reasons. It
        // appears both in this error and as fallbackReason in the relay request.
        if (!relayAvailable)
            throw new InvalidOperationException("直连与 P2P 均不可达 (" + finalDiag + ")，且目标电脑未开启云端保底中转");

        onProgress?.Invoke("正在切换云端保底中转通道...");
        // Not in a using block, because on success the socket is owned by the returned transport.
        // The catch below is its only cleanup path.
        var relayTcp = new TcpClient { NoDelay = true };
        try
        {
            using var rCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A 10 s budget, longer than the signalling one, covering connect, dial and reply.
            rCts.CancelAfter(10000);
            await relayTcp.ConnectAsync(rHost, rPort, rCts.Token).ConfigureAwait(false);
            var rStream = relayTcp.GetStream();

            // Second dial on a fresh connection with requestRelay true. On success this same
            // socket carries the relayed session.
            await PacketCodec.WriteJsonAsync(rStream, PacketType.RelayDial, new
            {
                token,
                account = localSettings.AccountUsername.Trim(),
                accountPassword = localSettings.AccountPassword,
                targetDeviceId = peer.DeviceId.Trim(),
                clientName = Environment.MachineName,
                requestRelay = true,
                assistMode,
                fallbackReason = finalDiag
            }, cancellationToken: rCts.Token).ConfigureAwait(false);

            var relayResp = await PacketCodec.ReadPacketAsync(rStream, rCts.Token).ConfigureAwait(false);
            if (relayResp is null) throw new InvalidOperationException("云端中转握手超时");

            using var respDoc = JsonDocument.Parse(relayResp.Value.Payload);
            var respRoot = respDoc.RootElement;
            if (!respRoot.TryGetProperty("ok", out var okProp) || !okProp.GetBoolean())
            {
                string errMsg = respRoot.TryGetProperty("message", out var msgProp) ? (msgProp.GetString() ?? "云端中转建连失败") : "云端中转建连失败";
                throw new InvalidOperationException(errMsg);
            }

            // Prefers the relay's own maxRelayKbps and otherwise uses the cap reported during
            // signalling.
            int maxRelayKbps = respRoot.TryGetProperty("maxRelayKbps", out var mrk) && mrk.TryGetInt32(out var mk) ? mk : relayCapKbps;

            return new PcResolvedTransport(
                new LanTcpTransport(relayTcp, "Cloud-Relay", $"{rHost}:{rPort}"),
                "云端中转",
                IsRelayed: true,
                maxRelayKbps,
                finalDiag);
        }
        catch
        {
            // The socket never reached a transport, so it is closed here. The original exception
            // is then rethrown unchanged.
            try { relayTcp.Close(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Starts one connect task per parsable endpoint and returns the first that connects as a
    /// LanTcpTransport. Returns null when none connects within timeoutMs or ct is cancelled. Losing
    /// connections are closed, so only the winner's socket survives.
    /// </summary>
    private static async Task<IRemoteTransport?> TryConnectTcpParallelAsync(
        IReadOnlyList<string> endpoints,
        string transportName,
        int timeoutMs,
        CancellationToken ct)
    {
        var parsed = new List<(IPAddress Ip, int Port, string Raw)>();
        foreach (var ep in endpoints)
        {
            // Unparsable entries are skipped. If none parse, there is nothing to race and null
            // comes back at once.
            if (PcPeerDiscoveryService.TryParseEndpoint(ep, out var ip, out var port))
                parsed.Add((ip, port, ep));
        }
        if (parsed.Count == 0) return null;

        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One token both enforces the deadline and stops the losers once a winner exists.
        raceCts.CancelAfter(timeoutMs);

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on a
        // racing task's thread inside TrySetResult.
        var winnerTcs = new TaskCompletionSource<IRemoteTransport?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Count of attempts still running, shared by all tasks and decremented atomically.
        var remaining = parsed.Count;

        foreach (var (ip, port, raw) in parsed)
        {
            _ = Task.Run(async () =>
            {
                TcpClient? tcp = null;
                try
                {
                    tcp = new TcpClient(ip.AddressFamily) { NoDelay = true };
                    // Receive buffer of 1.5 MiB against 256 KiB for sending.
                    tcp.ReceiveBufferSize = 1572864;
                    tcp.SendBufferSize = 262144;
                    await tcp.ConnectAsync(ip, port, raceCts.Token).ConfigureAwait(false);
                    var transport = new LanTcpTransport(tcp, transportName, raw);
                    // Only the first TrySetResult succeeds. The winner clears tcp so the catch
                    // cannot close a socket the transport now owns, then cancels the rest.
                    if (winnerTcs.TrySetResult(transport))
                    {
                        tcp = null; 
                        raceCts.Cancel();
                    }
                    else
                    {
                        // A connect that finished after the winner is disposed straight away.
                        await transport.DisposeAsync().ConfigureAwait(false);
                    }
                }
                catch
                {
                    try { tcp?.Close(); } catch { }
                }
                finally
                {
                    // Every attempt decrements, whether it succeeded or failed. The last one sets
                    // null, which does nothing if a winner already set a result. For example,
                    // three endpoints all timing out count down 2, 1, 0, and the third sets null.
                    if (Interlocked.Decrement(ref remaining) == 0)
                        winnerTcs.TrySetResult(null);
                }
            });
        }

        try
        {
            // An exception while awaiting is reported as null, like a lost race.
            return await winnerTcs.Task.ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Opens UDP sockets and learns their public mapping by STUN. It then exchanges endpoint lists
    /// and NAT details with the server to get a session token, and lets UdpP2pPuncher try the
    /// sockets against the host's endpoints. Returns a transport on the matched socket, or null on
    /// any failure.
    /// </summary>
    private static async Task<UdpP2pTransport?> TryUdpP2pPunchAsync(
        string relayHost,
        int relayPort,
        string token,
        string account,
        string accountPassword,
        string targetDeviceId,
        List<string>? stunV4,
        CancellationToken ct,
        bool assistMode = false)
    {
        var sockets = new List<Socket>();
        // Set only once a match has been handed to UdpP2pTransport. Until then, the finally block
        // closes every socket created here.
        bool socketHandedOver = false;

        try
        {
            var activeLans = NetworkHelper.GetActiveLanInterfaces();
            // The first non-virtual active LAN interface, if any, supplies the IPv4 bind address,
            // the advertised LAN endpoint and PreferredV4Egress.
            var lan = activeLans.FirstOrDefault(i => !i.IsVirtual);
            var globalV6 = NetworkHelper.GetGlobalIpv6Addresses();

            Socket? s6 = null;
            if (globalV6.Count > 0)
            {
                try
                {
                    s6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                    // DualMode false keeps this socket IPv6-only, and IPv4 goes through s4. Port 0
                    // lets the OS pick the port that is advertised below.
                    s6.DualMode = false;
                    s6.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
                    DisableUdpConnReset(s6);
                    sockets.Add(s6);
                }
                catch
                {
                    // A socket that fails to set up is dropped, and the other address family
                    // carries on alone.
                    try { s6?.Dispose(); } catch { }
                    s6 = null;
                }
            }

            Socket? s4 = null;
            try
            {
                s4 = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Binds to the LAN interface's address when one exists, else to all interfaces,
                // always on an OS-chosen port.
                s4.Bind(new IPEndPoint(lan?.IpAddress ?? IPAddress.Any, 0));
                DisableUdpConnReset(s4);
                sockets.Add(s4);
            }
            catch
            {
                try { s4?.Dispose(); } catch { }
                s4 = null;
            }

            // Neither family could be set up, so there is nothing to punch with.
            if (sockets.Count == 0) return null;

            // STUN runs only on the IPv4 socket. The server's STUN list is passed only when it is
            // non-empty, otherwise null. Without s4, a placeholder result with NAT type "unknown"
            // and delta 0 is used.
            StunNatProbeResult stunProbe = s4 is not null
                ? await StunClient.ProbeNatMappingAsync(
                    s4,
                    stunV4 is { Count: > 0 } ? stunV4 : null,
                    timeoutMs: 700,
                    ct: ct).ConfigureAwait(false)
                : new StunNatProbeResult(null, null, "unknown", 0, "");

            // Endpoints this side advertises, in order: global IPv6, STUN-mapped IPv4, then the
            // LAN address. Duplicates are dropped case-insensitively.
            var clientEndpoints = new List<string>();
            void AddEp(string ep)
            {
                if (!string.IsNullOrWhiteSpace(ep) && !clientEndpoints.Contains(ep, StringComparer.OrdinalIgnoreCase))
                    clientEndpoints.Add(ep);
            }

            // Every global IPv6 address is paired with s6's single bound port, since that socket
            // is bound to IPv6Any.
            if (s6?.LocalEndPoint is IPEndPoint v6Local && v6Local.Port > 0)
            {
                foreach (var ipStr in globalV6)
                    AddEp($"[{ipStr}]:{v6Local.Port}");
            }
            if (stunProbe.PrimaryMapped is not null)
                AddEp(StunClient.FormatEndpoint(stunProbe.PrimaryMapped));
            if (stunProbe.SecondaryMapped is not null)
                AddEp(StunClient.FormatEndpoint(stunProbe.SecondaryMapped));

            // The LAN endpoint is added only when an interface was found and s4 has a real port.
            if (s4?.LocalEndPoint is IPEndPoint v4Local && lan is not null && v4Local.Port > 0)
                AddEp($"{lan.IpAddress}:{v4Local.Port}");

            // With nothing to advertise, the host could not reach this side, so the punch is not
            // attempted.
            if (clientEndpoints.Count == 0) return null;

            string sessionToken;
            List<string> hostEps;
            string hostNatType;
            int hostPortDelta;
            // A fresh signalling connection for the punch with its own 5000 ms budget. A missing
            // reply or ok false returns null without throwing.
            using (var tcp = new TcpClient { NoDelay = true })
            {
                using var nCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                nCts.CancelAfter(5000);
                await tcp.ConnectAsync(relayHost, relayPort, nCts.Token).ConfigureAwait(false);
                var tcpStream = tcp.GetStream();

                await PacketCodec.WriteJsonAsync(tcpStream, PacketType.RelayP2pInit, new
                {
                    token,
                    account,
                    accountPassword,
                    targetDeviceId,
                    clientName = Environment.MachineName,
                    clientEndpoints,
                    clientNatType = stunProbe.NatType,
                    clientPortDelta = stunProbe.PortDelta,
                    assistMode
                }, cancellationToken: nCts.Token).ConfigureAwait(false);

                var initResp = await PacketCodec.ReadPacketAsync(tcpStream, nCts.Token).ConfigureAwait(false);
                if (initResp is null) return null;

                using var ackDoc = JsonDocument.Parse(initResp.Value.Payload);
                var rootAck = ackDoc.RootElement;
                if (!rootAck.TryGetProperty("ok", out var okV) || !okV.GetBoolean())
                    return null;

                // A missing session token becomes empty and is rejected just below.
                sessionToken = rootAck.TryGetProperty("sessionToken", out var sV) ? (sV.GetString() ?? "") : "";
                hostEps = ReadStrList(rootAck, "hostEndpoints");
                hostNatType = rootAck.TryGetProperty("hostNatType", out var htV) ? (htV.GetString() ?? "unknown") : "unknown";
                hostPortDelta = rootAck.TryGetProperty("hostPortDelta", out var hpV) && hpV.TryGetInt32(out var dV) ? dV : 0;
            }

            // Both a session token and at least one host endpoint are needed before punching.
            if (string.IsNullOrWhiteSpace(sessionToken) || hostEps.Count == 0)
                return null;

            var remotePeers = new List<IPEndPoint>();
            foreach (var ep in hostEps)
            {
                if (PcPeerDiscoveryService.TryParseEndpoint(ep, out var ip, out var port))
                    remotePeers.Add(new IPEndPoint(ip, port));
            }
            if (remotePeers.Count == 0) return null;

            // The symmetric flags come from this side's STUN probe and the host's reported NAT
            // type. The port deltas and spray settings are passed to the puncher as they are.
            var options = new UdpPunchOptions(
                ClientIsSymmetric: stunProbe.IsSymmetric,
                HostIsSymmetric: string.Equals(hostNatType, "symmetric", StringComparison.OrdinalIgnoreCase),
                HostPortDelta: hostPortDelta,
                PreferredV4Egress: lan?.IpAddress,
                SprayParallel: 32,
                SprayTotalBudgetMs: 320,
                ClientPortDelta: stunProbe.PortDelta);

            // The whole punch is capped at 3600 ms and also honours ct.
            var match = await UdpP2pPuncher.PunchAsync(
                sockets,
                remotePeers,
                sessionToken,
                preferFirstSuccessfulSocket: false,
                options,
                totalBudgetMs: 3600,
                ct).ConfigureAwait(false);

            if (match is null) return null;

            // The transport takes the matched socket; the others are closed here.
            foreach (var sock in sockets)
                if (!ReferenceEquals(sock, match.Socket)) { try { sock.Close(); sock.Dispose(); } catch { } }
            socketHandedOver = true;
            // The matched socket and remote endpoint go to the transport together with the session
            // token.
            return new UdpP2pTransport(match.Socket, match.RemoteEndPoint, sessionToken, false, null);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (!socketHandedOver)
            {
                foreach (var sock in sockets)
                {
                    try { sock.Close(); sock.Dispose(); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Returns an empty list when the property is missing or not an array. Items are trimmed, and
    /// null or empty ones are dropped. GetString throws on an item that is neither a string nor
    /// null.
    /// </summary>
    private static List<string> ReadStrList(JsonElement obj, string prop)
    {
        var list = new List<string>();
        if (!obj.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in arr.EnumerateArray())
        {
            var val = item.GetString()?.Trim();
            if (!string.IsNullOrEmpty(val)) list.Add(val);
        }
        return list;
    }

    /// <summary>
    /// Issues one IOControl on the socket and ignores any failure, so the socket stays usable
    /// either way.
    /// </summary>
    private static void DisableUdpConnReset(Socket s)
    {
        try { s.IOControl(unchecked((int)0x9800000C), [0], null); } catch { }
    }

    /// <summary>
    /// Never throws. Connect, send, read and parse failures all come back as a response with Ok
    /// false, and any connection opened for the request is disposed afterwards.
    /// </summary>
    public static async Task<QuickPowerResponseDto> SendQuickPowerAsync(
        RemotePeerInfo peer,
        HostSettings localSettings,
        string action = "SHUTDOWN_PC",
        int delaySeconds = 3,
        string? pin = null,
        CancellationToken ct = default)
    {
        PcResolvedTransport? transport = null;

        try
        {
            // Uses the full route chain with relay allowed, no progress callback and assistMode
            // off.
            transport = await ConnectAsync(peer, localSettings, false, null, ct, false).ConfigureAwait(false);

            // The delay is clamped to 0–60 seconds; for example, 90 becomes 60 and -5 becomes 0.
            var req = new QuickPowerRequestDto
            {
                Action = action,
                DelaySeconds = Math.Clamp(delaySeconds, 0, 60),
                AccountUsername = localSettings.AccountUsername.Trim(),
                AccountPassword = localSettings.AccountPassword,
                Pin = pin,
                TargetDeviceId = peer.DeviceId,
                ClientName = Environment.MachineName
            };

            await PacketCodec.WriteJsonAsync(transport.Transport.Stream, PacketType.QuickPower, req, cancellationToken: ct).ConfigureAwait(false);

            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The reply wait is capped at 8 s. Expiry throws, and the catch below reports it as
            // NETWORK_ERR.
            readCts.CancelAfter(TimeSpan.FromSeconds(8));

            var respFrame = await PacketCodec.ReadPacketAsync(transport.Transport.Stream, readCts.Token).ConfigureAwait(false);
            // No reply, or a packet of another type, yields an OLD_HOST error response.
            if (respFrame is null || respFrame.Value.Type != PacketType.QuickPower)
            {
                return new QuickPowerResponseDto { Ok = false, ErrorCode = "OLD_HOST", Message = "目标电脑未返回响应（请确认对方电脑端已更新至 v6.5.0+）" };
            }

            // A payload that deserializes to null gets a generic format-error response.
            return PacketCodec.DeserializeJson<QuickPowerResponseDto>(respFrame.Value.Payload)
                ?? new QuickPowerResponseDto { Ok = false, Message = "返回数据格式异常" };
        }
        catch (Exception ex)
        {
            return new QuickPowerResponseDto { Ok = false, ErrorCode = "NETWORK_ERR", Message = $"远程关机失败：{ex.Message}" };
        }
        finally
        {
            if (transport is not null)
            {
                // Dispose errors are swallowed so they cannot replace the response already chosen.
                try { await transport.Transport.DisposeAsync().ConfigureAwait(false); } catch { }
            }
        }
    }
}
