/*
 * Gives tests loopback UDP sockets bound to OS-chosen ports. It also gives free port numbers, read
 * from such a socket that is closed before the number is returned.
 */
using System.Net;
using System.Net.Sockets;

namespace CyviVia.Tests;

/// <summary>Loopback sockets and free ports for the tests.</summary>
internal static class TestNet
{
    public static Socket BindUdp()
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return s;
    }

    public static int FreePort()
    {
        using var probe = BindUdp();
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }
}
