/*
 * Finds the public address a UDP socket is mapped to, and classifies the NAT, by sending STUN
 * Binding Requests from that one socket to several servers. ProbeNatMappingAsync builds a
 * candidate list through ParseEndpoint and AddUnique. It sends one request per chosen server, each
 * built by BuildBindingRequest with its own random transaction ID, then reads replies until enough
 * mappings arrive or a deadline passes. ParseBindingResponse checks each datagram against the
 * pending transaction IDs, and the one or two mappings collected decide between cone, symmetric
 * and unknown. The caller supplies an already bound socket, which this code both sends on and
 * receives from.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace CyviVia.Core.Network
{
    /// <summary>
    /// NAT 映射探测结果。
    ///
    /// - PrimaryMapped:  我们的<b>公网出口</b>。UDP P2P 公开给对端的就是它。
    /// - SecondaryMapped:同一个 socket 给另一个 STUN server 发出去后看到的出口。
    ///                   如果两者 IP 相同且 Port 也相同 → <b>cone NAT</b>，同一条 socket
    ///                   的出口不随目的改变 → hole punch 成功率高。
    ///                   如果不同 → <b>symmetric NAT</b>，hole punch 难以成功，
    ///                   PortDelta 记下两次映射的端口差，给自适应策略用。
    /// - NatType:        "cone" / "symmetric" / "unknown" — 用于前端提示用户。
    /// </summary>
    public sealed record StunNatProbeResult(
        System.Net.IPEndPoint? PrimaryMapped,
        System.Net.IPEndPoint? SecondaryMapped,
        string NatType,
        int PortDelta,
        string FastestServer = "")
    {
        /// <summary>
        /// Compares case-insensitively, so a NatType in any casing still counts;
        /// ProbeNatMappingAsync itself only ever produces lower-case values.
        /// </summary>
        public bool IsSymmetric => string.Equals(NatType, "symmetric", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// STUN (RFC 5389) 客户端 — Binding Request / Response。
    ///
    /// 用途：
    ///   1. <b>发现本端公网映射</b>（IP + port）并报告给对端，让 P2P 能建立。
    ///   2. <b>多 STUN server 双向探测 NAT 类型</b>，判断 cone vs symmetric，方便应用层
    ///      自适应（cone 优先 P2P，symmetric 直接走加速中继）。
    /// </summary>
    public static class StunClient
    {
        /// <summary>
        /// Used when the caller passes no server list, and again when none of the caller's entries
        /// parse into an address of the socket's family; entries must be literal addresses because
        /// ParseEndpoint does no name lookup.
        /// </summary>
        public static readonly string[] DefaultStunV4 = new[]
        {
            "175.6.157.101:3478",
            "106.12.251.31:3478",
            "180.76.162.88:3478",
            "118.253.141.179:18000",
            "162.159.207.0:3478",   // Cloudflare
        };

        /// <summary>
        /// The IPv6 list, chosen when the bound socket is InterNetworkV6; AddUnique drops any entry
        /// whose family differs from the socket's.
        /// </summary>
        public static readonly string[] DefaultStunV6 = new[]
        {
            "[2606:4700:49::]:3478",          // Cloudflare IPv6
            "[2a01:4f8:200:1053::2]:3478",
            "[2a01:4f8:1c1e:d769::1]:443",
            "[2001:4860:4864:5:8000::1]:19302"// Google IPv6
        };

        // STUN magic cookie (RFC 5389 §6): all Binding messages MUST carry this.
        private const uint StunMagicCookie = 0x2112A442;

        /// <summary>解析 "host:port" 或 "[ipv6]:port" 字符串 → IPEndPoint。</summary>
        public static IPEndPoint? ParseEndpoint(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var s = text.Trim();
            try
            {
                // Bracketed form: for "[::1]:3478" the closing bracket is at index 4, index 5 must
                // be ':', the host is "::1" and the port text starts at index 6; "[]:1" and a
                // bracket with no port after it are rejected.
                if (s.StartsWith('['))
                {
                    int rb = s.IndexOf(']');
                    if (rb <= 1 || rb + 2 > s.Length || s[rb + 1] != ':') return null;
                    string host = s.Substring(1, rb - 1);
                    if (!int.TryParse(s[(rb + 2)..], out int p) || p <= 0 || p > 65535) return null;
                    if (!IPAddress.TryParse(host, out var ip)) return null;
                    return new IPEndPoint(ip, p);
                }
                // Splits at the last colon, so an unbracketed "::1" splits at index 1 into host
                // ":" and is rejected.
                int i = s.LastIndexOf(':');
                if (i <= 0 || i == s.Length - 1) return null;
                string h = s[..i];
                if (!int.TryParse(s[(i + 1)..], out int port) || port <= 0 || port > 65535) return null;
                if (!IPAddress.TryParse(h, out var addr)) return null;
                return new IPEndPoint(addr, port);
            }
            catch { return null; }
        }

        /// <summary>
        /// Produces the same shapes ParseEndpoint accepts, bracketing IPv6 so the port colon stays
        /// unambiguous; ProbeNatMappingAsync uses it for the FastestServer text.
        /// </summary>
        public static string FormatEndpoint(IPEndPoint ep)
        {
            return ep.AddressFamily == AddressFamily.InterNetworkV6
                ? $"[{ep.Address}]:{ep.Port}"
                : $"{ep.Address}:{ep.Port}";
        }

        /// <summary>
        /// 只要主映射（向后兼容外部调用）。任何 STUN server 返回的有效映射即可。
        /// 内部走 ProbeNatMappingAsync，取 PrimaryMapped。
        /// </summary>
        public static async Task<IPEndPoint?> DiscoverMappedEndpointAsync(
            Socket boundUdpSocket,
            IEnumerable<string>? stunServerEndpoints = null,
            int timeoutMs = 1100,
            CancellationToken ct = default)
        {
            // Runs the full probe and keeps only the mapping, dropping NatType and PortDelta; null
            // means no server gave a usable reply in time.
            var r = await ProbeNatMappingAsync(boundUdpSocket, stunServerEndpoints, timeoutMs, ct).ConfigureAwait(false);
            return r.PrimaryMapped;
        }

        /// <summary>
        /// 同 socket 给 ≥2 个 STUN server 各发 Binding Request，比较 mapped 地址：
        ///   两者相同 → cone NAT（打洞成功率高）
        ///   不同 → symmetric NAT（需要中继）
        /// </summary>
        public static async Task<StunNatProbeResult> ProbeNatMappingAsync(
            Socket boundUdpSocket,
            IEnumerable<string>? stunServerEndpoints = null,
            int timeoutMs = 1100,
            CancellationToken ct = default,
            string? preferredFirstServer = null,
            string? fastKnownNatType = null,
            int fastKnownPortDelta = 0)
        {
            bool isV6 = boundUdpSocket.AddressFamily == AddressFamily.InterNetworkV6;

            // 候选：preferredFirstServer 排最前，其后是调用方列表（未给则用默认列表），
            // 去重、去非法、只保留与 socket 同地址族的地址。
            // 必须先把 preferredFirstServer 放在前面再开始发！否则这个"显式优先"
            // 永远不会出现在 candidates[0]，功能失效。
            var candidates = new List<IPEndPoint>();
            if (!string.IsNullOrWhiteSpace(preferredFirstServer))
            {
                AddUnique(preferredFirstServer!, boundUdpSocket, candidates);
            }
            IEnumerable<string> probeServers =
                stunServerEndpoints ?? (isV6 ? DefaultStunV6 : DefaultStunV4);
            foreach (var raw in probeServers) AddUnique(raw, boundUdpSocket, candidates);
            // Falls back to the built-in list when every caller entry failed to parse or had the
            // wrong family; a valid preferredFirstServer alone counts as a candidate and prevents
            // this fallback.
            if (candidates.Count == 0)
            {
                foreach (var raw in isV6 ? DefaultStunV6 : DefaultStunV4) AddUnique(raw, boundUdpSocket, candidates);
            }

            // No usable server of the socket's family at all, so it returns unknown without
            // sending anything.
            if (candidates.Count == 0) return new StunNatProbeResult(null, null, "unknown", 0);

            // 已知结果快速路径：
            //
            // 调用方已知 NatType 为 cone 或 symmetric 时，一个 STUN 响应就足以拿到当前映射，
            // 不再等第二个响应，NatType / PortDelta 沿用已知结果。
            // IPv6 同样在第一个响应后即结束，并视为 cone。
            //
            // 首次探测（未知结果）需要两个响应才能比较映射。
            bool useFastSingleReply = !string.IsNullOrWhiteSpace(fastKnownNatType) &&
                (string.Equals(fastKnownNatType, "cone", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(fastKnownNatType, "symmetric", StringComparison.OrdinalIgnoreCase));

            // 快速路径 ⇒只发出 3 probe（较小幅度减少出口拥塞），完整路径 ⇒ 5 probe（避免首个 STUN 被 DPI 拒绝导致整个握手卡死）。
            int stunProbes = useFastSingleReply ? 3 : 5;
            // Each probe remembers the server it went to and its own 12-byte random transaction
            // ID, so a reply can be matched to exactly one request and to the server that answered
            // it.
            var probes = new List<(IPEndPoint Server, byte[] TxId)>(candidates.Count);
            // Sends only to the first stunProbes candidates; on the full path, with a preferred
            // server and five defaults, the preferred one plus the first four defaults are used.
            foreach (var c in candidates.Take(stunProbes))
            {
                var tx = RandomNumberGenerator.GetBytes(12);
                var req = BuildBindingRequest(tx);
                probes.Add((c, tx));
                try
                {
                    // A failed send is ignored, but the probe stays in the list and can never be
                    // answered, so the loop then ends by deadline rather than by all probes being
                    // answered.
                    await boundUdpSocket.SendToAsync(req, SocketFlags.None, c, ct).ConfigureAwait(false);
                }
                catch { /* send 失败就只靠别的 candidate */ }
            }

            // Reused for every datagram; only the received byte count is ever parsed.
            var recvBuf = new byte[1024];
            EndPoint anyRemote = isV6
                ? new IPEndPoint(IPAddress.IPv6Any, 0)
                : new IPEndPoint(IPAddress.Any, 0);
            var answeredIndices = new HashSet<int>();
            var observed = new List<IPEndPoint>(2);
            string fastestServer = "";
            // Holds the start time until the first mapping arrives and resets it then; with
            // timeoutMs 1100 the whole wait is capped at 1100 ms from here.
            DateTime firstReplyAt = DateTime.UtcNow;
            DateTime overallDeadline = firstReplyAt.AddMilliseconds(timeoutMs);
            // Set after the first mapping so a second reply is only waited for briefly: a first
            // reply at 300 ms gives an IPv4 cutoff at 480 ms, and the earlier of this and the
            // overall deadline wins.
            DateTime? secondReplyDeadline = null;

            while (!ct.IsCancellationRequested)
            {
                var now = DateTime.UtcNow;
                var remain = (secondReplyDeadline is { } deadline && deadline < overallDeadline ? deadline : overallDeadline) - now;
                if (remain <= TimeSpan.Zero) break;

                // A fresh linked source for each receive lets the remaining-time limit cancel only
                // this wait while still honouring the caller's token; it is disposed every
                // iteration.
                using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stepCts.CancelAfter(remain);
                try
                {
                    var rr = await boundUdpSocket.ReceiveFromAsync(recvBuf, SocketFlags.None, anyRemote, stepCts.Token).ConfigureAwait(false);
                    // Datagrams shorter than a STUN header are skipped before any matching.
                    if (rr.ReceivedBytes < 20) continue;
                    // 在探测列表里找到对应 tx ID
                    for (int j = 0; j < probes.Count; j++)
                    {
                        if (answeredIndices.Contains(j)) continue;
                        // Tries the datagram against every unanswered probe; ParseBindingResponse
                        // returns null unless the transaction ID matches, so unrelated or repeated
                        // replies are ignored and each probe adds at most one mapping.
                        var mapped = ParseBindingResponse(recvBuf.AsSpan(0, rr.ReceivedBytes), probes[j].TxId);
                        if (mapped is null) continue;
                        answeredIndices.Add(j);
                        observed.Add(mapped);
                        // Only the first server that answers is recorded.
                        if (string.IsNullOrEmpty(fastestServer)) fastestServer = FormatEndpoint(probes[j].Server);
                        if (observed.Count == 1)
                        {
                            firstReplyAt = DateTime.UtcNow;
                            secondReplyDeadline = firstReplyAt.AddMilliseconds(isV6 ? 120 : 180);
                        }
                        break;
                    }
                    // Stops once two mappings are in, once one is in for IPv6 or the fast path, or
                    // when every sent probe has been answered.
                    if (observed.Count >= 2 ||
                        ((isV6 || useFastSingleReply) && observed.Count >= 1) ||
                        answeredIndices.Count >= probes.Count)
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException) when (!ct.IsCancellationRequested)
                {
                    // Receive errors are treated as passing, and the wait goes on until a deadline
                    // as long as the caller has not cancelled.
                    continue;
                }
                catch
                {
                    break;
                }
            }

            // No mapping arrived in time, so the result is unknown; FastestServer is empty because
            // it is only set on a matched reply.
            if (observed.Count == 0) return new StunNatProbeResult(null, null, "unknown", 0, fastestServer);

            if (observed.Count == 1)
            {
                // 只有一个响应：IPv6 视为 cone；快速路径沿用已知类型；否则无法判断，返回 unknown。
                string natType = isV6
                    ? "cone"
                    : useFastSingleReply
                        ? fastKnownNatType!.ToLowerInvariant()
                        : "unknown";
                // A port delta is carried over only when the fast path repeats a known symmetric
                // result; otherwise it is zero.
                int natDelta = useFastSingleReply && natType == "symmetric" ? fastKnownPortDelta : 0;
                return new StunNatProbeResult(observed[0], null, natType, natDelta, fastestServer);
            }

            var primary = observed[0];
            var secondary = observed[1];
            // Compares the first two mappings in arrival order, not send order, so which server
            // counts as primary depends on which one answered first.
            if (primary.Address.Equals(secondary.Address) && primary.Port == secondary.Port)
            {
                // 两个 STUN server 看到的出口 IP:port 都一样 = cone (EIM)，打洞成功率高。
                return new StunNatProbeResult(primary, secondary, "cone", 0, fastestServer);
            }

            // 映射不同 → symmetric。以后一次响应为主映射，算出端口差。
            int portDelta = secondary.Port - primary.Port;
            // When the mappings differ, the later one becomes PrimaryMapped and the delta is later
            // minus earlier: ports 50000 then 50004 give PortDelta 4 and a PrimaryMapped on port
            // 50004.
            return new StunNatProbeResult(secondary, primary, "symmetric", portDelta, fastestServer);
        }

        /// <summary>构造 20 字节 Binding Request 头 + 12 字节随机 transaction ID。</summary>
        public static byte[] BuildBindingRequest(ReadOnlySpan<byte> transactionId12)
        {
            // Builds a header only, with message length 0 because no attributes follow; the
            // transaction ID span must hold at least 12 bytes or Slice throws, and any extra bytes
            // are ignored.
            var pkt = new byte[20];
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(0, 2), 0x0001); // Binding Request
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2, 2), 0);      // message length
            BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(4, 4), StunMagicCookie);
            transactionId12.Slice(0, 12).CopyTo(pkt.AsSpan(8, 12));
            return pkt;
        }

        /// <summary>
        /// 解析 Binding Success Response → 返回 mapped (XOR 解码后的公网映射)。
        /// 同时支持 IPv4 XOR-MAPPED-ADDRESS (0x0020) 和 IPv6 XOR-MAPPED-ADDRESS，
        /// 同时保留 plain MAPPED-ADDRESS (0x0001) 作为 fallback。
        /// </summary>
        public static IPEndPoint? ParseBindingResponse(ReadOnlySpan<byte> resp, ReadOnlySpan<byte> expectedTxId)
        {
            if (resp.Length < 20) return null;
            ushort msgType = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(0, 2));
            // Anything but a Binding success response, error responses included, yields null.
            if (msgType != 0x0101) return null; // 0x0001 Binding | 0x0100 Success
            ushort bodyLen = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(2, 2));
            uint cookie = BinaryPrimitives.ReadUInt32BigEndian(resp.Slice(4, 4));
            if (cookie != StunMagicCookie) return null;
            // 防止攻击者转回任意响应骗过我们 — 必须匹配我们发出的 transaction ID
            if (!resp.Slice(8, 12).SequenceEqual(expectedTxId)) return null;

            // The attribute region ends at the declared body length, clamped to the bytes actually
            // received so an oversized length cannot read past the datagram.
            int end = 20 + bodyLen;
            if (end > resp.Length) end = resp.Length;
            int pos = 20;
            IPEndPoint? mappedFallback = null;
            while (pos + 4 <= end)
            {
                ushort attrType = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(pos, 2));
                ushort attrLen = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(pos + 2, 2));
                int bodyStart = pos + 4;
                // An attribute that runs past the end stops parsing; any fallback found so far is
                // still returned.
                if (bodyStart + attrLen > end) break;
                if (attrType is 0x0020 or 0x0001) // XOR-MAPPED-ADDRESS 或 MAPPED-ADDRESS
                {
                    if (attrLen >= 8)
                    {
                        bool isXor = attrType == 0x0020;
                        byte family = resp[bodyStart + 1];
                        int port = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(bodyStart + 2, 2));
                        // The port is XORed with the cookie's upper 16 bits, and the IPv4 address
                        // with the cookie's four big-endian bytes, as RFC 5389 defines.
                        if (isXor) port = (ushort)(port ^ 0x2112); // XOR port with high 16 bits of cookie
                        if (family == 0x01 && attrLen >= 8)
                        {
                            byte[] addr = resp.Slice(bodyStart + 4, 4).ToArray();
                            if (isXor)
                            {
                                addr[0] ^= 0x21; addr[1] ^= 0x12; addr[2] ^= 0xA4; addr[3] ^= 0x42;
                            }
                            var ipv4 = new IPEndPoint(new IPAddress(addr), port);
                            // An XOR-MAPPED-ADDRESS wins at once; a plain MAPPED-ADDRESS is only
                            // remembered, is overwritten by any later plain one, and is returned
                            // only if no XOR attribute appears.
                            if (isXor) return ipv4; // 优先 XOR
                            mappedFallback = ipv4;
                        }
                        else if (family == 0x02 && attrLen >= 20)
                        {
                            byte[] addr6 = resp.Slice(bodyStart + 4, 16).ToArray();
                            if (isXor)
                            {
                                // XOR IPv6 with the 4-byte magic cookie + 12 bytes of tx id
                                addr6[0] ^= 0x21; addr6[1] ^= 0x12; addr6[2] ^= 0xA4; addr6[3] ^= 0x42;
                                for (int k = 0; k < 12; k++) addr6[4 + k] ^= expectedTxId[k];
                            }
                            var ipv6 = new IPEndPoint(new IPAddress(addr6), port);
                            if (isXor) return ipv6;
                            mappedFallback = ipv6;
                        }
                    }
                }
                // Attribute bodies are padded to a multiple of 4 bytes, so an attribute of length
                // 5 advances 4 + 8 bytes.
                pos = bodyStart + ((attrLen + 3) & ~3);
            }
            return mappedFallback;
        }

        /// <summary>
        /// Drops unparsable entries, entries of a different address family than the socket, and
        /// exact address-and-port duplicates; it keeps first-seen order so earlier sources keep
        /// priority.
        /// </summary>
        private static void AddUnique(string raw, Socket boundSocket, List<IPEndPoint> candidates)
        {
            var ep = ParseEndpoint(raw);
            if (ep is null) return;
            if (ep.AddressFamily != boundSocket.AddressFamily) return;
            bool dup = candidates.Any(c => c.Address.Equals(ep.Address) && c.Port == ep.Port);
            if (!dup) candidates.Add(ep);
        }
    }
}
