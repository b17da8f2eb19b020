/*
 * Exercises a running RemoteHostServer end to end over loopback TCP. The constructor points
 * HostSettings at a temp folder, builds settings on free ports with the PIN off, and starts the
 * server. Each test then opens clients, sends PacketCodec frames and waits for the reply type it
 * expects. Some tests change RequirePin or AccountUsername after Start and expect the running
 * server to honour the new value. Dispose closes the clients first, then the server and capture
 * engine, and last restores the static directory and deletes the folder.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Capture;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using Xunit;
using static CyviVia.Tests.TestNet;

namespace CyviVia.Tests;

// A RemoteHostServer started on a free port, with clients speaking PacketCodec over loopback TCP.
// HostSettings.SettingsDirectory (audit log) points at a temp folder, so these share the collection.
[Collection("HostSettings")]
public sealed class RemoteHostServerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, server and
    /// ports.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvivia-rhs-").FullName;
    /// <summary>
    /// Kept so Dispose can put back the static value that other tests in the collection see.
    /// </summary>
    private readonly string _savedSettingsDir = HostSettings.SettingsDirectory;
    /// <summary>
    /// Every socket Connect hands out is tracked here so Dispose can close it before the server
    /// stops.
    /// </summary>
    private readonly List<TcpClient> _clients = new();
    private readonly HostSettings _settings;
    private readonly ScreenCaptureEngine _capture = new();
    private readonly RemoteHostServer _server;

    public RemoteHostServerTests()
    {
        // Set before the settings and server are built, so anything they write lands in the temp
        // folder.
        HostSettings.SettingsDirectory = _dir;
        // Pin "123456" is the right answer in the PIN test. FileTransferDirectory sits under _dir,
        // so received files are deleted with it.
        _settings = new HostSettings
        {
            TcpPort = FreePort(), DiscoveryPort = FreePort(), RequirePin = false, Pin = "123456",
            AllowClipboardSync = false, EnableAudio = false, FileTransferDirectory = Path.Combine(_dir, "recv")
        };
        _server = new RemoteHostServer(_settings, _capture);
        _server.Start();
    }

    public void Dispose()
    {
        foreach (var c in _clients) c.Dispose();
        _server.Dispose();
        _capture.Dispose();
        HostSettings.SettingsDirectory = _savedSettingsDir;
        // Deletion is best-effort, so a leftover file never fails a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// An existing TcpClient can be passed in, as the relay test does with its viewer socket. It is
    /// tracked for disposal either way.
    /// </summary>
    private NetworkStream Connect(TcpClient? tcp = null)
    {
        tcp ??= new TcpClient("127.0.0.1", _settings.TcpPort);
        _clients.Add(tcp);
        return tcp.GetStream();
    }

    private static Task Send<T>(Stream s, PacketType type, T dto) => PacketCodec.WriteJsonAsync(s, type, dto);

    /// <summary>The next packet of the given type; other packets (telemetry, cursor, displays) are skipped.</summary>
    private static async Task<PacketFrame> Read(Stream s, PacketType type)
    {
        // The 10-second budget covers the whole wait, including every skipped packet.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            // A null frame means the stream closed. Throwing here fails the test instead of
            // looping forever.
            var f = await PacketCodec.ReadPacketAsync(s, cts.Token) ?? throw new EndOfStreamException();
            if (f.Type == type) return f;
        }
    }

    private static async Task<T> Read<T>(Stream s, PacketType type) => PacketCodec.DeserializeJson<T>((await Read(s, type)).Payload)!;

    [Fact]
    public async Task PinChallenge_RightProofOpensTheSession_WrongProofIsRefused()
    {
        // This changes the shared settings object after Start. Each round uses a fresh connection.
        _settings.RequirePin = true;
        foreach (var (pin, accepted) in new[] { ("123456", true), ("654321", false) })
        {
            var s = Connect();
            await Send(s, PacketType.Hello, new HelloDto { ClientName = "pc" });
            var challenge = await Read<HelloAckDto>(s, PacketType.HelloAck);
            Assert.True(challenge.AuthRequired);
            // The proof is built from the server's nonce and the guessed PIN, so the PIN itself
            // never goes on the wire.
            await Send(s, PacketType.AuthResponse, new AuthResponseDto { Proof = HostSettings.ComputePinProof(challenge.AuthNonce!, pin) });

            var ack = await Read<HelloAckDto>(s, PacketType.HelloAck);
            Assert.Equal(accepted, ack.Accepted);
            Assert.Equal(accepted ? null : "INVALID_PIN", ack.ErrorCode);
        }
    }

    [Fact]
    public async Task RelayedTransport_OfAnotherAccount_IsRefusedByTheAccountGate()
    {
        // The host's account is "Bob" and the viewer claims "alice", so the gate must refuse the
        // session.
        _settings.AccountUsername = "Bob";
        // Port 0 lets the OS pick a port. The listener's accepted socket and the viewer form a
        // connected TCP pair.
        using var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var viewer = new TcpClient();
        await viewer.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)relay.LocalEndpoint).Port);
        var hostLeg = await relay.AcceptTcpClientAsync();
        // The host end is handed to the server as an external transport. The call is not awaited,
        // so the test can talk on the viewer end meanwhile.
        _ = _server.AcceptExternalTransportAsync(new LanTcpTransport(hostLeg, "Cloud-Relay", "relay-peer"), 1500);

        var s = Connect(viewer);
        await Send(s, PacketType.Hello, new HelloDto { ClientName = "pc", AccountUsername = "alice" });
        var ack = await Read<HelloAckDto>(s, PacketType.HelloAck);
        Assert.Equal((false, "ACCOUNT_MISMATCH"), (ack.Accepted, ack.ErrorCode));
    }

    [Fact]
    public async Task Session_AnswersPingWithPong_AndSavesAnUploadedFile()
    {
        var s = Connect();
        await Send(s, PacketType.Hello, new HelloDto { ClientName = "pc" });
        var ack = await Read<HelloAckDto>(s, PacketType.HelloAck);
        Assert.True(ack.Accepted);
        Assert.NotEmpty(ack.Codec);

        // The 12-byte ping has an 8-byte big-endian value and 4 trailing zeros. Pong must echo all
        // 12 bytes unchanged.
        var ping = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(ping, 1234567);
        await PacketCodec.WritePacketAsync(s, PacketType.Ping, ping);
        Assert.Equal(ping, (await Read(s, PacketType.Pong)).Payload);

        // Seed 7 makes the 70,000 bytes the same on every run.
        var data = new byte[70_000];
        new Random(7).NextBytes(data);
        await Send(s, PacketType.FileOffer, new FileOfferDto { TransferId = "t1", FileName = "up.bin", TotalSize = data.Length });
        Assert.True((await Read<FileAcceptDto>(s, PacketType.FileAccept)).Accepted);
        var id = Encoding.UTF8.GetBytes("t1");
        // Chunk layout: a 2-byte big-endian id length, the id, an 8-byte field left at zero, then
        // the data. For "t1" that is 2+2+8+70,000 = 70,012 bytes, with the data starting at offset
        // 12.
        var chunk = new byte[2 + id.Length + 8 + data.Length];
        BinaryPrimitives.WriteUInt16BigEndian(chunk, (ushort)id.Length);
        id.CopyTo(chunk, 2);
        data.CopyTo(chunk, 2 + id.Length + 8);
        await PacketCodec.WritePacketAsync(s, PacketType.FileChunk, chunk);
        await Send(s, PacketType.FileComplete, new FileCompleteDto { TransferId = "t1", TotalBytes = data.Length });

        // The server answers the client's FileComplete with its own, which carries the path where
        // the file was saved.
        var done = await Read<FileCompleteDto>(s, PacketType.FileComplete);
        Assert.Equal(Path.Combine(_settings.FileTransferDirectory, "up.bin"), done.SavedPath);
        Assert.Equal(data, File.ReadAllBytes(done.SavedPath));
    }

    [Fact]
    public async Task QuickFilePush_SavesTheFileWithoutASession()
    {
        // No Hello is sent: a quick push works before any session exists.
        var s = Connect();
        var data = Encoding.UTF8.GetBytes("shared from a phone");
        await Send(s, PacketType.QuickFilePush, new QuickFilePushInitDto { ClientName = "phone", Action = "file", FileName = "note.txt", FileSize = data.Length });
        // The push is a handshake. The init DTO draws "READY", the raw bytes follow in a second
        // QuickFilePush packet, and a final response reports Ok and the path.
        Assert.Equal("READY", (await Read<QuickFilePushRespDto>(s, PacketType.QuickFilePushResponse)).Message);
        await PacketCodec.WritePacketAsync(s, PacketType.QuickFilePush, data);

        var done = await Read<QuickFilePushRespDto>(s, PacketType.QuickFilePushResponse);
        Assert.True(done.Ok);
        Assert.Equal(Path.Combine(_settings.FileTransferDirectory, "note.txt"), done.SavedPath);
        Assert.Equal(data, File.ReadAllBytes(done.SavedPath!));
    }

    [Fact]
    public async Task Discovery_AnswersTheDiscoverDatagramWithThisHost()
    {
        // The responder listens on the settings' DiscoveryPort and is given a callback that does
        // nothing.
        using var responder = new LanDiscoveryResponder(_settings, _capture, _ => { });
        responder.Start();
        // The socket is bound to a loopback port, so the reply comes back to it.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var probe = Encoding.UTF8.GetBytes("CYVIVIA_DISCOVER_V1");
        await udp.SendAsync(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, _settings.DiscoveryPort));

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var reply = await udp.ReceiveAsync(cts.Token);
        var host = JsonSerializer.Deserialize<DiscoveryHostDto>(reply.Buffer, PacketCodec.JsonOptions)!;
        // MonitorCount > 0 holds even without DXGI, because the capture engine then reports a
        // single default display.
        Assert.Equal(("CYVIVIA_HOST_V1", _settings.DeviceId, _settings.TcpPort, true), (host.Magic, host.DeviceId, host.Port, host.MonitorCount > 0));
    }
}
