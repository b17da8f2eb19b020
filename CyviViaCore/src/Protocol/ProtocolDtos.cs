/*
 * JSON message shapes carried by PacketCodec (camelCase on the wire). Plain property bags; lists start empty.
 */
namespace CyviVia.Core.Protocol;

public sealed class HelloDto
{
    public int ProtocolVersion { get; set; }
    public string ClientName { get; set; } = string.Empty;
    public string PreferredCodec { get; set; } = string.Empty;
    public int MaxWidth { get; set; }
    public int Fps { get; set; }
    public int BitrateKbps { get; set; }
    public int JpegQuality { get; set; }
    public bool AudioEnabled { get; set; }
    public string? DirectPin { get; set; }
    /// <summary>"relay" or "lan".</summary>
    public string TransportMode { get; set; } = string.Empty;
    public string SessionType { get; set; } = string.Empty;
    public string? AssistCode { get; set; }
    public string? TargetDeviceId { get; set; }
    public string? AccountUsername { get; set; }
    public bool HideRemoteCursor { get; set; }
    public bool HidePhysicalHostCursor { get; set; }
    public string? AutoUnlockPassword { get; set; }
    public bool SaveAutoUnlockOnHost { get; set; }
    public string StreamPriority { get; set; } = string.Empty;
    public int FpsPriorityFloor { get; set; }
}

/// <summary>Host answer to Hello (also re-sent every 2 s carrying Telemetry). Only refusals set Accepted = false.</summary>
public sealed class HelloAckDto
{
    public bool Accepted { get; set; } = true;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public bool WaitingApproval { get; set; }
    public string? ApprovalMessage { get; set; }
    public bool AuthRequired { get; set; }
    public string? AuthNonce { get; set; }
    public string HostName { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public List<DisplayInfoDto>? Displays { get; set; }
    public int ActiveDisplayId { get; set; }
    public string Codec { get; set; } = string.Empty;
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }
    public int Fps { get; set; }
    public bool AudioEnabled { get; set; }
    public bool IsElevated { get; set; }
    public bool ViewOnlyGranted { get; set; }
    public bool ClipboardGranted { get; set; }
    public HostCapabilitiesDto? Capabilities { get; set; }
    public string HostVersion { get; set; } = string.Empty;
    public string EncoderName { get; set; } = string.Empty;
    public string CaptureBackend { get; set; } = string.Empty;
    public List<string>? HardwareGpus { get; set; }
    public List<string>? BackgroundVideoEncoders { get; set; }
    public int HostVolumePercent { get; set; }
    public string HardwareCaptureKind { get; set; } = string.Empty;
    public string HardwareCaptureActual { get; set; } = string.Empty;
    public bool VirtualDisplayAvailable { get; set; }
    public int VirtualDisplayActives { get; set; }
    public List<string>? VirtualDisplayNames { get; set; }
    public string? VirtualDisplayDriverVersion { get; set; }
    public HardwareTelemetryDto? Telemetry { get; set; }
}

public sealed class AuthResponseDto
{
    public string Proof { get; set; } = string.Empty;
}

public sealed class DisplayInfoDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}

