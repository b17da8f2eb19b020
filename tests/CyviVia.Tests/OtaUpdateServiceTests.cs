using System.Net;
using System.Net.Sockets;
using System.Text;
using CyviVia.Core.SystemUtils;
using Xunit;

namespace CyviVia.Tests;

public class OtaUpdateServiceTests
{
    private const string Manifest = """
        {"version":"6.14.0","releasedAt":"2026-12-14T09:40:00+08:00","changelog":"latest",
         "history":[{"version":"6.14.0","releasedAt":"2026-12-14T09:40:00+08:00","changelog":"new encoder"},
                    {"version":"6.13.1","releasedAt":"2026-12-13T14:00:00+08:00","changelog":"fix audio"},
                    {"version":"6.12.0","releasedAt":"2026-12-01T10:00:00+08:00","changelog":"old"}],
         "pc":{"url":"http://127.0.0.1/setup.exe","filename":"CyviViaHost-Setup-6.14.0.exe","size":1048576}}
        """;

    /// <summary>Serves the manifest on 127.0.0.1 for every request until disposed.</summary>
    private static (TcpListener, string) Serve(string body)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buf = new byte[8192];
                var req = "";
                while (!req.Contains("\r\n\r\n")) req += Encoding.ASCII.GetString(buf, 0, await stream.ReadAsync(buf));
                var payload = Encoding.UTF8.GetBytes(body);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(payload);
            }
        });
        return (listener, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/ota/latest.json");
    }

    [Fact]
    public async Task Check_FindsNewerVersionWithPendingNotes_AndEqualVersionIsNoUpdate()
    {
        var (listener, url) = Serve(Manifest);
        using var _ = listener.Server;

        var r = await OtaUpdateService.CheckForUpdateAsync("6.13.0", url);
        Assert.True(r.HasUpdate, r.ErrorMessage);
        Assert.Equal(1048576, r.Manifest!.Pc!.Size);
        var text = OtaUpdateService.BuildCumulativeChangelogText("6.13.0", r.Manifest);
        Assert.Equal("【v6.14.0 · 2026-12-14】\nnew encoder\n\n【v6.13.1 · 2026-12-13】\nfix audio", text.ReplaceLineEndings("\n"));

        var same = await OtaUpdateService.CheckForUpdateAsync("6.14.0", url);
        Assert.False(same.HasUpdate);
        Assert.Null(same.ErrorMessage);
    }
}
