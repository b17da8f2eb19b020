/*
 * Maps a capture engine's backend and last failure code to display text, with fixed text for a
 * null engine.
 */
namespace CyviVia.Core.Capture;

/// <summary>
/// 把采集引擎的当前后端与最近一次失败码转成给控制端显示的采集方式文字。
/// </summary>
public static class CaptureKindTextMapper
{
    public static string MapForHost(ScreenCaptureEngine? engine)
    {
        if (engine == null) return "未知";
        string kind = engine.ActiveCaptureBackend == "WGC" ? "WGC 用户会话采集" : "DXGI 桌面复制";
        // The code prints as eight hex digits, e.g. -1 gives 0xFFFFFFFF.
        return engine.HadGetResultFail(out int hr) ? $"{kind}（失败 0x{hr:X8}）" : kind;
    }
}
