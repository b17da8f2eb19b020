/*
 * Runs UdpP2pTransport over two loopback UDP sockets. One test pushes large random buffers both
 * ways at once and checks they arrive whole and in order. The other sends hand-built UdpP2pWire
 * packets from a plain socket to see which punch packets the host answers. Both sides share a
 * token, from which the session tag checked in packet headers is computed.
 */
using System.Net;
using CyviVia.Core.Protocol;
using Xunit;
using static CyviVia.Tests.TestNet;

namespace CyviVia.Tests;

public class UdpP2pTransportTests
{
    /// <summary>
    /// ReadExactAsync returns false if the stream ends before length bytes arrive, and the assert
    /// turns that into a failure.
    /// </summary>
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

        // Both reads start before the writes, so each direction is drained while the writes run.
        var readUp = ReadAllAsync(host.Stream, up.Length);
        var readDown = ReadAllAsync(client.Stream, down.Length);
        await Task.WhenAll(client.Stream.WriteAsync(up).AsTask(), host.Stream.WriteAsync(down).AsTask());

        // Each direction gets its own 20-second limit.
        Assert.Equal(up, await readUp.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal(down, await readDown.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.True(client.IsConnected && host.IsConnected);
    }

    [Fact]
    public async Task AnswersAPunchRequest_ButNotAPunchResponse()
    {
        using var hostSock = BindUdp();
        using var peer = BindUdp();
        await using var host = new UdpP2pTransport(hostSock, (IPEndPoint)peer.LocalEndPoint!, "tok-9", isHost: true);
        var tag = UdpP2pWire.ComputeSessionTag("tok-9");
        var token = System.Text.Encoding.UTF8.GetBytes("tok-9");

        // A first data packet ends the host's start-up confirmations, so later punch packets can only be answers.
        peer.SendTo(UdpP2pWire.BuildPacket(tag, UdpP2pWire.PacketKind.Data, 0, 1, 0, new byte[] { 7 }), hostSock.LocalEndPoint!);
        // This gives the host time to take the data packet before the first drain.
        await Task.Delay(300);
        // Drain reads until 300 ms (300,000 µs) pass with nothing arriving. It keeps the kind of
        // each packet whose header parses under the tag and drops the rest.
        List<UdpP2pWire.PacketKind> Drain()
        {
            var kinds = new List<UdpP2pWire.PacketKind>();
            var buf = new byte[2048];
            while (peer.Poll(300_000, System.Net.Sockets.SelectMode.SelectRead))
            {
                int n = peer.Receive(buf);
                if (UdpP2pWire.TryParseHeader(buf.AsSpan(0, n), tag, out var kind, out _, out _, out _, out _)) kinds.Add(kind);
            }
            return kinds;
        }
        // This clears start-up and data-related traffic, so later drains see only replies to the
        // next packet.
        Drain();

        peer.SendTo(UdpP2pWire.BuildPacket(tag, UdpP2pWire.PacketKind.PunchResponse, 0, 2, 0, token), hostSock.LocalEndPoint!);
        // A punch response from the peer must not be answered with another response.
        Assert.DoesNotContain(UdpP2pWire.PacketKind.PunchResponse, Drain());
        peer.SendTo(UdpP2pWire.BuildPacket(tag, UdpP2pWire.PacketKind.PunchRequest, 0, 2, 0, token), hostSock.LocalEndPoint!);
        Assert.Contains(UdpP2pWire.PacketKind.PunchResponse, Drain());
    }
}
