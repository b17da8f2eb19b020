/*
 * Immutable records carry an incoming help request, the host's answer with its permissions, and a
 * snapshot of live session status.
 */
namespace CyviVia.Core.Network;

public sealed record AssistRequest(
    string ClientName,
    string ClientEndpoint,
    string AssistCode);

/// <summary>
/// Each permission defaults to true, so a decision given only Approved grants control, audio and
/// clipboard.
/// </summary>
public sealed record AssistDecision(
    bool Approved,
    bool AllowControl = true,
    bool AllowAudio = true,
    bool AllowClipboard = true);

/// <summary>
/// The last three flags default to false when omitted.
/// </summary>
public sealed record SessionTelemetry(
    bool Connected,
    string ClientName,
    string ClientEndpoint,
    string CodecName,
    string CaptureBackend,
    int VideoWidth,
    int VideoHeight,
    double Fps,
    double BitrateMbps,
    bool AudioActive,
    bool PrivacyScreenActive = false,
    bool HostAudioMuted = false,
    bool DisplayModeMatched = false);
