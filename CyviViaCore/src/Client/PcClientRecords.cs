/*
 * Declares three immutable records: client connection options with defaults, a snapshot of stream
 * statistics, and one received video frame with its bytes and timestamp.
 */

namespace CyviVia.Core.Client;

/// <summary>
/// Every parameter has a default, so new PcClientConnectOptions() requests "hevc", width up to
/// 3840, 120 fps and 100000 kbps with audio on.
/// </summary>
public sealed record PcClientConnectOptions(
    string PreferredCodec = "hevc",
    int MaxWidth = 3840,
    int TargetFps = 120,
    int BitrateKbps = 100000,
    bool AudioEnabled = true,
    string StreamPriority = "quality",
    int FpsPriorityFloor = 60,
    bool ForceRelayOnly = false,
    string? InitialPin = null,
    bool HideRemoteCursor = true,
    string SessionType = "personal",
    string? AssistCode = null);

public sealed record PcClientStreamStats(
    long DurationSec,
    string ModeLabel,
    double RxFps,
    double RenderFps,
    double BitrateMbps,
    int LatencyMs,
    double LossPercent,
    int VideoWidth,
    int VideoHeight,
    string CodecLabel,
    string? RemoteEndpoint);

/// <summary>
/// Record equality compares Data by array reference, not by byte contents.
/// </summary>
public sealed record IncomingPcVideoFrame(
    int Width,
    int Height,
    byte CodecId,
    byte Flags,
    int DisplayId,
    byte[] Data,
    uint TimestampMs);
