/*
 * Turns periodic stream measurements into bitrate and maximum-width decisions for a video stream.
 * Configure clamps the user limits and either resets or trims the live effective values. Evaluate
 * is then called once per sample and dispatches on PriorityMode: quality mode only moves bitrate,
 * while fps mode also steps width through a fixed tier list. Start times and cooldowns are kept in
 * fields and compared against the NowMs passed in each sample, so all timing depends on the
 * caller's clock. Each call returns an AdaptiveStreamAction for the caller to apply.
 */
using System;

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
    bool DimensionChanged,
    int NewMaxWidth,
    bool RequestRecoveryIdr,
    int RecoveryIdrRamp,
    string? ReasonMessage = null);

/// <summary>视频推流的自适应码率 / 分辨率控制器（清晰度优先或帧率优先）。</summary>
public sealed class AdaptiveStreamController
{
    // ── 构造参数 ──
    public string PriorityMode { get; private set; } = "quality";
    public int UserMaxWidth { get; private set; } = 1920;
    public int UserTargetFps { get; private set; } = 60;
    /// <summary>
    /// After Configure this always lies between Math.Min(20, UserTargetFps) and UserTargetFps.
    /// </summary>
    public int FpsPriorityFloor { get; private set; } = 60;
    public int UserBitrateKbps { get; private set; } = 20000;

    // ── 运行时可变状态 ──
    public int EffectiveBitrateKbps { get; private set; } = 20000;
    /// <summary>
    /// Only the fps path lowers or raises this; quality mode leaves it at UserMaxWidth.
    /// </summary>
    public int EffectiveMaxWidth { get; private set; } = 1920;

    // 时间戳
    private long _lastCongestionMs;
    /// <summary>
    /// A value of zero in these start times means the condition is not currently running.
    /// </summary>
    private long _lowFpsSinceMs;
    private long _gpuStarvedSinceMs;
    private long _cleanSinceMs;
    private long _lastResChangeMs;
    /// <summary>
    /// Zero means no encoder-load ceiling; once set, it caps later upscaling until Configure clears
    /// it.
    /// </summary>
    private int _gpuCeilingWidth;

    /// <summary>清晰度优先模式下连续出现拥塞的评估周期数。</summary>
    private int _consecutiveQualityCongestionTicks;

    /// <summary>
    /// Goes through Configure with resetState true, so the initial effective values follow the same
    /// clamping and WAN rules.
    /// </summary>
    public AdaptiveStreamController(int userMaxWidth, int userTargetFps, int userBitrateKbps, string priorityMode,
        int? fpsPriorityFloor, bool isWanDirect, bool hasHardBitrateCap)
    {
        Configure(userMaxWidth, userTargetFps, userBitrateKbps, priorityMode, fpsPriorityFloor,
            isWanDirect, hasHardBitrateCap, resetState: true);
    }

    /// <summary>
    /// Anything other than "fps" after trimming, compared case-insensitively and including null,
    /// falls back to "quality".
    /// </summary>
    public static string NormalizePriority(string? raw)
        => string.Equals(raw?.Trim(), "fps", StringComparison.OrdinalIgnoreCase)
            ? "fps"
            : "quality";

