/*
 * Integration tests of the viewer, the host and the cloud server, all running together in this
 * process. CloudFixture is built once for the whole class and is reused by every test. The tests
 * cover reaching the host by device id over relay and over UDP punching, the cloud peer list, a
 * STUN probe, account login, and the OTA manifest and installer download. The extern alias lets
 * the cloud server's CloudServerHost be named next to the core types.
 */
extern alias cloud;

using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using CyviVia.Core.Capture;
using CyviVia.Core.Client;
using CyviVia.Core.Network;
using CyviVia.Core.SystemUtils;
using Xunit;
using static CyviVia.Tests.TestNet;
using CloudServerHost = cloud::CyviVia.CloudServer.CloudServerHost;

namespace CyviVia.Tests;

/// <summary>
/// The cloud stand-in on 127.0.0.1 (free ports), and a host (RemoteHostServer, PIN required, account "alice")
/// kept present there by RelayAgentClient. Its LAN listener is not started, so only the cloud routes reach it.
/// Viewer settings point at the same stand-in.
/// </summary>
public sealed class CloudFixture : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the value from before the
    /// redirect below. Dispose puts it back.
    /// </summary>
    private readonly string _savedSettingsDir = HostSettings.SettingsDirectory;
    public string Dir { get; } = Directory.CreateTempSubdirectory("cyvivia-cloud-").FullName;
    public CloudServerHost Server { get; }
    public HostSettings Host { get; }
    public HostSettings Viewer { get; }
    public ConcurrentQueue<string> HostLog { get; } = new();
    private readonly ScreenCaptureEngine _capture = new();
    private readonly RemoteHostServer _hostServer;
    private readonly RelayAgentClient _agent;

    public CloudFixture()
    {
        // Redirected before any settings object or server is created.
        HostSettings.SettingsDirectory = Dir;
        Directory.CreateDirectory(Path.Combine(Dir, "ota"));
        // The tests read the server's actual ports back from Server.Port and Server.StunPort
        // instead of choosing them here.
        Server = new CloudServerHost(0, 0, Path.Combine(Dir, "ota"), IPAddress.Loopback);
        Server.Start();
        // Written as a local function so that Host and Viewer each get their own RelaySettings
        // object, pointing at the same server with the same key.
        RelaySettings Relay() => new() { ServerHost = "127.0.0.1", ServerPort = Server.Port, SecretKey = "k" };
        Host = new HostSettings
        {
            TcpPort = FreePort(), DiscoveryPort = FreePort(), RequirePin = true, EnableAudio = false, AllowClipboardSync = false,
            AccountUsername = "Alice", Relay = Relay(), UpdateUrl = $"http://127.0.0.1:{Server.Port}/ota/latest.json"
        };
        Viewer = new HostSettings { DiscoveryPort = FreePort(), AccountUsername = "alice", Relay = Relay() };
        _hostServer = new RemoteHostServer(Host, _capture);
        _hostServer.LogMessage += HostLog.Enqueue;
        _agent = new RelayAgentClient(Host, _capture, _hostServer, HostLog.Enqueue);
        _agent.Restart();
        // SpinUntil gives up after 10 s without throwing. The fixture is therefore built even if
        // the agent never connects, and the tests' own timeouts then report the problem.
        SpinWait.SpinUntil(() => _agent.IsConnected, 10000);
    }

    public void Dispose()
    {
        // Torn down in reverse order of construction. The cloud server, which the agent talks to,
        // is closed last and waited on synchronously.
        _agent.Dispose();
        _hostServer.Dispose();
        _capture.Dispose();
        Server.DisposeAsync().AsTask().Wait();
        HostSettings.SettingsDirectory = _savedSettingsDir;
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>
/// Shares the HostSettings collection, so it never runs alongside other tests that move the
/// process-wide settings directory.
/// </summary>
[Collection("HostSettings")]
public sealed class CloudTests(CloudFixture f) : IClassFixture<CloudFixture>
{
    [Theory]
    [InlineData(true, "(Cloud-Relay)")]
    [InlineData(false, "(P2P-UDP-IPv4)")]
    public async Task ViewerReachesHostByDeviceId_AndGetsPinChallenge(bool forceRelayOnly, string hostSees)
    {
        // The queue belongs to the shared fixture, so it is emptied first to let the check below
        // see only this run's lines.
        f.HostLog.Clear();
        var peer = new RemotePeerInfo { DeviceId = f.Host.DeviceId, IsCloudOnline = true };
        using var session = new PcRemoteClientSession(peer, f.Viewer, new PcClientConnectOptions("jpeg", 640, 10, 1000, AudioEnabled: false, ForceRelayOnly: forceRelayOnly));
        // Continuations run asynchronously so that the awaiting test does not resume on the
        // session's event thread.
        var challenge = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.PinRequired += (_, deviceId, _) => challenge.TrySetResult(deviceId);
        // A disconnect fails the wait at once with its reason, instead of letting the 20 s timeout
        // run out.
        session.Disconnected += reason => challenge.TrySetException(new Exception(reason));
        session.Start();

        // The host requires a PIN, so a challenge naming the host's device id proves the route
        // worked. The log line then shows which route the host saw.
        Assert.Equal(f.Host.DeviceId, await challenge.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Contains(f.HostLog, line => line.Contains(hostSees));
    }

    [Fact]
    public async Task HostAppearsInViewersCloudPeerList()
    {
        using var discovery = new PcPeerDiscoveryService(f.Viewer);
        var seen = new TaskCompletionSource<RemotePeerInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        discovery.PeersUpdated += peers =>
        {
            // Peer lists may arrive several times. Only the first one that contains the host
            // completes the task.
            if (peers.FirstOrDefault(p => p.DeviceId == f.Host.DeviceId) is { } p) seen.TrySetResult(p);
        };
        discovery.Start();

        var peer = await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(peer.IsCloudOnline);
        // The host is cloud-online but not LAN-visible, so only the cloud could have listed it.
        Assert.False(peer.IsLanVisible);
        Assert.True(peer.RequiresPin);
        // Host and viewer run on this same machine, so the reported host name is the machine name.
        Assert.Equal(Environment.MachineName, peer.HostName);
    }

    [Fact]
    public async Task StunProbe_MapsThisMachinesAddress()
    {
        using var socket = BindUdp();

        // Over loopback there is no NAT, so the mapped address the server reports must equal the
        // socket's own endpoint.
        var probe = await StunClient.ProbeNatMappingAsync(socket, [$"127.0.0.1:{f.Server.StunPort}"]);

        Assert.Equal(socket.LocalEndPoint, probe.PrimaryMapped);
    }

    [Fact]
    public async Task AccountLogin_IsAnsweredByTheServer()
    {
        // The spaces around the name are expected to be trimmed, giving "Bob".
        var r = await AccountAuthClient.LoginAsync(f.Viewer, " Bob ");

        Assert.True(r.Ok);
        Assert.Equal("Bob", r.Username);
        Assert.Equal("登录成功", r.Message); // the offline fallback answers Ok with another message
    }

    [Fact]
    public async Task Ota_ChecksDownloadsAndVerifiesTheInstaller()
    {
        // 200 000 random bytes stand for an installer. The manifest points at it in the fixture's
        // ota folder and gives its SHA-256 in hex.
        var installer = RandomNumberGenerator.GetBytes(200_000);
        var name = "CyviViaHost-Setup-99.0.0.exe";
        File.WriteAllBytes(Path.Combine(f.Dir, "ota", name), installer);
        void WriteManifest(string sha) => File.WriteAllText(Path.Combine(f.Dir, "ota", "latest.json"), JsonSerializer.Serialize(new
        {
            version = "99.0.0", changelog = "new",
            pc = new { url = $"http://127.0.0.1:{f.Server.Port}/ota/{name}", filename = name, sha256 = sha, size = installer.Length }
        }));
        WriteManifest(Convert.ToHexString(SHA256.HashData(installer)));

        // 6.14.0 checked against the manifest's 99.0.0 counts as an update, and the download must
        // return a file with exactly these bytes.
        var check = await OtaUpdateService.CheckForUpdateAsync("6.14.0", f.Host.UpdateUrl);
        Assert.True(check.HasUpdate, check.ErrorMessage);
        var path = await OtaUpdateService.DownloadPcInstallerAsync(check.Manifest!.Pc!);
        Assert.Equal(installer, File.ReadAllBytes(path));

        // The manifest is rewritten with a hash that does not match the file, so a fresh check
        // followed by a download must throw.
        WriteManifest(new string('0', 64));
        var tampered = await OtaUpdateService.CheckForUpdateAsync("6.14.0", f.Host.UpdateUrl);
        await Assert.ThrowsAsync<InvalidOperationException>(() => OtaUpdateService.DownloadPcInstallerAsync(tampered.Manifest!.Pc!));
        File.Delete(path);
    }

    [Fact]
    public async Task Ota_FindsNewerVersionWithPendingNotes_AndEqualVersionIsNoUpdate()
    {
        File.WriteAllText(Path.Combine(f.Dir, "ota", "latest.json"), """
            {"version":"6.14.0","releasedAt":"2026-12-14T09:40:00+08:00","changelog":"latest",
             "history":[{"version":"6.14.0","releasedAt":"2026-12-14T09:40:00+08:00","changelog":"new encoder"},
                        {"version":"6.13.1","releasedAt":"2026-12-13T14:00:00+08:00","changelog":"fix audio"},
                        {"version":"6.12.0","releasedAt":"2026-12-01T10:00:00+08:00","changelog":"old"}],
             "pc":{"url":"http://127.0.0.1/setup.exe","filename":"CyviViaHost-Setup-6.14.0.exe","size":1048576}}
            """);

        // From 6.13.0 the notes take the two newer history entries, newest first, each headed by
        // its version and day, and leave out 6.12.0.
        var r = await OtaUpdateService.CheckForUpdateAsync("6.13.0", f.Host.UpdateUrl);
        Assert.True(r.HasUpdate, r.ErrorMessage);
        Assert.Equal(1048576, r.Manifest!.Pc!.Size);
        var text = OtaUpdateService.BuildCumulativeChangelogText("6.13.0", r.Manifest);
        // ReplaceLineEndings makes the comparison independent of the platform's newline.
        Assert.Equal("【v6.14.0 · 2026-12-14】\nnew encoder\n\n【v6.13.1 · 2026-12-13】\nfix audio", text.ReplaceLineEndings("\n"));

        // An equal version gives no update and no error message.
        var same = await OtaUpdateService.CheckForUpdateAsync("6.14.0", f.Host.UpdateUrl);
        Assert.False(same.HasUpdate);
        Assert.Null(same.ErrorMessage);
    }
}
