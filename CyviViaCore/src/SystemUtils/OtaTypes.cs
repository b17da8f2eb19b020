/*
 * OTA manifest (latest.json, read case-insensitively), the check result and download progress.
 */
namespace CyviVia.Core.SystemUtils;

public sealed class OtaManifestDto
{
    /// <summary>
    /// Empty when the manifest omits a version.
    /// </summary>
    public string Version { get; set; } = "";
    public string? ReleasedAt { get; set; }
    public string? Changelog { get; set; }
    public List<OtaReleaseNoteDto>? History { get; set; }
    /// <summary>
    /// Null when the manifest has no such section, so callers must check it before reading Url.
    /// </summary>
    public OtaArtifactInfo? Pc { get; set; }
}

public sealed class OtaReleaseNoteDto
{
    public string Version { get; set; } = "";
    public string? ReleasedAt { get; set; }
    public string? Changelog { get; set; }
}

public sealed class OtaArtifactInfo
{
    public string Url { get; set; } = "";
    public string? Filename { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
}

public sealed record OtaCheckResult(bool HasUpdate, string CurrentVersion, OtaManifestDto? Manifest, string? ErrorMessage);

/// <summary>
/// Percent is clamped, so bytes beyond the announced total show 100. For example, 50 of 200 bytes
/// gives 25.
/// </summary>
public readonly record struct OtaDownloadProgress(long BytesDownloaded, long TotalBytes, double BytesPerSecond)
{
    /// <summary>0–100；总大小未知时为 0。</summary>
    public double Percent => TotalBytes > 0 ? Math.Clamp(BytesDownloaded * 100.0 / TotalBytes, 0, 100) : 0;
}