    /// <summary>更新用户上限和策略；运行中仅应在设置真实变化时带 resetState=false 调用。</summary>
    public void Configure(int userMaxWidth, int userTargetFps, int userBitrateKbps, string priorityMode,
        int? fpsPriorityFloor, bool isWanDirect, bool hasHardBitrateCap, bool resetState)
    {
        UserMaxWidth = Math.Clamp(userMaxWidth, 480, 3840);
        UserTargetFps = Math.Clamp(userTargetFps, 10, 144);
        UserBitrateKbps = Math.Clamp(userBitrateKbps, 500, 500000);
        PriorityMode = NormalizePriority(priorityMode);

        // Example: a target of 144 gives 100, 90 gives 80, 75 gives 60, and 30 gives 30.
        var defaultFpsFloor = UserTargetFps >= 120 ? 100 : UserTargetFps >= 90 ? 80 : Math.Min(UserTargetFps, 60);
        // The lower bound shrinks for very low targets: a target of 10 pins the floor at 10, while
        // an explicit 15 with a target of 60 is raised to 20.
        FpsPriorityFloor = Math.Clamp(fpsPriorityFloor ?? defaultFpsFloor, Math.Min(20, UserTargetFps), UserTargetFps);

        if (resetState)
        {
            EffectiveMaxWidth = UserMaxWidth;
            // WAN direct without a hard cap starts no higher than 50000 (fps) or 80000 (quality),
            // so a quality user setting of 100000 starts at 80000.
            EffectiveBitrateKbps = isWanDirect && !hasHardBitrateCap
                ? Math.Min(UserBitrateKbps, PriorityMode == "fps" ? 50000 : 80000)
                : UserBitrateKbps;
            _lowFpsSinceMs = 0;
            _gpuStarvedSinceMs = 0;
            _gpuCeilingWidth = 0;
            _cleanSinceMs = 0;
            _consecutiveQualityCongestionTicks = 0;
            return;
        }

        // Clearing the encoder ceiling lets later upscaling reach the newly configured width.
        _gpuCeilingWidth = 0;
        _gpuStarvedSinceMs = 0;
        // Fps mode keeps a width it has already lowered unless the new user maximum is smaller
        // than that width.
        if (PriorityMode == "quality" || EffectiveMaxWidth > UserMaxWidth)
            EffectiveMaxWidth = UserMaxWidth;
        EffectiveBitrateKbps = Math.Min(EffectiveBitrateKbps, UserBitrateKbps);
        // Quality mode restarts at the full user bitrate with its congestion counter cleared.
        if (PriorityMode == "quality")
        {
            EffectiveBitrateKbps = UserBitrateKbps;
            _lowFpsSinceMs = 0;
            _consecutiveQualityCongestionTicks = 0;
        }
    }

    /// <summary>
    /// In either mode, sets the effective bitrate straight to the new clamped user value and clears
    /// only the quality-mode counter; width and start times are left unchanged.
    /// </summary>
    public void OnUserBitrateChanged(int newUserBitrateKbps)
    {
        UserBitrateKbps = Math.Clamp(newUserBitrateKbps, 500, 500000);
        EffectiveBitrateKbps = UserBitrateKbps;
        _consecutiveQualityCongestionTicks = 0;
    }

    /// <summary>按 PriorityMode 分派到帧率优先或清晰度优先的评估。</summary>
    public AdaptiveStreamAction Evaluate(in AdaptiveStreamMetrics m)
    {
        if (PriorityMode == "fps")
            return EvaluateFpsPriority(in m);
        return EvaluateQualityPriority(in m);
    }

