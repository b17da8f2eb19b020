using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CyviVia.Core.Protocol;

/// <summary>
/// NAT details that the signalling server hands both sides. The spray uses the other side's flag and
/// delta; PreferredV4Egress is informational (the IPv4 socket is already bound to it).
/// </summary>
public sealed record UdpPunchOptions(
    bool ClientIsSymmetric,
    bool HostIsSymmetric,
    int HostPortDelta,
    IPAddress? PreferredV4Egress,
    int SprayParallel,
    int SprayTotalBudgetMs,
    int ClientPortDelta);

/// <summary>
/// UDP 打洞：每个 socket 向对端每个端点发 PunchRequest (seq = 本方角色 1 主机 / 2 客户端，载荷 = token)，
/// 对端为对称 NAT 时在其端口差附近喷洒端口；收到对方的 PunchRequest 即回 PunchResponse，
/// 第一个匹配的 PunchResponse 胜出。
/// </summary>
public static class UdpP2pPuncher
{
    public sealed record Match(Socket Socket, IPEndPoint RemoteEndPoint);

    /// <summary>
    /// Returns the socket and the remote endpoint that answered, or null on timeout, cancellation or
    /// failure. Without preferFirstSuccessfulSocket, a match on an earlier socket of the list that
    /// arrives within 100 ms of the first match is taken instead.
    /// </summary>
    public static async Task<Match?> PunchAsync(
        List<Socket> sockets,
        List<IPEndPoint> remotePeers,
        string sessionToken,
        bool preferFirstSuccessfulSocket,
        UdpPunchOptions options,
        int totalBudgetMs,
        CancellationToken ct,
        bool isHost = false)
    {
        try
        {
            uint role = isHost ? 1u : 2u;
            uint tag = UdpP2pWire.ComputeSessionTag(sessionToken);
            var token = Encoding.UTF8.GetBytes(sessionToken);
            var request = UdpP2pWire.BuildPacket(tag, UdpP2pWire.PacketKind.PunchRequest, 0, role, 0, token);
            var response = UdpP2pWire.BuildPacket(tag, UdpP2pWire.PacketKind.PunchResponse, 0, role, 0, token);

            // 对端为对称 NAT：它给本会话的新映射大约在已知端口 + 端口差处，以此为中心向两侧喷洒。
            bool remoteSymmetric = isHost ? options.ClientIsSymmetric : options.HostIsSymmetric;
            int remoteDelta = isHost ? options.ClientPortDelta : options.HostPortDelta;
            var spray = new List<IPEndPoint>();
            if (remoteSymmetric)
            {
                foreach (var ep in remotePeers.Where(e => e.AddressFamily == AddressFamily.InterNetwork))
                {
                    int center = ep.Port + (remoteDelta != 0 ? remoteDelta : 1);
                    for (int i = 0; i < Math.Max(1, options.SprayParallel); i++)
                    {
                        int port = center + (i % 2 == 0 ? i / 2 : -(i + 1) / 2);
                        if (port is > 0 and <= 65535 && port != ep.Port) spray.Add(new IPEndPoint(ep.Address, port));
                    }
                }
            }

            var sw = Stopwatch.StartNew();
            var buf = new byte[2048];
            long nextSendMs = 0;
            Match? best = null;
            int bestIndex = int.MaxValue;
            long bestAtMs = 0;

            while (sw.ElapsedMilliseconds < totalBudgetMs && !ct.IsCancellationRequested)
            {
                if (sw.ElapsedMilliseconds >= nextSendMs)
                {
                    nextSendMs = sw.ElapsedMilliseconds + 80;
                    var targets = sw.ElapsedMilliseconds < options.SprayTotalBudgetMs ? remotePeers.Concat(spray) : remotePeers;
                    foreach (var s in sockets)
                        foreach (var ep in targets.Where(e => e.AddressFamily == s.AddressFamily))
                            try { s.SendTo(request, ep); } catch { }
                }

                for (int i = 0; i < sockets.Count; i++)
                {
                    var s = sockets[i];
                    try
                    {
                        while (s.Available > 0)
                        {
                            EndPoint from = new IPEndPoint(s.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                            int n = s.ReceiveFrom(buf, ref from);
                            if (!UdpP2pWire.TryParseHeader(buf.AsSpan(0, n), tag, out var kind, out _, out var len, out var seq, out _)
                                || seq == role || !buf.AsSpan(UdpP2pWire.HeaderSize, len).SequenceEqual(token))
                                continue;
                            var remote = (IPEndPoint)from;
                            if (kind == UdpP2pWire.PacketKind.PunchRequest)
                                s.SendTo(response, remote);
                            else if (kind == UdpP2pWire.PacketKind.PunchResponse && i < bestIndex)
                            {
                                if (best is null) bestAtMs = sw.ElapsedMilliseconds;
                                best = new Match(s, remote);
                                bestIndex = i;
                            }
                        }
                    }
                    catch { }
                }

                if (best is not null && (preferFirstSuccessfulSocket || bestIndex == 0 || sw.ElapsedMilliseconds - bestAtMs >= 100))
                    return best;
                await Task.Delay(10, ct).ConfigureAwait(false);
            }
            return best;
        }
        catch
        {
            return null;
        }
    }
}