public sealed class HostCapabilitiesDto
{
    public string GpuName { get; set; } = string.Empty;
    public int MaxRefreshHz { get; set; }
    public bool HasVirtualGamepadDriver { get; set; }
    public bool HasVirtualDisplayDriver { get; set; }
    public bool HasVirtualAudioDevice { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    public List<string> VirtualDisplayDrivers { get; set; } = new();
    public bool Supports4K { get; set; }
    public int MaxMonitorWidth { get; set; }
    public int MaxMonitorHeight { get; set; }
    public List<int> SupportedFpsTiers { get; set; } = new();
}

/// <summary>Numbers start at -1 (= not measured); samplers fill only what they can read.</summary>
public sealed class HardwareTelemetryDto
{
    public bool IsHost { get; set; }
    public int CpuUsagePct { get; set; } = -1;
    public float CpuClockGhz { get; set; } = -1;
    public int CpuTempC { get; set; } = -1;
    public float RamTotalGb { get; set; } = -1;
    public float RamUsedGb { get; set; } = -1;
    public int RamUsagePct { get; set; } = -1;
    public string GpuName { get; set; } = string.Empty;
    public int GpuVramUsedMb { get; set; } = -1;
    public int GpuVramTotalMb { get; set; } = -1;
    public int Gpu3dUsagePct { get; set; } = -1;
    public int GpuClockMhz { get; set; } = -1;
    public int GpuTempC { get; set; } = -1;
    public float GpuPowerW { get; set; } = -1;
    public bool IsCaptureStuckZeroFrames { get; set; }
    public bool VirtualDisplayInstalled { get; set; }
    public int VirtualDisplayCount { get; set; }
    public List<string>? VirtualDisplayNames { get; set; }
    public string? MttVddDriverVersion { get; set; }
}

public sealed class StreamConfigDto
{
    public string Codec { get; set; } = string.Empty;
    public int MaxWidth { get; set; }
    public int Fps { get; set; }
    public int BitrateKbps { get; set; }
    public bool AudioEnabled { get; set; }
    public int DisplayId { get; set; }
    public string StreamPriority { get; set; } = string.Empty;
    public int FpsPriorityFloor { get; set; }
    public bool HideRemoteCursor { get; set; }
    public bool PrivacyScreen { get; set; }
    public bool MuteHostAudio { get; set; }
    public int? MatchClientWidth { get; set; }
    public int? MatchClientHeight { get; set; }
    public bool? RestoreDisplayMode { get; set; }
}

/// <summary>LAN discovery answer (Magic "CYVIVIA_HOST_V1").</summary>
public sealed class DiscoveryHostDto
{
    public string Magic { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public List<string> Ips { get; set; } = new();
    public string MacAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public int MonitorCount { get; set; }
    public bool RequiresPin { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Account { get; set; } = string.Empty;
}

public sealed class DragDropTargetReqDto
{
    public string ReqId { get; set; } = string.Empty;
    public int DisplayId { get; set; }
    public float NormX { get; set; }
    public float NormY { get; set; }
}

public sealed class DragDropTargetRespDto
{
    public string ReqId { get; set; } = string.Empty;
    public string TargetDir { get; set; } = string.Empty;
    public string DisplayLabel { get; set; } = string.Empty;
    public string TargetKind { get; set; } = string.Empty;
}

public sealed class DragOutProbeReqDto
{
    public string ReqId { get; set; } = string.Empty;
    public int DisplayId { get; set; }
    public float StartNormX { get; set; }
    public float StartNormY { get; set; }
    public float CurNormX { get; set; }
    public float CurNormY { get; set; }
}

public sealed class DragOutProbeRespDto
{
    public string ReqId { get; set; } = string.Empty;
    public bool HasFiles { get; set; }
    public List<DragSourceEntryDto> Items { get; set; } = new();
    public long TotalBytes { get; set; }
    public string SourceLabel { get; set; } = string.Empty;
}

public sealed class DragSourceEntryDto
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDir { get; set; }
    public long Size { get; set; }
}

public sealed class FileExpandDirReqDto
{
    public string ReqId { get; set; } = string.Empty;
    public string DirPath { get; set; } = string.Empty;
}

public sealed class FileExpandDirRespDto
{
    public string ReqId { get; set; } = string.Empty;
    public string? RootName { get; set; }
    public List<ExpandedFileItemDto> Entries { get; set; } = new();
    public string? Error { get; set; }
}

public sealed class ExpandedFileItemDto
{
    /// <summary>'/'-separated, "" = the expanded root itself.</summary>
    public string RelativePath { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDir { get; set; }
    public long Size { get; set; }
}

public sealed class QuickFilePushInitDto
{
    public string ClientName { get; set; } = string.Empty;
    public string? AccountUsername { get; set; }
    public string? Pin { get; set; }
    /// <summary>"file" or "clipboard".</summary>
    public string Action { get; set; } = string.Empty;
    public string? TextContent { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
}

public sealed class QuickFilePushRespDto
{
    public bool Ok { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public string? SavedPath { get; set; }
}

public sealed class QuickPowerRequestDto
{
    /// <summary>e.g. "SHUTDOWN_PC".</summary>
    public string Action { get; set; } = string.Empty;
    public int DelaySeconds { get; set; }
    public string? AccountUsername { get; set; }
    public string? AccountPassword { get; set; }
    public string? Pin { get; set; }
    public string? TargetDeviceId { get; set; }
    public string ClientName { get; set; } = string.Empty;
}

public sealed class QuickPowerResponseDto
{
    public bool Ok { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
}
