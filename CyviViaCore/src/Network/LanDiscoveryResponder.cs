/*
 * Answers LAN discovery probes and regularly advertises this host on each physical IPv4 interface.
 * Start opens a wildcard UDP socket on the discovery port, which joins the multicast group on
 * every non-virtual NIC. It also opens one socket bound to each NIC's own address, and each socket
 * runs ListenLoopAsync under one shared cancellation token. A beacon loop broadcasts and
 * multicasts the same host description that replies carry. Both paths build it through
 * BuildHostDto, keyed to the requester's or the NIC's address. Stop cancels the token and closes
 * every listener, and Start calls it first, so a restart never keeps old sockets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyviVia.Core.Capture;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network
{
    public sealed class LanDiscoveryResponder : IDisposable
    {
        private readonly HostSettings _settings;
        private readonly ScreenCaptureEngine _capture;
        private readonly Action<string> _log;
        /// <summary>
        /// One token source per Start, shared by all listener tasks and the beacon loop; null while
        /// stopped.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Every socket Start bound, kept so Stop can close them, which also ends any pending
        /// ReceiveAsync on them.
        /// </summary>
        private readonly List<UdpClient> _listeners = new();

        public LanDiscoveryResponder(HostSettings settings, ScreenCaptureEngine capture, Action<string> log)
        {
            _settings = settings;
            _capture = capture;
            _log = log;
        }

        public void Start()
        {
            // Stopping first cancels the previous loops and releases the port before the sockets
            // are bound again.
            Stop();
            _cts = new CancellationTokenSource();
            // Tasks get this token value, so they still see cancellation after Stop has set the
            // field to null.
            var ct = _cts.Token;

            var multicastGroup = IPAddress.Parse("239.255.211.19");
            // Virtual adapters are left out of the group joins, the per-NIC bindings and the
            // logged list.
            var allLanIps = NetworkHelper.GetActiveLanInterfaces().Where(i => !i.IsVirtual).ToList();

            // The wildcard socket receives broadcasts and multicasts from any interface;
            // ReuseAddress, set in CreateReusableUdp, lets the per-NIC sockets bind the same port.
            var mainUdp = CreateReusableUdp(IPAddress.Any, _settings.DiscoveryPort);
            if (mainUdp is not null)
            {
                foreach (var nic in allLanIps)
                {
                    try
                    {
                        // Joining per NIC makes the group's traffic on each physical interface
                        // reach this socket; a NIC that refuses the join is skipped and the rest
                        // still join.
                        mainUdp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastGroup, nic.IpAddress));
                    }
                    catch { }
                }
                _listeners.Add(mainUdp);
                // A null bound address tells ListenLoopAsync to pick the reply's source NIC by
                // subnet.
                _ = Task.Run(() => ListenLoopAsync(mainUdp, null, ct), ct);
            }

            foreach (var nic in allLanIps)
            {
                var nicUdp = CreateReusableUdp(nic.IpAddress, _settings.DiscoveryPort);
                if (nicUdp is not null)
                {
                    _listeners.Add(nicUdp);
                    var boundIp = nic.IpAddress;
                    _ = Task.Run(() => ListenLoopAsync(nicUdp, boundIp, ct), ct);
                }
            }

            // The beacon loop starts even if no listener could be bound.
            _ = Task.Run(() => BeaconLoopAsync(ct), ct);

            var activeIps = allLanIps.Count > 0 ? string.Join(", ", allLanIps.Select(i => $"{i.AdapterName}:{i.IpAddress}")) : "默认网卡";
            _log($"局域网多通道发现已启动 (UDP/组播 {_settings.DiscoveryPort} + TCP {_settings.TcpPort} | 绑定物理网卡: {activeIps})");
        }

        public void TriggerImmediateBeacon()
        {
            // Sends one beacon round without waiting and without touching the 1.8 s loop timing;
            // it needs no token, so it works before Start too.
            _ = Task.Run(SendBeaconsOnAllPhysicalNicsAsync);
        }

        /// <summary>
        /// preferredPeerIp steers the IP ordering and MAC choice in NetworkHelper: replies pass the
        /// requester's address, beacons the sending NIC's. Width and height come from the active
        /// display, the count from all displays.
        /// </summary>
        public DiscoveryHostDto BuildHostDto(IPAddress? preferredPeerIp = null)
        {
            var displays = _capture.GetDisplays();
            var active = _capture.GetActiveDisplay();
            return new DiscoveryHostDto
            {
                Magic = "CYVIVIA_HOST_V1",
                DeviceId = _settings.DeviceId,
                HostName = Environment.MachineName,
                Ips = NetworkHelper.GetOrderedLanIps(preferredPeerIp),
                MacAddress = NetworkHelper.GetPrimaryPhysicalMacAddress(preferredPeerIp),
                Port = _settings.TcpPort,
                ScreenWidth = active.Width,
                ScreenHeight = active.Height,
                MonitorCount = displays.Count,
                RequiresPin = _settings.RequirePin,
                Version = "6.14.0",
                Account = _settings.AccountKey
            };
        }

        /// <summary>
        /// Returns null instead of throwing when any step fails, disposing the partly built socket;
        /// callers then skip that listener. ReuseAddress must be set before Bind to take effect,
        /// and the IOControl call is best effort.
        /// </summary>
        private UdpClient? CreateReusableUdp(IPAddress bindIp, int port)
        {
            UdpClient? udp = null;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.EnableBroadcast = true;
                udp.Client.Bind(new IPEndPoint(bindIp, port));
                try { udp.Client.IOControl((IOControlCode)(-1744830452), new byte[] { 0 }, null); } catch { }
                return udp;
            }
            catch { udp?.Dispose(); return null; }
        }

        /// <summary>
        /// Runs until cancelled. A datagram counts as a probe if its UTF-8 text contains the marker
        /// anywhere, and the answer is sent unicast back to the sender's endpoint.
        /// </summary>
        private async Task ListenLoopAsync(UdpClient udp, IPAddress? boundIp, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation or disposal (Stop closing the socket) ends the loop; any other
                // error pauses 120 ms before the next receive.
                try
                {
                    var res = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                    var text = Encoding.UTF8.GetString(res.Buffer);
                    if (!text.Contains("CYVIVIA_DISCOVER_V1", StringComparison.Ordinal)) continue;

                    // The DTO is built per request so its IP order follows the requester's
                    // address.
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(BuildHostDto(res.RemoteEndPoint.Address), PacketCodec.JsonOptions);

                    if (boundIp is not null)
                    {
                        // A per-NIC socket already has the right source address, so it answers
                        // directly.
                        await udp.SendAsync(bytes, bytes.Length, res.RemoteEndPoint).ConfigureAwait(false);
                    }
                    else
                    {
                        var bestNic = NetworkHelper.GetActiveLanInterfaces().FirstOrDefault(i => !i.IsVirtual && NetworkHelper.IsSameSubnet(i.IpAddress, res.RemoteEndPoint.Address, i.SubnetMask));
                        if (bestNic is not null)
                        {
                            using var sender = new UdpClient(new IPEndPoint(bestNic.IpAddress, 0));
                            await sender.SendAsync(bytes, bytes.Length, res.RemoteEndPoint).ConfigureAwait(false);
                        }
                        else
                        {
                            // No NIC shares the requester's subnet, so the wildcard socket replies
                            // and the OS picks the source.
                            await udp.SendAsync(bytes, bytes.Length, res.RemoteEndPoint).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch { await Task.Delay(120, ct).ConfigureAwait(false); }
            }
        }

        /// <summary>
        /// One round, then 1.8 s; errors within a round are swallowed so beaconing continues, and
        /// cancellation during the delay ends the loop.
        /// </summary>
        private async Task BeaconLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try { await SendBeaconsOnAllPhysicalNicsAsync().ConfigureAwait(false); }
                catch (OperationCanceledException) { break; } catch { }
                try { await Task.Delay(1800, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Each physical NIC sends three copies from a socket bound to its own address: subnet
        /// broadcast, limited broadcast and the multicast group. Each send is wrapped separately,
        /// so one failure does not stop the others or the next NIC.
        /// </summary>
        private async Task SendBeaconsOnAllPhysicalNicsAsync()
        {
            var mcastEndpoint = new IPEndPoint(IPAddress.Parse("239.255.211.19"), _settings.DiscoveryPort);
            var globalBcastEndpoint = new IPEndPoint(IPAddress.Broadcast, _settings.DiscoveryPort);
            var nics = NetworkHelper.GetActiveLanInterfaces().Where(i => !i.IsVirtual).ToList();

            foreach (var nic in nics)
            {
                try
                {
                    using var nicSender = new UdpClient(new IPEndPoint(nic.IpAddress, 0));
                    nicSender.EnableBroadcast = true;

                    try
                    {
                        // The multicast copy leaves through this NIC, and a TTL of 2 lets it cross
                        // at most one router.
                        nicSender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, nic.IpAddress.GetAddressBytes());
                        nicSender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    }
                    catch { }

                    // Built with the NIC's own address so the advertised IP order suits peers on
                    // that NIC.
                    var payload = JsonSerializer.SerializeToUtf8Bytes(BuildHostDto(nic.IpAddress), PacketCodec.JsonOptions);

                    try { await nicSender.SendAsync(payload, payload.Length, new IPEndPoint(nic.BroadcastAddress, _settings.DiscoveryPort)).ConfigureAwait(false); } catch { }
                    try { await nicSender.SendAsync(payload, payload.Length, globalBcastEndpoint).ConfigureAwait(false); } catch { }
                    try { await nicSender.SendAsync(payload, payload.Length, mcastEndpoint).ConfigureAwait(false); } catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Cancels first so loops see cancellation, then closes sockets to unblock pending
        /// receives. A second call finds a null source and an empty list, so it does nothing.
        /// </summary>
        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            foreach (var l in _listeners)
            {
                try { l.Close(); l.Dispose(); } catch { }
            }
            _listeners.Clear();
            _cts?.Dispose();
            _cts = null;
        }

        public void Dispose() => Stop();
    }
}
