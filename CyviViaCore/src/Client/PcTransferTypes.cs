/*
 * Declares the direction, seen from this machine, and the stages of one direct PC-to-PC copy.
 */
namespace CyviVia.Core.Client;

/// <summary>PC↔PC 直复制方向（以本机为视角）。</summary>
public enum PcTransferDirection
{
    UploadToRemote,
    DownloadFromRemote
}

/// <summary>PC↔PC 直复制阶段。</summary>
public enum PcTransferState
{
    Preparing,
    Transferring,
    Completed,
    Failed,
    Cancelled
}
