/*
 * Reads the machine's network interfaces to list usable IPv4 addresses with their mask, directed
 * broadcast address, MAC and a virtual-adapter flag, and to list global IPv6 addresses.
 * GetActiveLanInterfaces is the base. GetOrderedLanIps ranks its entries by shared subnet with a
 * peer, then by physical before virtual. GetPrimaryPhysicalMacAddress picks a MAC from the same
 * list. An adapter that throws while being read is skipped on its own.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CyviVia.Core.SystemUtils;

/// <summary>本机一块已连接网卡上的一个 IPv4 地址。</summary>
public sealed class LanInterfaceInfo
{
    public string AdapterName { get; init; } = "";
    public IPAddress IpAddress { get; init; } = IPAddress.None;
    public IPAddress SubnetMask { get; init; } = IPAddress.None;
    public IPAddress BroadcastAddress { get; init; } = IPAddress.Broadcast;
    public string MacAddress { get; init; } = "";
    /// <summary>虚拟机 / VPN / 容器网卡：不用于发现广播与首选地址。</summary>
    public bool IsVirtual { get; init; }
}

/// <summary>局域网网卡、子网与 IPv6 公网地址查询。</summary>
public static class NetworkHelper
{
    /// <summary>
    /// Matched as lowercase substrings of name plus description, so short entries like "tap" or
    /// "br-" hit any adapter text containing them.
    /// </summary>
    private static readonly string[] VirtualKeywords =
    {
        "virtual", "vmware", "vbox", "hyper-v", "vethernet", "tap", "tun", "wireguard", "tailscale", "zerotier",
        "docker", "veth", "virbr", "br-", "wsl", "loopback", "pseudo", "vpn", "npcap", "bluetooth"
    };

    public static List<LanInterfaceInfo> GetActiveLanInterfaces()
    {
        var result = new List<LanInterfaceInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;

                var text = (nic.Name + " " + nic.Description).ToLowerInvariant();
                // PPP adapters are always treated as virtual, as is any adapter whose text
                // contains a keyword.
                bool isVirtual = nic.NetworkInterfaceType == NetworkInterfaceType.Ppp
                                 || VirtualKeywords.Any(k => text.Contains(k, StringComparison.Ordinal));
                var macBytes = nic.GetPhysicalAddress().GetAddressBytes();
                // Only 6-byte hardware addresses are formatted, as colon-separated uppercase hex;
                // other lengths give an empty MAC.
                var mac = macBytes.Length == 6 ? string.Join(":", macBytes.Select(b => b.ToString("X2"))) : "";

                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = ua.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                    var ipBytes = ip.GetAddressBytes();
                    if (ipBytes[0] == 169 && ipBytes[1] == 254) continue; // APIPA 自动地址不可互通

                    var mask = ua.IPv4Mask is { } m && !m.Equals(IPAddress.Any) ? m : IPAddress.Parse("255.255.255.0");
                    var maskBytes = mask.GetAddressBytes();
                    var bcast = new byte[4];
                    for (int i = 0; i < 4; i++) bcast[i] = (byte)(ipBytes[i] | ~maskBytes[i]);

                    result.Add(new LanInterfaceInfo
                    {
                        AdapterName = nic.Name,
                        IpAddress = ip,
                        SubnetMask = mask,
                        BroadcastAddress = new IPAddress(bcast),
                        MacAddress = mac,
                        IsVirtual = isVirtual
                    });
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>两个 IPv4 地址在同一掩码下是否同网段；任一不是 IPv4 时为 false。</summary>
    public static bool IsSameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        if (a.AddressFamily != AddressFamily.InterNetwork || mask.AddressFamily != AddressFamily.InterNetwork) return false;
        // Only b is unmapped from IPv4-mapped IPv6; a must already be plain IPv4.
        if (b.IsIPv4MappedToIPv6) b = b.MapToIPv4();
        if (b.AddressFamily != AddressFamily.InterNetwork) return false;
        var ab = a.GetAddressBytes();
        var bb = b.GetAddressBytes();
        var mb = mask.GetAddressBytes();
        for (int i = 0; i < 4; i++)
            if ((ab[i] & mb[i]) != (bb[i] & mb[i])) return false;
        return true;
    }

    /// <summary>本机局域网地址：与对端同网段的在前，其次物理网卡，虚拟网卡最后。</summary>
    public static List<string> GetOrderedLanIps(IPAddress? preferredPeer)
    {
        return GetActiveLanInterfaces()
            .OrderByDescending(i => preferredPeer != null && IsSameSubnet(i.IpAddress, preferredPeer, i.SubnetMask))
            .ThenBy(i => i.IsVirtual)
            .Select(i => i.IpAddress.ToString())
            .Distinct()
            .ToList();
    }

    /// <summary>网络唤醒用的物理网卡 MAC：优先与对端同网段的那块。</summary>
    public static string GetPrimaryPhysicalMacAddress(IPAddress? preferredPeer)
    {
        var physical = GetActiveLanInterfaces().Where(i => !i.IsVirtual && i.MacAddress.Length > 0).ToList();
        // Falls back to the first physical adapter with a MAC when none shares the peer's subnet
        // or no peer is given, and returns an empty string when there is none.
        var best = physical.FirstOrDefault(i => preferredPeer != null && IsSameSubnet(i.IpAddress, preferredPeer, i.SubnetMask))
                   ?? physical.FirstOrDefault();
        return best?.MacAddress ?? "";
    }

    /// <summary>本机全局单播 IPv6 地址（2000::/3，排除 Teredo 隧道）。</summary>
    public static List<string> GetGlobalIpv6Addresses()
    {
        var result = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = ua.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetworkV6 || ip.IsIPv6Teredo) continue;
                    // Keeps only addresses whose top three bits are 001 (2000::/3), which drops
                    // link-local fe80:: and unique-local fc00::/7.
                    if ((ip.GetAddressBytes()[0] & 0xE0) != 0x20) continue;
                    var text = ip.ToString();
                    if (!result.Contains(text)) result.Add(text);
                }
            }
            catch { }
        }
        return result;
    }
}
