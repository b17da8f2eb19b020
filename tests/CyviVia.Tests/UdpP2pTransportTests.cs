using System.Net;
using CyviVia.Core.Protocol;
using Xunit;
using static CyviVia.Tests.TestNet;

namespace CyviVia.Tests;

public class UdpP2pTransportTests
{
    private static async Task<byte[]> ReadAllAsync(Stream stream, int length)
    {
        var buf = new byte[length];
        Assert.True(await PacketCodec.ReadExactAsync(stream, buf, 0, length, default), "stream ended early");
        return buf;
    }

    [Fact]
    public async Task CarriesBytesBothWaysInOrder()
    {
        using var hostSock = BindUdp();
        using var clientSock = BindUdp();
        await using var host = new UdpP2pTransport(hostSock, (IPEndPoint)clientSock.LocalEndPoint!, "tok-123", isHost: true);
        await using var client = new UdpP2pTransport(clientSock, (IPEndPoint)hostSock.LocalEndPoint!, "tok-123", isHost: false);

        // 400 KB up (several send windows of 1200-byte chunks), 50 KB down, at the same time.
        var up = new byte[400_000];
        var down = new byte[50_000];
        new Random(1).NextBytes(up);
        new Random(2).NextBytes(down);

        var readUp = ReadAllAsync(host.Stream, up.Length);
        var readDown = ReadAllAsync(client.Stream, down.Length);
        await Task.WhenAll(client.Stream.WriteAsync(up).AsTask(), host.Stream.WriteAsync(down).AsTask());

        Assert.Equal(up, await readUp.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal(down, await readDown.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.True(client.IsConnected && host.IsConnected);
    }
}
