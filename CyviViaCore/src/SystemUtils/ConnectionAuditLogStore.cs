using System.IO;
using System.Text.Json;

namespace CyviVia.Core.SystemUtils;

/// <summary>一条远程连接 / 快传 / 电源指令的审计记录。</summary>
public sealed class ConnectionAuditEntry
{
    public string Id { get; set; } = "";
    public string StartedAtLocal { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string SessionType { get; set; } = "";
    public string RouteMode { get; set; } = "";
    public string RemoteEndpoint { get; set; } = "";
    public string AccountLabel { get; set; } = "";
    public string Result { get; set; } = "";
    public string Detail { get; set; } = "";
    public int DurationSeconds { get; set; }
}

/// <summary>
/// 连接审计日志：与设置文件同目录（HostSettings.SettingsDirectory）的一个 JSON 文件，
/// 后台代理写入、界面读取，两者看到同一份记录。最多保留 500 条。
/// </summary>
public static class ConnectionAuditLogStore
{
    private const int MaxEntries = 500;
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(HostSettings.SettingsDirectory, "connection_audit.json");

    /// <summary>一次性事件（拒绝、快传等）：直接记为最终结果。</summary>
    public static void RecordOneShot(string clientName, string sessionType, string transportName, string endpoint,
        string account, string result, string detail = "", int? durationSeconds = null)
    {
        Append(NewEntry(clientName, sessionType, transportName, endpoint, account, result, detail, durationSeconds ?? 0));
    }

    /// <summary>会话开始：记为“连接中”，返回供 RecordEnd 使用的记录 Id。</summary>
    public static string RecordStart(string clientName, string sessionType, string transportName, string endpoint,
        string account, string permissions)
    {
        var entry = NewEntry(clientName, sessionType, transportName, endpoint, account, "连接中", permissions, 0);
        Append(entry);
        return entry.Id;
    }

    public static void RecordEnd(string id, int durationSec, string result)
    {
        Update(list =>
        {
            var entry = list.FindLast(e => e.Id == id);
            if (entry == null) return false;
            entry.DurationSeconds = Math.Max(0, durationSec);
            entry.Result = result;
            return true;
        });
    }

    /// <summary>最近的记录，新的在前。</summary>
    public static List<ConnectionAuditEntry> LoadRecent(int maxCount)
    {
        lock (Gate)
        {
            var list = Load();
            list.Reverse();
            return list.Take(Math.Max(0, maxCount)).ToList();
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try { File.Delete(FilePath); } catch { }
        }
    }

    public static string FormatDuration(int seconds)
    {
        if (seconds < 60) return $"{Math.Max(0, seconds)}秒";
        if (seconds < 3600) return $"{seconds / 60}分{seconds % 60}秒";
        return $"{seconds / 3600}小时{seconds % 3600 / 60}分";
    }

    private static ConnectionAuditEntry NewEntry(string clientName, string sessionType, string transportName, string endpoint,
        string account, string result, string detail, int durationSeconds) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        StartedAtLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        ClientName = clientName ?? "",
        SessionType = sessionType ?? "",
        RouteMode = transportName ?? "",
        RemoteEndpoint = endpoint ?? "",
        AccountLabel = account ?? "",
        Result = result ?? "",
        Detail = detail ?? "",
        DurationSeconds = durationSeconds
    };

    private static void Append(ConnectionAuditEntry entry) => Update(list =>
    {
        list.Add(entry);
        if (list.Count > MaxEntries) list.RemoveRange(0, list.Count - MaxEntries);
        return true;
    });

    private static void Update(Func<List<ConnectionAuditEntry>, bool> change)
    {
        lock (Gate)
        {
            try
            {
                var list = Load();
                if (!change(list)) return;
                Directory.CreateDirectory(HostSettings.SettingsDirectory);
                // 先写临时文件再替换，读取方不会看到半截文件
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(list));
                File.Move(tmp, FilePath, true);
            }
            catch { }
        }
    }

    private static List<ConnectionAuditEntry> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<ConnectionAuditEntry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }
}
