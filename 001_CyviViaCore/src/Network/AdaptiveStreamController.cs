namespace CyviVia.Core.Network;

/// <summary>每次采样的观测指标。</summary>
public readonly record struct AdaptiveStreamMetrics(
    long NowMs,
    double ActualWireFps,
    int ActualWireKbps,
    long LastWriteMs,
    double EmaWriteMs,
    int QueueDelayMs,
    bool IsWanDirect,
    int VideoQueueDepth = 0,
    int SentFramesInWindow = 0,
    bool ScreenActive = false);

/// <summary>评估结果。</summary>
public readonly record struct AdaptiveStreamAction(
    bool BitrateChanged,
    int NewBitrateKbps,
    bool ResolutionChanged,
    int NewMaxWidth,
    bool PauseBriefly,
    int PauseMs,
    string? NoticeMessage);
