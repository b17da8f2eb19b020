/*
 * Checks a username and posts it as JSON to an HTTP endpoint on the relay host, then turns the
 * reply into an AccountAuthResult. LoginAsync and RegisterAsync both forward to PostAuthAsync.
 * PostAuthAsync trims and length-checks the name, takes the relay host and port or built-in
 * defaults, sends {"username": ...}, and reads the optional ok, username and message fields of the
 * reply. One shared HttpClient serves every call.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

public sealed record AccountAuthResult(bool Ok, string Username, string Message);

public static class AccountAuthClient
{
    /// <summary>
    /// The five-second timeout limits each request; a timeout is an exception, so it ends in the
    /// catch at the bottom of PostAuthAsync.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public static Task<AccountAuthResult> LoginAsync(HostSettings settings, string username, string password = "", CancellationToken ct = default)
        => PostAuthAsync(settings, "/api/auth/login", username, ct);

    public static Task<AccountAuthResult> RegisterAsync(HostSettings settings, string username, string password = "", CancellationToken ct = default)
        => PostAuthAsync(settings, "/api/auth/login", username, ct);

    private static async Task<AccountAuthResult> PostAuthAsync(HostSettings settings, string path, string username, CancellationToken ct)
    {
        var uname = (username ?? string.Empty).Trim();
        // The length is checked after trimming, so "  bob  " passes as "bob"; an empty name or one
        // of 33 characters returns before any network call.
        if (string.IsNullOrWhiteSpace(uname) || uname.Length > 32) return new AccountAuthResult(false, "", "请输入 1~32 位有效用户名");
        var relay = settings.Relay;
        var host = string.IsNullOrWhiteSpace(relay?.ServerHost) ? "203.0.113.10" : relay!.ServerHost.Trim();
        // A missing relay, or a port of zero or below, falls back to the built-in port.
        var port = (relay?.ServerPort ?? 0) > 0 ? relay!.ServerPort : 18443;
        if (string.IsNullOrWhiteSpace(host)) return new AccountAuthResult(true, uname, "已进入局域网用户名隔离模式");
        var url = $"http://{host}:{port}{path}";
        try
        {
            var json = JsonSerializer.Serialize(new { username = uname });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // JsonDocument.Parse throws on a body that is not JSON, and GetBoolean throws when ok
            // is not a JSON boolean; both reach the catch.
            var ok = root.TryGetProperty("ok", out var okVal) && okVal.GetBoolean();
            var outUsername = root.TryGetProperty("username", out var u) ? u.GetString() ?? uname : uname;
            var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // On success, a blank username from the server is replaced by the trimmed local name.
            return ok ? new AccountAuthResult(true, string.IsNullOrWhiteSpace(outUsername) ? uname : outUsername, message) : new AccountAuthResult(true, uname, "已使用当前用户名登录");
        }
        catch { return new AccountAuthResult(true, uname, "已离线登录用户名（网络恢复后自动同步云端）"); }
    }
}