    private AdaptiveStreamAction EvaluateQualityPriority(in AdaptiveStreamMetrics m)
    {
        var qDelayCongestThresh = m.IsWanDirect ? 120 : 160;
        var qDelayCautionThresh = m.IsWanDirect ? 70 : 110;
        var qDelayHealthyMax = m.IsWanDirect ? 35 : 45;
        var writeStallMs = (long)(m.IsWanDirect ? 75 : 95);
        var writeStallMild = (long)(m.IsWanDirect ? 38 : 48);
        var prevBitrate = EffectiveBitrateKbps;
        var requestRecoveryIdr = false;
        var recoveryStep = 0;

        // A single signal over its limit is enough; the WAN thresholds are tighter throughout.
        var severeCongest = m.QueueDelayMs >= qDelayCongestThresh || m.LastWriteMs >= writeStallMs
            || (m.EmaWriteMs >= (m.IsWanDirect ? 48.0 : 55.0)) || m.VideoQueueDepth >= 5;
        var mildCongest = m.QueueDelayMs >= qDelayCautionThresh || m.LastWriteMs >= writeStallMild
            || (m.EmaWriteMs >= (m.IsWanDirect ? 26.0 : 32.0)) || m.VideoQueueDepth >= 4;

        // 局域网下严重/轻度拥塞需连续 2/3 个样本才把码率降 22%/12%；WAN 直连立即处理。
        if (severeCongest)
        {
            _consecutiveQualityCongestionTicks++;
            if (m.IsWanDirect || _consecutiveQualityCongestionTicks >= 2)
            {
                // On LAN the floor is never below Math.Min(UserBitrateKbps, 20000): at 40000 the
                // result is Math.Max(20000, 31200) = 31200, but at 20000 nothing changes. On WAN,
                // 10000 drops to 7800.
                var floor = Math.Max(m.IsWanDirect ? 6000 : Math.Min(UserBitrateKbps, 20000),
                    EffectiveBitrateKbps * 78 / 100);
                // Math.Min keeps the cut from ever raising the bitrate when the floor is above the
                // current value.
                EffectiveBitrateKbps = Math.Min(EffectiveBitrateKbps, floor);
                _lastCongestionMs = m.NowMs;
                // Only queue delay or an EMA of 60 ms or more requests a recovery IDR; write
                // stalls and queue depth alone do not.
                if (m.QueueDelayMs >= qDelayCongestThresh || m.EmaWriteMs >= 60)
                {
                    requestRecoveryIdr = true;
                    recoveryStep = 10;
                }
            }
        }
        else if (mildCongest)
        {
            _consecutiveQualityCongestionTicks++;
            if (m.IsWanDirect || _consecutiveQualityCongestionTicks >= 3)
            {
                var floor = Math.Max(m.IsWanDirect ? 8000 : Math.Min(UserBitrateKbps, 25000),
                    EffectiveBitrateKbps * 88 / 100);
                EffectiveBitrateKbps = Math.Min(EffectiveBitrateKbps, floor);
                _lastCongestionMs = m.NowMs;
            }
        }
        else if (EffectiveBitrateKbps < UserBitrateKbps && m.QueueDelayMs <= qDelayHealthyMax)
        {
            // Reaching this branch means the sample was not congested, so the streak starts over.
            _consecutiveQualityCongestionTicks = 0;
            var healthy = m.EmaWriteMs <= (m.IsWanDirect ? 14.0 : 18.0) && m.VideoQueueDepth <= 2;
            // Raises wait 700 ms (WAN) or 500 ms (LAN) after the last cut.
            if (healthy && (m.NowMs - _lastCongestionMs) >= (m.IsWanDirect ? 700 : 500))
            {
                // The step is the larger of +24000 and +50%: 10000 becomes Math.Max(34000, 15000)
                // and is then capped at the user value.
                EffectiveBitrateKbps = Math.Min(UserBitrateKbps,
                    Math.Max(EffectiveBitrateKbps + 24000, EffectiveBitrateKbps * 150 / 100));
                // Back-dating by 250 ms lets the next raise come 450 ms (WAN) or 250 ms (LAN)
                // later instead of a full window.
                _lastCongestionMs = m.NowMs - 250;
            }
        }
        else
            _consecutiveQualityCongestionTicks = 0;

        // Quality mode never reports a dimension change.
        return new AdaptiveStreamAction(
            BitrateChanged: EffectiveBitrateKbps != prevBitrate,
            NewBitrateKbps: EffectiveBitrateKbps,
            DimensionChanged: false,
            NewMaxWidth: EffectiveMaxWidth,
            RequestRecoveryIdr: requestRecoveryIdr,
            RecoveryIdrRamp: recoveryStep);
    }

