/*
 * Tests subnet matching and the LAN interface list against this machine's real adapters.
 */
using System.Net;
using CyviVia.Core.SystemUtils;
using Xunit;

namespace CyviVia.Tests;

public class NetworkHelperTests
{
    [Theory]
    [InlineData("192.168.1.10", "192.168.2.10", "255.255.255.0", false)]
    [InlineData("192.168.1.10", "192.168.2.10", "255.255.0.0", true)]
    [InlineData("192.168.1.10", "::ffff:192.168.1.7", "255.255.255.0", true)]
    [InlineData("192.168.1.10", "fe80::1", "255.255.255.0", false)]
    public void IsSameSubnet(string a, string b, string mask, bool expected)
    {
        Assert.Equal(expected, NetworkHelper.IsSameSubnet(IPAddress.Parse(a), IPAddress.Parse(b), IPAddress.Parse(mask)));
    }

    [Fact]
    public void LanInterfacesSkipLoopbackAndTheOrderPutsThePeersSubnetFirst()
    {
        var nics = NetworkHelper.GetActiveLanInterfaces();
        Assert.DoesNotContain(nics, n => IPAddress.IsLoopback(n.IpAddress));
        // Without a peer, the ordered list holds exactly the interfaces' distinct addresses; only
        // the set is compared, not the order.
        Assert.Equal(nics.Select(n => n.IpAddress.ToString()).Distinct().Order(), NetworkHelper.GetOrderedLanIps(null).Order());

        foreach (var nic in nics)
        {
            // With a peer address, the first entry is on that peer's subnet.
            var first = IPAddress.Parse(NetworkHelper.GetOrderedLanIps(nic.IpAddress)[0]);
            Assert.True(NetworkHelper.IsSameSubnet(first, nic.IpAddress, nic.SubnetMask));
            var ip = nic.IpAddress.GetAddressBytes();
            var mask = nic.SubnetMask.GetAddressBytes();
            Assert.Equal(new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray()), nic.BroadcastAddress);
        }
    }
}
