/*
 * Defines the message shapes for listing a remote directory and for offering, accepting,
 * controlling and completing file transfers. They are plain property bags with no logic. Strings
 * default to empty rather than null, except the optional Error, Reason and Message.
 */
namespace CyviVia.Core.Network;

public sealed class FileEntryDto
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDir { get; set; }
    public long Size { get; set; }
    public long ModifiedMs { get; set; }
}

public sealed class FileListReqDto
{
    public string Path { get; set; } = string.Empty;
}

public sealed class FileListRespDto
{
    public string Path { get; set; } = string.Empty;
    public string ParentPath { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a response without entries still serialises a list.
    /// </summary>
    public System.Collections.Generic.List<FileEntryDto> Entries { get; set; } = new();
    public string? Error { get; set; }
}

public sealed class FileOfferDto
{
    public string TransferId { get; set; } = string.Empty;
    /// <summary>
    /// An offer that does not set these fields reads as an upload with conflict policy "rename".
    /// </summary>
    public string Direction { get; set; } = "upload";
    public string FileName { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public string RemotePath { get; set; } = string.Empty;
    public string ConflictPolicy { get; set; } = "rename";
    public bool IsEmptyDir { get; set; }
    /// <summary>发送方建议的分块大小（字节）。</summary>
    public int? PreferredChunkSize { get; set; }
}

public sealed class FileAcceptDto
{
    public string TransferId { get; set; } = string.Empty;
    public bool Accepted { get; set; }
    public string ResolvedName { get; set; } = string.Empty;
    /// <summary>
    /// The same TransferId property appears on the offer, accept, complete and control messages.
    /// </summary>
    public long ResumeOffset { get; set; }
    public long TotalSize { get; set; }
    public string? Reason { get; set; }
}

public sealed class FileCompleteDto
{
    public string TransferId { get; set; } = string.Empty;
    public string SavedPath { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
}

public sealed class FileControlDto
{
    public string TransferId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Message { get; set; }
}