    private AdaptiveStreamAction EvaluateFpsPriority(in AdaptiveStreamMetrics m)
    {
        var prevBitrate = EffectiveBitrateKbps;
        var prevWidth = EffectiveMaxWidth;
        // The floor is at least 20 fps, so the budget is at most 50 ms; a floor of 60 gives about
        // 16.7 ms.
        var floorFps = Math.Max(20, FpsPriorityFloor);
        var frameBudgetMs = 1000.0 / floorFps;
        // Neither the bitrate cuts nor the post-downscale reset go below this per-width keep-alive
        // value, for example 1800 at 1920 wide.
        var minBitrate = MinBitrateForWidth(EffectiveMaxWidth);
        var softDownscaleTrigger = SoftDownscaleTriggerForWidth(EffectiveMaxWidth);

        // With a 60 fps floor, this trips on an EMA above 19.17 ms or a last write above 36 ms.
        var emaSlow = m.EmaWriteMs > Math.Max(12.0, frameBudgetMs * 1.15)
            || m.LastWriteMs > (long)Math.Max(28.0, frameBudgetMs * 2.2);
        var queueHigh = m.QueueDelayMs >= (m.IsWanDirect ? 45 : 65);
        var depthHigh = m.VideoQueueDepth >= 3;
        // Wire fps of 1 or less is treated as unknown, not as low; with a floor of 60 the limit is
        // 52.8 fps.
        var fpsBelowFloor = m.ActualWireFps > 1.0 && m.ActualWireFps < FpsPriorityFloor * 0.88;
        var congested = (emaSlow || queueHigh || depthHigh) && fpsBelowFloor;

        // Slow writes, queue delay or a depth of 4 cut bitrate even at full fps; a depth of 3
        // counts only when fps is also low.
        if (congested || emaSlow || queueHigh || m.VideoQueueDepth >= 4)
        {
            _cleanSinceMs = 0;
            _lastCongestionMs = m.NowMs;
            // The first congested sample starts the timer and later samples keep it, so its age
            // measures sustained congestion.
            _lowFpsSinceMs = _lowFpsSinceMs == 0 ? m.NowMs : _lowFpsSinceMs;
            var severe = (congested && m.ActualWireFps < FpsPriorityFloor * 0.72)
                || m.EmaWriteMs > Math.Max(20.0, frameBudgetMs * 1.8)
                || m.QueueDelayMs >= (m.IsWanDirect ? 85 : 110);
            var downPct = severe ? 62 : 78;
            // A severe sample keeps 62% and a mild one keeps 78%.
            var proposedBitrate = Math.Max(minBitrate, EffectiveBitrateKbps * downPct / 100);
            var safeTargetBitrate = proposedBitrate;
            // 严重拥塞时参考实际线路码率，进一步限制目标码率。
            if (severe && m.ActualWireKbps >= minBitrate && m.EmaWriteMs >= 16)
            {
                // Example at 1920 wide with an effective bitrate of 10000 and a wire rate of 6000:
                // proposed 6200, headroom 4680, ratio cap 5500, so the target becomes 5500. The
                // ratio cap stops the wire rate from pulling it below 55%.
                var wireHeadroom = Math.Max(minBitrate, (int)(m.ActualWireKbps * 0.78));
                var ratioCap = Math.Max(minBitrate, EffectiveBitrateKbps * 55 / 100);
                safeTargetBitrate = Math.Min(proposedBitrate, Math.Max(wireHeadroom, ratioCap));
            }
            EffectiveBitrateKbps = Math.Max(minBitrate, Math.Min(EffectiveBitrateKbps, safeTargetBitrate));

            // A downscale needs 1250 ms of congestion, 2200 ms since the last width change, and a
            // bitrate at or below the soft trigger. Below 1280 wide the trigger is 0, which no
            // bitrate here reaches.
            if (m.NowMs - _lowFpsSinceMs >= 1250 && m.NowMs - _lastResChangeMs >= 2200
                && EffectiveBitrateKbps <= softDownscaleTrigger)
            {
                // Returns the current width when already at the lowest tier, 960, which skips the
                // block.
                var newW = FindNextLowerTier(EffectiveMaxWidth);
                if (newW < EffectiveMaxWidth)
                {
                    EffectiveMaxWidth = newW;
                    var newFloor = MinBitrateForWidth(newW);
                    // Example: a wire rate of 3000 when moving to 1280 sets 2550, raised to the new
                    // floor and capped by the user value, which wins when it is below the floor.
                    EffectiveBitrateKbps = m.ActualWireKbps > 800
                        ? Math.Min(UserBitrateKbps, Math.Max(newFloor, (int)(m.ActualWireKbps * 0.85)))
                        : Math.Min(UserBitrateKbps, Math.Max(newFloor, EffectiveBitrateKbps));
                    _lastResChangeMs = m.NowMs;
                    // Clearing the timer means another full 1250 ms of congestion is needed before
                    // the next tier step.
                    _lowFpsSinceMs = 0;
                    return new AdaptiveStreamAction(
                        BitrateChanged: true,
                        NewBitrateKbps: EffectiveBitrateKbps,
                        DimensionChanged: true,
                        NewMaxWidth: EffectiveMaxWidth,
                        RequestRecoveryIdr: false,
                        RecoveryIdrRamp: 0,
                        ReasonMessage: $"帧率优先：带宽受限，已自动降至 {FormatTierLabel(newW)} 以稳住 {FpsPriorityFloor}fps");
                }
            }
            var recoveryIdr = m.QueueDelayMs >= (m.IsWanDirect ? 105 : 135) || m.EmaWriteMs >= 48.0;
            return new AdaptiveStreamAction(EffectiveBitrateKbps != prevBitrate, EffectiveBitrateKbps, false, EffectiveMaxWidth,
                recoveryIdr, recoveryIdr ? 10 : 0);
        }

        // Reached only when the sample was not congested.
        _lowFpsSinceMs = 0;
        // This path covers encoder load rather than the network: the screen is active and fps is
        // at least 12 but below 84% of the floor (50.4 with a floor of 60).
        if (m.ScreenActive && m.ActualWireFps >= 12 && m.ActualWireFps < FpsPriorityFloor * 0.84)
        {
            _gpuStarvedSinceMs = _gpuStarvedSinceMs == 0 ? m.NowMs : _gpuStarvedSinceMs;
            // Both the starvation time and the time since the last width change must be at least
            // 2500 ms.
            if (m.NowMs - _gpuStarvedSinceMs >= 2500 && m.NowMs - _lastResChangeMs >= 2500)
            {
                var gpuLowerW = FindNextLowerTier(EffectiveMaxWidth);
                if (gpuLowerW < EffectiveMaxWidth)
                {
                    EffectiveMaxWidth = gpuLowerW;
                    // Recording the ceiling stops the calm-window upscale from climbing back past
                    // this width.
                    _gpuCeilingWidth = gpuLowerW;
                    _lastResChangeMs = m.NowMs;
                    _gpuStarvedSinceMs = 0;
                    return new AdaptiveStreamAction(
                        BitrateChanged: false,
                        NewBitrateKbps: EffectiveBitrateKbps,
                        DimensionChanged: true,
                        NewMaxWidth: EffectiveMaxWidth,
                        RequestRecoveryIdr: false,
                        RecoveryIdrRamp: 0,
                        ReasonMessage: $"帧率优先：当前编码负载较高 ({m.ActualWireFps:0}fps)，已自动调整至 {FormatTierLabel(gpuLowerW)} 以稳住 {FpsPriorityFloor}fps");
                }
            }
        }
        else
            _gpuStarvedSinceMs = 0;

        // The EMA limit is at least 10 ms; with a 60 fps floor it is about 12.5 ms.
        var calmWindow = m.QueueDelayMs <= (m.IsWanDirect ? 28 : 35)
            && m.EmaWriteMs <= Math.Max(10.0, frameBudgetMs * 0.75)
            && m.VideoQueueDepth <= 2;
        if (calmWindow)
        {
            if (_cleanSinceMs == 0)
                _cleanSinceMs = m.NowMs;

            if (EffectiveBitrateKbps < UserBitrateKbps && m.NowMs - _lastCongestionMs >= 1000)
            {
                // The step is at least 3000 or a third of the current value: 6000 becomes 9000.
                var step = Math.Max(3000, EffectiveBitrateKbps / 3);
                EffectiveBitrateKbps = Math.Min(UserBitrateKbps, EffectiveBitrateKbps + step);
                // Back-dating by 500 ms lets the next step come 500 ms later.
                _lastCongestionMs = m.NowMs - 500;
            }

            var fpsCeiling = _gpuCeilingWidth > 0 ? Math.Min(UserMaxWidth, _gpuCeilingWidth) : UserMaxWidth;
            // Upscaling needs 4500 ms of calm and 5000 ms since the last width change.
            if (EffectiveMaxWidth < fpsCeiling
                && m.NowMs - _cleanSinceMs >= 4500
                && m.NowMs - _lastResChangeMs >= 5000)
            {
                var nextW = FindNextHigherTier(EffectiveMaxWidth, fpsCeiling);
                // The higher tier must already be affordable, for example 5000 kbps before moving
                // up to 1920.
                var threshold = ComfortableUpscaleThresholdForWidth(nextW);
                if (nextW > EffectiveMaxWidth && EffectiveBitrateKbps >= threshold)
                {
                    EffectiveMaxWidth = nextW;
                    _lastResChangeMs = m.NowMs;
                    // Restarting the calm timer makes any further tier wait another 4500 ms.
                    _cleanSinceMs = m.NowMs;
                    return new AdaptiveStreamAction(
                        BitrateChanged: EffectiveBitrateKbps != prevBitrate,
                        NewBitrateKbps: EffectiveBitrateKbps,
                        DimensionChanged: true,
                        NewMaxWidth: EffectiveMaxWidth,
                        RequestRecoveryIdr: false,
                        RecoveryIdrRamp: 0,
                        ReasonMessage: $"帧率优先：网络恢复充裕，已自动升回 {FormatTierLabel(nextW)}");
                }
            }
        }
        else
            _cleanSinceMs = 0;

        return new AdaptiveStreamAction(EffectiveBitrateKbps != prevBitrate, EffectiveBitrateKbps,
            EffectiveMaxWidth != prevWidth, EffectiveMaxWidth, false, 0);
    }

