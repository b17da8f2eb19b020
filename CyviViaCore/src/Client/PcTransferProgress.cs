namespace CyviVia.Core.Client;

/// <summary>
/// PC↔PC 直复制进度快照。
/// </summary>
public sealed record PcTransferProgress(
    PcTransferDirection Direction,
    PcTransferState State,
    string? CurrentItemName,
    int CompletedFiles,
    int TotalFiles,
    long TransferredBytes,
    long TotalBytes,
    double SpeedBytesPerSec,
    string? TargetDir,
    string? TargetLabel,
    string? ErrorMessage = null);
