namespace CyviVia.Core.SystemUtils;

/// <summary>被控端对外报告的版本号：与 OTA 检查比较的是同一个值。</summary>
public static class UpdateChecker
{
    public static string CurrentVersion { get; } = OtaUpdateService.GetCurrentAppVersion();
}