    // ── 工具 ──

    /// <summary>各分辨率的最低码率保活值。</summary>
    public static int MinBitrateForWidth(int width) => width switch
    {
        >= 3840 => 5500,
        >= 2560 => 3200,
        >= 1920 => 1800,
        >= 1280 => 1000,
        _ => 700
    };

    /// <summary>
    /// 帧率优先：码率降到此值及以下时才考虑降分辨率释放编码压力；高于时坚持降码率保分辨率。
    /// </summary>
    private static int SoftDownscaleTriggerForWidth(int width) => width switch
    {
        >= 3840 => 9000,
        >= 2560 => 5000,
        >= 1920 => 2800,
        >= 1280 => 1500,
        _ => 0
    };

    /// <summary>回升画质时，下一档需至少这么高的码率才「画质已舒服」。</summary>
    private static int ComfortableUpscaleThresholdForWidth(int targetWidth) => targetWidth switch
    {
        >= 3840 => 18000,
        >= 2560 => 10000,
        >= 1920 => 5000,
        >= 1280 => 2600,
        _ => 1500
    };

    /// <summary>
    /// The tiers must stay in descending order: FindNextLowerTier takes the first smaller entry,
    /// and FindNextHigherTier scans in reverse for the smallest larger one.
    /// </summary>
    private static readonly int[] ResolutionTiers = { 3840, 2560, 1920, 1280, 960 };

    private static int FindNextLowerTier(int curW)
    {
        foreach (var t in ResolutionTiers)
            if (t < curW) return t;
        return curW;
    }

    /// <summary>
    /// Returns the smallest tier above curW that does not exceed userMaxW. A maximum that is not a
    /// tier, such as 2000 with a current width of 1920, leaves the width at 1920.
    /// </summary>
    private static int FindNextHigherTier(int curW, int userMaxW)
    {
        int next = curW;
        for (int i = ResolutionTiers.Length - 1; i >= 0; i--)
        {
            var t = ResolutionTiers[i];
            if (t > curW && t <= userMaxW) { next = t; break; }
        }
        if (next <= curW) next = Math.Min(userMaxW, curW);
        return next;
    }

    /// <summary>
    /// Widths below 1280 are shown as the raw number, for example "960p".
    /// </summary>
    private static string FormatTierLabel(int w) => w switch
    {
        >= 3840 => "4K",
        >= 2560 => "2K",
        >= 1920 => "1080P",
        >= 1280 => "720P",
        _ => $"{w}p"
    };
}
