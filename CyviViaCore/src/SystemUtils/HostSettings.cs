/*
 * Host and viewer settings, kept as one JSON file in SettingsDirectory so the background agent
 * (possibly LocalSystem) and the UI share it: each Save writes the whole file, and the agent
 * reloads it when the UI asks. The assist code lives only in memory. The auto-unlock password is
 * stored DPAPI-protected (machine scope, so both the agent and the UI can read it).
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyviVia.Core.SystemUtils;

/// <summary>云端信令 / 中继 / 账号服务地址。</summary>
public sealed class RelaySettings
{
    public bool Enabled { get; set; } = true;
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 18443;
    public string SecretKey { get; set; } = "YOUR_RELAY_SECRET";
}

/// <summary>
/// Settable properties are written to JSON by Save. Members marked JsonIgnore are computed or held
/// only in memory and are never persisted or reloaded.
/// </summary>
public sealed class HostSettings
{
    /// <summary>
    /// Static, so Save calls on any instance in this process are serialised; writes from another
    /// process are not covered.
    /// </summary>
    private static readonly object SaveLock = new();
    /// <summary>
    /// Case-insensitive matching lets a file with differently cased keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The same entropy must be passed to both Protect and Unprotect; changing it makes stored
    /// passwords undecryptable.
    /// </summary>
    private static readonly byte[] UnlockEntropy = Encoding.UTF8.GetBytes("CyviVia.AutoUnlock");

    /// <summary>设置文件与审计日志所在目录（默认 %ProgramData%\CyviVia）。</summary>
    public static string SettingsDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyviVia");

    /// <summary>
    /// Computed on each use, so assigning SettingsDirectory before LoadOrCreate or Save redirects
    /// both the read and the write.
    /// </summary>
    private static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

    // ── 身份与端口 ──
    /// <summary>9 位设备码，显示为 "123-456-789"。</summary>
    public string DeviceId { get; set; } = GenerateDeviceId();
    public int TcpPort { get; set; } = 21118;
    public int DiscoveryPort { get; set; } = 21119;

    // ── 连接密码 / 临时协助 ──
    public bool RequirePin { get; set; } = true;
    /// <summary>
    /// Property initialisers also run during deserialisation. A file lacking DeviceId or Pin
    /// therefore loads with freshly generated values, which persist only after the next Save.
    /// </summary>
    public string Pin { get; set; } = GeneratePin();
    public bool AllowAssist { get; set; } = true;
    /// <summary>
    /// An empty code never validates, because ValidateAssistCode rejects empty input.
    /// </summary>
    [JsonIgnore] public string AssistCode { get; private set; } = "";
    [JsonIgnore] public DateTime AssistCodeExpiresUtc { get; private set; } = DateTime.MinValue;

    // ── 推流 / 行为 ──
    public bool EnableAudio { get; set; } = true;
    public bool PreferHardwareOrH264 { get; set; } = true;
    public int DefaultMaxWidth { get; set; } = 1920;
    public int DefaultFps { get; set; } = 60;
    public int DefaultBitrateKbps { get; set; } = 20000;
    public bool AllowClipboardSync { get; set; } = true;
    public bool AllowMultiMonitorFeed { get; set; } = true;
    public List<int> DisabledDisplayIds { get; set; } = new();
    public string FileTransferDirectory { get; set; } = "";
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool PreventSleep { get; set; }
    public bool BringToForegroundOnRemoteConnect { get; set; } = true;

    // ── 锁屏自动解锁（DPAPI 密文，Base64）──
    public bool AutoUnlockEnabled { get; set; }
    public string? AutoUnlockPasswordProtected { get; set; }
    [JsonIgnore] public bool HasAutoUnlockPassword => !string.IsNullOrEmpty(AutoUnlockPasswordProtected);

    // ── 账号 / 云端 ──
    public string AccountUsername { get; set; } = "";
    public string AccountPassword { get; set; } = "";
    public bool LanOnlyMode { get; set; }
    public RelaySettings Relay { get; set; } = new();
    /// <summary>OTA 清单地址；为空时用 OtaUpdateService.DefaultManifestUrl。</summary>
    public string? UpdateUrl { get; set; }

    [JsonIgnore] public bool IsAccountLoggedIn => !string.IsNullOrWhiteSpace(AccountUsername);
    /// <summary>账号比较键：去空白、小写。</summary>
    [JsonIgnore] public string AccountKey => (AccountUsername ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Returns the stored settings when the file parses to a non-null object. A missing, unreadable
    /// or malformed file yields new defaults, which are saved best-effort so the generated DeviceId
    /// and Pin stay stable on the next load.
    /// </summary>
    public static HostSettings LoadOrCreate()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var s = JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(SettingsFilePath), JsonOpts);
                if (s != null)
                {
                    // An explicit JSON null would override the initialisers and leave null
                    // references, so these are restored here.
                    s.Relay ??= new RelaySettings();
                    s.DisabledDisplayIds ??= new List<int>();
                    return s;
                }
            }
        }
        catch { /* 文件损坏：按新建处理 */ }

        var created = new HostSettings();
        // Save errors, such as no write access, are ignored; the caller still receives usable
        // in-memory defaults.
        try { created.Save(); } catch { }
        return created;
    }

    public void Save()
    {
        lock (SaveLock)
        {
            // Access rules are added only when this call creates the directory; an existing
            // directory keeps its current permissions.
            if (!Directory.Exists(SettingsDirectory))
            {
                var dir = Directory.CreateDirectory(SettingsDirectory);
                // Agent (LocalSystem) 创建的目录需让普通用户进程（界面）也能改写设置文件
                try
                {
                    var sec = dir.GetAccessControl();
                    // Grants the built-in Users group Modify rights, inherited by subfolders and
                    // files.
                    sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    dir.SetAccessControl(sec);
                }
                catch { }
            }
            // 先写临时文件再替换，另一进程读取时不会读到半截 JSON
            var tmp = SettingsFilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
            // Write or move errors propagate to the caller here, unlike the call inside
            // LoadOrCreate.
            File.Move(tmp, SettingsFilePath, overwrite: true);
        }
    }

    /// <summary>
    /// Uniform over 0–999999 and zero-padded to six digits, so 42 becomes "000042".
    /// </summary>
    public static string GeneratePin() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    private static string GenerateDeviceId()
    {
        // The range 100,000,000–999,999,999 always gives nine digits with no leading zero, so
        // 123456789 becomes "123-456-789".
        var d = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
        return $"{d[..3]}-{d[3..6]}-{d[6..]}";
    }

    /// <summary>PIN 挑战应答：hex(SHA-256(nonce + ":" + pin))，主机与控制端共用。</summary>
    public static string ComputePinProof(string nonce, string pin)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((nonce ?? "") + ":" + (pin ?? "")))).ToLowerInvariant();

    // ── 临时协助码（6 位，仅内存）──
    public void RefreshAssistCode(int minutes = 10)
    {
        // Each refresh replaces the previous code, which stops validating immediately.
        AssistCode = GeneratePin();
        AssistCodeExpiresUtc = DateTime.UtcNow.AddMinutes(minutes);
    }

    /// <summary>界面从 Agent 快照同步当前协助码。</summary>
    public void SyncAssistCode(string code, DateTime expiresUtc)
    {
        AssistCode = code ?? "";
        // Stored as UTC so the comparison in ValidateAssistCode is consistent; a value of
        // Unspecified kind is treated as local time by ToUniversalTime.
        AssistCodeExpiresUtc = expiresUtc.ToUniversalTime();
    }

    public bool ValidateAssistCode(string? code)
    {
        // Spaces and dashes are stripped, so "123 456" or "123-456" matches 123456. The expiry
        // check is inclusive and the comparison is ordinal.
        var c = (code ?? "").Replace(" ", "").Replace("-", "").Trim();
        return c.Length > 0 && DateTime.UtcNow <= AssistCodeExpiresUtc && string.Equals(c, AssistCode, StringComparison.Ordinal);
    }

    // ── 自动解锁密码 ──
    /// <summary>null/空串清除；DPAPI 不可用（如非 Windows）时返回 false 且不保存明文。</summary>
    public bool SetAutoUnlockPassword(string? password)
    {
        // Only the in-memory value changes; Save must follow for the change to persist.
        if (string.IsNullOrEmpty(password))
        {
            AutoUnlockPasswordProtected = null;
            return true;
        }
        try
        {
            // On failure the previously stored protected value is left unchanged.
            AutoUnlockPasswordProtected = Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(password)));
            return true;
        }
        catch { return false; }
    }

    public string? GetAutoUnlockPassword()
    {
        if (!HasAutoUnlockPassword) return null;
        // Returns null when decryption fails, for example on invalid Base64 or a blob protected on
        // another machine or with other entropy.
        try { return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(AutoUnlockPasswordProtected!))); }
        catch { return null; }
    }

    private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, UnlockEntropy, DataProtectionScope.LocalMachine);
    private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, UnlockEntropy, DataProtectionScope.LocalMachine);
}
