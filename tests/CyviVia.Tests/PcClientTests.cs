/*
 * Tests the viewer side against a real host on loopback: PcRemoteClientSession,
 * PcDragDropTransferManager, quick power requests, LAN discovery, endpoint parsing and UDP hole
 * punching. xUnit builds the class anew for every test, so each test gets its own host server,
 * settings directory and receive folder, all removed in Dispose. ConnectAsync is the shared way
 * in: it answers the PIN prompt and returns once the session reports Connected.
 */
using System.Collections.Concurrent;
using System.Net;
using CyviVia.Core.Capture;
using CyviVia.Core.Client;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using Xunit;
using static CyviVia.Tests.TestNet;

namespace CyviVia.Tests;

// The viewer's side against a real RemoteHostServer on 127.0.0.1 (PIN 123456). The viewer's relay
// points at a closed local port, so only the LAN route can work.
[Collection("HostSettings")]
public sealed class PcClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvivia-client-").FullName;
    /// <summary>
    /// Field initializers run before the constructor redirects the directory, so this holds the
    /// earlier value, which Dispose restores.
    /// </summary>
    private readonly string _savedSettingsDir = HostSettings.SettingsDirectory;
    private readonly ScreenCaptureEngine _capture = new();
    private readonly HostSettings _host;
    private readonly HostSettings _viewer;
    private readonly RemoteHostServer _server;
    private readonly RemotePeerInfo _peer;
    private readonly ConcurrentQueue<string> _hostLog = new();

    public PcClientTests()
    {
        HostSettings.SettingsDirectory = _dir;
        _host = new HostSettings
        {
            TcpPort = FreePort(), DiscoveryPort = FreePort(), RequirePin = true, Pin = "123456", EnableAudio = false,
            AllowClipboardSync = false, FileTransferDirectory = Path.Combine(_dir, "recv"), Relay = { Enabled = false, ServerHost = "127.0.0.1" }
        };
        _viewer = new HostSettings { DiscoveryPort = _host.DiscoveryPort, Relay = { Enabled = false, ServerHost = "127.0.0.1", ServerPort = 9 } };
        _server = new RemoteHostServer(_host, _capture);
        _server.LogMessage += _hostLog.Enqueue;
        _server.Start();
        // The peer is known only by one LAN endpoint, loopback at the host's TCP port, which is
        // the route the sessions use.
        _peer = new RemotePeerInfo { DeviceId = _host.DeviceId, HostName = "host", LanEndpoints = { $"127.0.0.1:{_host.TcpPort}" } };
    }

    public void Dispose()
    {
        _server.Dispose();
        _capture.Dispose();
        HostSettings.SettingsDirectory = _savedSettingsDir;
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>A session that answered the host's PIN challenge and reached Connected.</summary>
    private async Task<PcRemoteClientSession> ConnectAsync()
    {
        var session = new PcRemoteClientSession(_peer, _viewer, new PcClientConnectOptions("jpeg", 640, 10, 1000, AudioEnabled: false));
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every PIN prompt is answered with the host's PIN.
        session.PinRequired += (_, _, _) => session.SubmitPin("123456");
        session.Connected += (_, _) => connected.TrySetResult();
        // A disconnect before Connected fails the wait with its reason.
        session.Disconnected += reason => connected.TrySetException(new Exception(reason));
        session.Start();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(15));
        return session;
    }

    [Fact]
    public async Task Session_AnswersThePin_ReachesConnected_AndDisposeSaysGoodbyeToTheHost()
    {
        var session = await ConnectAsync();
        Assert.True(session.IsAuthenticated);
        // With relay disabled only the LAN route is left, and the session shows the
        // direct-connection label for it.
        Assert.Equal("极速直连", session.ActiveModeLabel);

        session.Dispose();
        // Polls the host log for up to 10 s (100 × 100 ms) for the line the host writes when the
        // viewer ends the session itself.
        for (int i = 0; i < 100 && !_hostLog.Any(m => m.Contains("控制端主动断开")); i++) await Task.Delay(100);
        Assert.Contains(_hostLog, m => m.Contains("控制端主动断开"));
    }

    [Fact]
    public async Task Session_TakesTheHostsTelemetryAcks_WithoutRaisingConnectedAgain()
    {
        using var session = await ConnectAsync();
        int again = 0;
        // Counts Connected events raised after the session is already up. Over three seconds of
        // host telemetry the count must stay at zero.
        session.Connected += (_, _) => Interlocked.Increment(ref again);
        await Task.Delay(3000);
        Assert.True(session.IsAuthenticated);
        Assert.Equal(0, again);
    }

    [Fact]
    public async Task TransferManager_UploadsAFolder_AndDownloadsAFileBack()
    {
        using var session = await ConnectAsync();
        using var manager = new PcDragDropTransferManager(session);
        var progress = new ConcurrentQueue<PcTransferProgress>();
        manager.ProgressChanged += progress.Enqueue;

        var docs = Directory.CreateDirectory(Path.Combine(_dir, "local", "Docs"));
        var data = new byte[600_000];
        new Random(3).NextBytes(data);
        Directory.CreateDirectory(Path.Combine(docs.FullName, "sub"));
        File.WriteAllBytes(Path.Combine(docs.FullName, "sub", "b.bin"), data);
        File.WriteAllText(Path.Combine(docs.FullName, "a.txt"), "hello");

        // Uploading the folder sends its two files. Progress starts with Preparing and ends
        // Completed with 600 000 + 5 bytes, the 5 being "hello".
        Assert.True(await manager.UploadToRemoteAsync([docs.FullName], _host.FileTransferDirectory, null));
        var up = progress.ToList();
        Assert.Equal(PcTransferState.Preparing, up[0].State);
        Assert.Equal((PcTransferState.Completed, 2, data.Length + 5L), (up[^1].State, up[^1].CompletedFiles, up[^1].TransferredBytes));
        // The host's copy sits below its receive folder (the manager joins remote paths with '\').
        var onHost = Directory.GetFiles(_dir, "b.bin", SearchOption.AllDirectories).Single(p => Path.GetRelativePath(_dir, p).StartsWith("recv"));

        var got = Path.Combine(_dir, "got");
        var entry = new DragSourceEntryDto { Name = "b.bin", FullPath = onHost, IsDir = false, Size = data.Length };
        // The host's copy comes back into a local folder, and the last progress entry is a
        // completed download of exactly its size.
        Assert.True(await manager.DownloadFromRemoteAsync([entry], got, null));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(got, "b.bin")));
        var last = progress.Last();
        Assert.Equal((PcTransferDirection.DownloadFromRemote, PcTransferState.Completed, (long)data.Length), (last.Direction, last.State, last.TransferredBytes));
    }

    [Fact]
    public async Task TransferManager_EndsABatchThatIsDisposed_AFolderTheHostCannotList_AndADownloadWhoseSessionDrops()
    {
        using var session = await ConnectAsync();
        var file = Path.Combine(_dir, "big.bin");
        // 32 MB of zeros keeps the transfers below running long enough to be interrupted.
        File.WriteAllBytes(file, new byte[32_000_000]);

        var first = new PcDragDropTransferManager(session);
        // Disposing the manager on its first Preparing event must make the upload end with false.
        first.ProgressChanged += p => { if (p.State == PcTransferState.Preparing) first.Dispose(); };
        Assert.False(await first.UploadToRemoteAsync([file], _host.FileTransferDirectory, null));

        using var manager = new PcDragDropTransferManager(session);
        var progress = new ConcurrentQueue<PcTransferProgress>();
        manager.ProgressChanged += progress.Enqueue;
        var got = Path.Combine(_dir, "got");
        var gone = new DragSourceEntryDto { Name = "Gone", FullPath = Path.Combine(_dir, "gone"), IsDir = true };
        Assert.False(await manager.DownloadFromRemoteAsync([gone], got, null));
        // A folder the host cannot list ends the batch as Failed, carrying the host's
        // missing-folder message.
        Assert.Equal((PcTransferState.Failed, "远程目录不存在"), (progress.Last().State, progress.Last().ErrorMessage));

        // This handler is added to the same manager, next to the progress recorder. It cuts the
        // session on a Transferring event while the session is still authenticated.
        manager.ProgressChanged += p => { if (p.State == PcTransferState.Transferring && session.IsAuthenticated) session.Disconnect(); };
        var entry = new DragSourceEntryDto { Name = "big.bin", FullPath = file, IsDir = false, Size = 32_000_000 };
        // The 10 s WaitAsync turns a hung download into a test failure instead of a stalled run.
        Assert.False(await manager.DownloadFromRemoteAsync([entry], got, null).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(PcTransferState.Failed, progress.Last().State);
    }

    [Fact]
    public async Task QuickPower_ReturnsTheHostsRefusal()
    {
        // Wrong PIN and an action the host does not know: nothing can be shut down.
        var resp = await PcPeerConnector.SendQuickPowerAsync(_peer, _viewer, "NO_SUCH_ACTION", 30, pin: "000000");
        // The answer is the PIN error, so the host rejects the wrong PIN before it looks at the
        // action.
        Assert.Equal((false, "PIN_REQUIRED"), (resp.Ok, resp.ErrorCode));
    }

    [Fact]
    public async Task Discovery_ListsTheHostThatALanResponderAnnounces_ButNotItself()
    {
        // Needs a LAN interface in the test namespace (the README's test command adds one).
        using var responder = new LanDiscoveryResponder(_host, _capture, _ => { });
        // A responder running with the viewer's own settings answers too, so the list must leave
        // out the viewer's device id.
        using var own = new LanDiscoveryResponder(_viewer, _capture, _ => { });
        responder.Start();
        own.Start();
        using var discovery = new PcPeerDiscoveryService(_viewer);
        var found = new TaskCompletionSource<IReadOnlyList<RemotePeerInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only a list that already contains the host completes the wait.
        discovery.PeersUpdated += list => { if (list.Any(p => p.DeviceId == _host.DeviceId)) found.TrySetResult(list); };
        discovery.Start();

        var peers = await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var peer = peers.Single(p => p.DeviceId == _host.DeviceId);
        Assert.True(peer.IsLanVisible);
        Assert.NotEmpty(peer.LanEndpoints);
        // Every announced endpoint carries the host's TCP port.
        Assert.All(peer.LanEndpoints, ep => Assert.EndsWith($":{_host.TcpPort}", ep));
        Assert.DoesNotContain(peers, p => p.DeviceId == _viewer.DeviceId);
    }

    [Theory]
    [InlineData("192.168.1.5:21118", true)]
    [InlineData("[2001:db8::1]:443", true)]
    [InlineData("2001:db8::1:443", false)]
    [InlineData("mypc:21118", false)]
    [InlineData("192.168.1.5", false)]
    public void TryParseEndpoint_TakesV4AndBracketedV6WithAPort(string text, bool ok)
    {
        // Accepted: IPv4 with a port, and bracketed IPv6 with a port. Refused: unbracketed IPv6, a
        // host name, and an address with no port.
        Assert.Equal(ok, PcPeerDiscoveryService.TryParseEndpoint(text, out _, out _));
    }

    [Fact]
    public async Task Punch_BothRolesFindEachOther_TheClientBySprayingAroundTheHostPortDelta()
    {
        using var c = BindUdp();
        using var h = BindUdp();
        var clientEp = (IPEndPoint)c.LocalEndPoint!;
        var hostEp = (IPEndPoint)h.LocalEndPoint!;
        // The client only knows a mapping 3 ports below the host's real one (symmetric NAT, delta 3).
        var options = new UdpPunchOptions(ClientIsSymmetric: false, HostIsSymmetric: true, HostPortDelta: 3, PreferredV4Egress: null,
            SprayParallel: 8, SprayTotalBudgetMs: 2000, ClientPortDelta: 0);
        // The client aims 3 ports below the host's socket, so only spraying nearby ports can reach
        // it. Both sides use the same token.
        var client = UdpP2pPuncher.PunchAsync([c], [new IPEndPoint(IPAddress.Loopback, hostEp.Port - 3)], "tok", false, options, 3000, default);
        // The host side targets the client's real endpoint, with isHost set.
        var host = UdpP2pPuncher.PunchAsync([h], [clientEp], "tok", false, options, 3000, default, isHost: true);

        // Both tasks run at once. Each must end with the other socket's real endpoint, and a null
        // result fails the assert.
        Assert.Equal(hostEp, (await client)?.RemoteEndPoint);
        Assert.Equal(clientEp, (await host)?.RemoteEndPoint);
    }
}
