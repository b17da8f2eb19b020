/*
 * Fetches a JSON update manifest over HTTP, checks whether its version is newer than the running
 * app, and turns its release history into a newest-first changelog text. Versions are compared by
 * dropping a leading v and any -prerelease or +build suffix, then comparing the dot-separated
 * integers. CheckForUpdateAsync returns the manifest, whose Pc artifact is then passed to
 * DownloadPcInstallerAsync. That method streams the installer into a temp folder, checks its
 * SHA-256 when one is given, and returns the path that LaunchInstaller runs. All requests share
 * one static HttpClient.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyviVia.Core.SystemUtils;

/// <summary>OTA 更新清单拉取、语义化版本比较与安装包下载。</summary>
public static class OtaUpdateService
{
    // 静态共享 HttpClient:所有 OTA 请求复用底层 socket + 连接池,避免每次新建/销毁。
    // 下载大安装包需要更长超时,manifest 请求通过 per-request CTS 控制更短超时。
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        // 连接池中的连接最长存活 2 分钟
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(8)
    })
    {
        // This client-wide limit caps every request; the manifest check also sets its own
        // 10-second linked cancellation, and whichever fires first ends that request.
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Case-insensitive matching lets keys such as "version" or "Version" bind to the DTO
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>默认更新清单 URL（可被控制端 UpdateUrl 覆盖）。</summary>
    public static string DefaultManifestUrl =>
        "http://203.0.113.10:18443/ota/latest.json";

    /// <summary>从程序集 InformationalVersion 读取语义版本（优先 SemVer，其次 M.m.b）。</summary>
    public static string GetCurrentAppVersion(Assembly? entryAssembly = null)
    {
        // An explicit assembly wins; otherwise the entry assembly is used, and if that is null,
        // the assembly that contains this code.
        var asm = entryAssembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // 剥掉 +sha 之类的构建元数据
            var plus = info.IndexOf('+');
            // Example: "v6.4.1+abc123" becomes "6.4.1". A "-beta" suffix is kept here and is
            // dropped only when versions are compared.
            var core = (plus >= 0 ? info[..plus] : info).Trim().TrimStart('v', 'V');
            if (!string.IsNullOrWhiteSpace(core))
                return core;
        }

        var v = asm.GetName().Version;
        // Build is -1 when the assembly version has only two parts, so Math.Max turns "6.4" into
        // "6.4.0"; with no Version at all, the fixed "6.3.0" is returned.
        return v == null ? "6.3.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    public static bool IsNewerVersion(string remoteVersion, string currentVersion)
    {
        // A blank remote version never counts as newer; a null current version is treated as
        // 0.0.0.
        if (string.IsNullOrWhiteSpace(remoteVersion))
            return false;
        return CompareVersions(remoteVersion, currentVersion ?? "0.0.0") > 0;
    }

    public static int CompareVersions(string a, string b)
    {
        var pa = ParseVersionParts(a ?? "0.0.0");
        var pb = ParseVersionParts(b ?? "0.0.0");
        // The shorter array is padded with zeros, so "6.3" equals "6.3.0" and "6.3.1" is greater
        // than "6.3"; the first part that differs decides the result.
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            var va = i < pa.Length ? pa[i] : 0;
            var vb = i < pb.Length ? pb[i] : 0;
            if (va != vb)
                return va.CompareTo(vb);
        }

        return 0;
    }

    /// <summary>
    /// 收集本地版本之后的所有版本条目,按版本号从新到旧排序。
    /// </summary>
    public static List<OtaReleaseNoteDto> GetPendingReleaseNotes(string currentVersion, OtaManifestDto manifest)
    {
        // 同一版本只保留第一次出现的条目
        var byVersion = new Dictionary<string, OtaReleaseNoteDto>(StringComparer.OrdinalIgnoreCase);

        // 先历史条目
        if (manifest.History != null)
        {
            // An entry is kept only if it is newer than currentVersion and not newer than
            // manifest.Version; when a version string repeats, its first entry wins. Keys are the
            // trimmed strings, so "6.4" and "6.4.0" stay separate entries.
            foreach (var note in manifest.History)
            {
                if (note == null || string.IsNullOrWhiteSpace(note.Version)) continue;
                var ver = note.Version.Trim().TrimStart('v', 'V');
                if (!IsNewerVersion(ver, currentVersion)) continue;

                // 如果清单中有 manifest.Version,就截断到 manifest.Version 为止
                if (!string.IsNullOrWhiteSpace(manifest.Version) &&
                    CompareVersions(ver, manifest.Version) > 0)
                    continue;

                if (byVersion.ContainsKey(ver))
                    continue;
                byVersion[ver] = new OtaReleaseNoteDto
                {
                    Version    = ver,
                    ReleasedAt = note.ReleasedAt ?? "",
                    Changelog  = (note.Changelog ?? "").Trim()
                };
            }
        }

        // 再把 latest 兜底(防止 history 里没覆盖到)
        var latestVer = (manifest.Version ?? "").Trim().TrimStart('v', 'V');
        // The manifest's own version, date and changelog become an entry when that version is
        // newer and history did not already supply it.
        if (!string.IsNullOrWhiteSpace(latestVer) &&
            IsNewerVersion(latestVer, currentVersion) &&
            !byVersion.ContainsKey(latestVer))
        {
            byVersion[latestVer] = new OtaReleaseNoteDto
            {
                Version    = latestVer,
                ReleasedAt = manifest.ReleasedAt ?? "",
                Changelog  = (manifest.Changelog ?? "").Trim()
            };
        }

        // 没有任何匹配版本时,兜底用 latest 单条
        if (byVersion.Count == 0 && !string.IsNullOrWhiteSpace(manifest.Changelog))
        {
            // When nothing is newer but a changelog exists, it still returns this one entry, keyed
            // by latestVer, which is empty if manifest.Version was blank.
            byVersion[latestVer] = new OtaReleaseNoteDto
            {
                Version    = latestVer,
                ReleasedAt = manifest.ReleasedAt ?? "",
                Changelog  = manifest.Changelog.Trim()
            };
        }

        var list = byVersion.Values.ToList();
        // 按版本号倒序(最新在前)
        list.Sort((x, y) => CompareVersions(y.Version, x.Version));
        return list;
    }

    /// <summary>把本地版本之后的所有新版本 changelog 拼接成一段多行文本,按版本从新到旧。</summary>
    public static string BuildCumulativeChangelogText(string currentVersion, OtaManifestDto manifest)
    {
        var notes = GetPendingReleaseNotes(currentVersion, manifest);
        // An empty list from GetPendingReleaseNotes gives the generic fixed message instead of an
        // empty string.
        if (notes.Count == 0)
            return "包含最新画质/帧率优化与功能改进，建议立即更新。";

        var sb = new StringBuilder();
        for (var i = 0; i < notes.Count; i++)
        {
            var n = notes[i];
            // Two line breaks leave a blank line between version blocks.
            if (i > 0) sb.AppendLine().AppendLine();
            // 每条版本单独一段,标题行带版本号和发布日期(只保留 YYYY-MM-DD,省去时分秒)
            var prefix = FormatShortDate(n.ReleasedAt);
            if (!string.IsNullOrWhiteSpace(n.Version))
            {
                // For version "6.4.1" with a parseable date, the header reads 【v6.4.1 ·
                // yyyy-MM-dd】; with no usable date, the part after the dot is left out.
                sb.Append($"【v{n.Version}");
                if (!string.IsNullOrEmpty(prefix)) sb.Append($" · {prefix}");
                sb.AppendLine("】");
            }

            // A version whose changelog is blank gets a generic one-line placeholder.
            sb.Append(string.IsNullOrWhiteSpace(n.Changelog) ? "性能优化与体验升级。" : n.Changelog);
        }
        return sb.ToString();
    }

    /// <summary>把任意 ISO-8601 时间串压成 yyyy-MM-dd;无法解析时返回空串。</summary>
    public static string FormatShortDate(string? isoTimestamp)
    {
        // Only the dashes at index 4 and 7 are checked, and the first ten characters are returned
        // unchanged; anything else gives "".
        if (string.IsNullOrWhiteSpace(isoTimestamp)) return "";
        var s = isoTimestamp.Trim();
        // yyyy-MM-ddTHH:mm:sszzz 形式,前 10 个字符就是日期
        if (s.Length >= 10 && s[4] == '-' && s[7] == '-')
            return s[..10];
        return "";
    }

    private static int[] ParseVersionParts(string raw)
    {
        // Example: "v6.4.0-beta.2" becomes "6.4.0" and then [6, 4, 0].
        var s = raw.Trim().TrimStart('v', 'V');
        // 剥掉 -prerelease / +build,只比核心数字段
        var dash = s.IndexOfAny(new[] { '-', '+' });
        if (dash >= 0)
            s = s[..dash];
        // RemoveEmptyEntries makes "6..4" read as [6, 4]; an empty string gives an empty array,
        // which compares equal to 0.0.0.
        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var ints = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // TryParse sets the value to 0 on failure, so "6.x.1" parses as [6, 0, 1] rather than
            // throwing.
            _ = int.TryParse(parts[i], out ints[i]);
        }

        return ints;
    }

    public static async Task<OtaCheckResult> CheckForUpdateAsync(
        string currentVersion,
        string? manifestUrl = null,
        CancellationToken ct = default)
    {
        // A blank or null URL falls back to DefaultManifestUrl.
        var url = string.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl.Trim();

        try
        {
            // 单次请求 10 秒超时
            using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caller cancellation and the 10-second limit both cancel this token and end up in the
            // OperationCanceledException handler below.
            reqCts.CancelAfter(TimeSpan.FromSeconds(10));

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // 强制 no-cache,防止反代缓存 latest.json 把过期清单吐给客户端
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            // ResponseContentRead buffers the whole body before returning, so the read below does
            // not wait on the network again.
            using var resp = await SharedHttp.SendAsync(req, HttpCompletionOption.ResponseContentRead, reqCts.Token)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return new OtaCheckResult(false, currentVersion, null, $"服务器返回 HTTP {(int)resp.StatusCode}");
            }

            var json = await resp.Content.ReadAsStringAsync(reqCts.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<OtaManifestDto>(json, JsonOpts);
            // A manifest is rejected unless it has a version and a Pc entry with a URL; failures
            // come back as results rather than exceptions.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Pc == null ||
                string.IsNullOrWhiteSpace(manifest.Pc.Url))
            {
                return new OtaCheckResult(false, currentVersion, null, "更新清单格式无效");
            }

            var updateAvailable = IsNewerVersion(manifest.Version, currentVersion);

            return new OtaCheckResult(updateAvailable, currentVersion, manifest, null);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, including one requested by the caller, is reported with the
            // timeout message.
            return new OtaCheckResult(false, currentVersion, null, "连接更新服务器超时");
        }
        catch (Exception ex)
        {
            return new OtaCheckResult(false, currentVersion, null, ex.Message);
        }
    }

    /// <summary>流式下载安装包，带回调进度。</summary>
        public static async Task<string> DownloadPcInstallerAsync(
            OtaArtifactInfo artifact,
            IProgress<OtaDownloadProgress>? progress = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(artifact.Url))
                throw new InvalidOperationException("安装包下载地址为空");

            // GetFileName keeps only the last path segment of the manifest filename, so the file
            // lands directly in the CyviViaUpdate temp folder.
            var safeName = Path.GetFileName(string.IsNullOrWhiteSpace(artifact.Filename) ? "CyviViaHost-Setup-Latest.exe" : artifact.Filename);
            var dir = Path.Combine(Path.GetTempPath(), "CyviViaUpdate");
            Directory.CreateDirectory(dir);

            // 启动下载前清理历史安装包(CyviViaHost-Setup-* 旧文件都可删除,只保留当前要下载的目标)
            try
            {
                // Other installers matching the name pattern are removed; a locked file or a
                // failed listing is ignored so the download still proceeds.
                foreach (var old in Directory.GetFiles(dir, "CyviViaHost-Setup-*.exe"))
                {
                    if (!string.Equals(Path.GetFileName(old), safeName, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(old); } catch { /* 可能正在被占用,忽略 */ }
                    }
                }
            }
            catch { /* 目录遍历失败也不影响下载 */ }

            var finalPath = Path.Combine(dir, safeName);
            // Data is written to a .downloading file first, so finalPath holds only a file that
            // finished downloading and passed the hash check.
            var tmpPath = finalPath + ".downloading";
            // 启动下载:先清理遗留的半成品(.downloading 是上次中断留下来的)
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }

            // 已有完整包 + sha 一致 → 直接复用
            if (File.Exists(finalPath) && !string.IsNullOrWhiteSpace(artifact.Sha256) &&
                string.Equals(ComputeSha256Hex(finalPath), artifact.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Reuse needs a manifest hash; a single 100% report with zero speed is sent.
                // Without a hash, the file is downloaded again.
                var fi = new FileInfo(finalPath);
                progress?.Report(new OtaDownloadProgress(fi.Length, fi.Length, 0));
                return finalPath;
            }

            using var resp = await SharedHttp.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            // Content-Length is preferred; the manifest Size is used when the server sends none.
            var total = resp.Content.Headers.ContentLength ?? artifact.Size;
            await using (var netStream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None,
                             bufferSize: 64 * 1024, useAsync: true))
            {
                var buf = new byte[64 * 1024];
                long downloaded = 0;
                var sw = Stopwatch.StartNew();
                long lastReportMs = 0;

                int read;
                while ((read = await netStream.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                    downloaded += read;

                    var now = sw.ElapsedMilliseconds;
                    // Reports go out at most every 80 ms, plus one when downloaded reaches total,
                    // so listeners see the final count.
                    if (now - lastReportMs >= 80 || (total > 0 && downloaded >= total))
                    {
                        lastReportMs = now;
                        // Speed is the average in bytes per second since the start; it reads 0 for
                        // the first 50 ms, when the divisor is too small.
                        var speed = sw.Elapsed.TotalSeconds > 0.05 ? downloaded / sw.Elapsed.TotalSeconds : 0;
                        progress?.Report(new OtaDownloadProgress(downloaded, total, speed));
                    }
                }
            }

            // This runs after the using block has closed the file, so the hash covers fully
            // flushed data.
            if (!string.IsNullOrWhiteSpace(artifact.Sha256))
            {
                var hash = ComputeSha256Hex(tmpPath);
                if (!string.Equals(hash, artifact.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(tmpPath); } catch { /* best effort */ }
                    throw new InvalidOperationException("安装包 SHA-256 校验失败，请重试下载");
                }
            }

            // overwrite replaces an older finalPath, such as one kept without a hash or whose hash
            // did not match.
            File.Move(tmpPath, finalPath, overwrite: true);
            return finalPath;
        }


    /// <summary>拉起安装器静默升级（仍需控制端已由用户点击确认）。</summary>
    public static void LaunchInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
            throw new FileNotFoundException("找不到已下载的安装包", installerPath);

        // The process is started without waiting for it; the switches request an unattended
        // install without an automatic reboot.
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/SILENT /CLOSEAPPLICATIONS /NORESTART /SP-",
            UseShellExecute = true
        });
    }

    public static string ComputeSha256Hex(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hash = sha.ComputeHash(fs);
        // Lowercase hex; both comparisons above ignore case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
