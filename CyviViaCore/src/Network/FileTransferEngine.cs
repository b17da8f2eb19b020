using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

/// <summary>
/// 文件传输：断点续传 / 暂停 / 取消 / 多文件队列
/// </summary>
public sealed class FileTransferEngine : IDisposable
{
    private readonly Func<PacketType, byte[], Task<bool>> _sendPacket;
    private readonly Action<string> _log;

    private const uint SHCNE_CREATE = 0x00000002;
    private const uint SHCNE_UPDATEDIR = 0x00001000;
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSHNOWAIT = 0x2000;

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, string dwItem1, nint dwItem2);

    /// <summary>
    /// 通知 Windows Shell：某个路径所在的目录内容已变化。
    /// 用于让 Explorer 桌面 / 资源管理器立即刷新，用户无需按 F5。
    /// </summary>
    public static void NotifyShellDirectoryChanged(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, directory, nint.Zero);
            if (File.Exists(path))
                SHChangeNotify(SHCNE_CREATE, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, nint.Zero);
        }
        catch { }
    }

    /// <summary>
    /// 默认接收目录：当前登录用户的 Downloads\CyviVia。
    /// </summary>
    public static string DefaultReceiveFolder
    {
        get
        {
            var profile = DesktopSwitchHelper.GetActiveUserProfileDirectory();
            if (string.IsNullOrWhiteSpace(profile))
                profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            return Path.Combine(profile, "Downloads", "CyviVia");
        }
    }

    private readonly string? _customReceiveFolder;
    public string EffectiveReceiveFolder =>
        string.IsNullOrWhiteSpace(_customReceiveFolder) ? DefaultReceiveFolder : _customReceiveFolder!;

    private readonly ConcurrentDictionary<string, IncomingTransfer> _incoming = new();
    private readonly ConcurrentDictionary<string, OutgoingTransfer> _outgoing = new();
    private readonly CancellationTokenSource _cts = new();

    public FileTransferEngine(
        Func<PacketType, byte[], Task<bool>> sendPacket,
        Action<string> log,
        string? customReceiveFolder = null)
    {
        _sendPacket = sendPacket;
        _log = log;
        _customReceiveFolder = customReceiveFolder;
    }

    public async Task HandlePacketAsync(PacketFrame pkt)
    {
        switch (pkt.Type)
        {
            case PacketType.FileListReq:
                await HandleListRequestAsync(pkt.Payload).ConfigureAwait(false);
                break;
            case PacketType.FileOffer:
                await HandleFileOfferAsync(pkt.Payload).ConfigureAwait(false);
                break;
            case PacketType.FileAccept:
                // accept 由发送方主导，控制端通常不需要额外处理
                HandleFileAccept(pkt.Payload);
                break;
            case PacketType.FileChunk:
                HandleFileChunk(pkt.Payload);
                break;
            case PacketType.FileComplete:
                await HandleFileCompleteAsync(pkt.Payload).ConfigureAwait(false);
                break;
            case PacketType.FileControl:
                HandleFileControl(pkt.Payload);
                break;
            case PacketType.FileExpandDirReq:
                await HandleExpandDirRequestAsync(pkt.Payload).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// 扁平展开 "全部文件夹" 模式：把目录下所有子文件夹与文件一次性列出来，
    /// 相对路径沿用目录之间的层级，客户端可按相对路径重建目录树。
    /// </summary>
    private async Task HandleExpandDirRequestAsync(byte[] payload)
    {
        var req = PacketCodec.DeserializeJson<FileExpandDirReqDto>(payload);
        if (req == null || string.IsNullOrWhiteSpace(req.ReqId)) return;

        const int MaxEntries = 8000;
        var resp = new FileExpandDirRespDto { ReqId = req.ReqId };
        try
        {
            if (string.IsNullOrWhiteSpace(req.DirPath) || !Directory.Exists(req.DirPath))
            {
                resp.Error = "远程目录不存在";
            }
            else
            {
                var root = new DirectoryInfo(req.DirPath);
                resp.RootName = root.Name;

                var queue = new Queue<(DirectoryInfo dir, string relative)>();
                queue.Enqueue((root, ""));

                while (queue.Count > 0 && resp.Entries.Count < MaxEntries)
                {
                    var (dir, relative) = queue.Dequeue();

                    var includedSomething = false;

                    try
                    {
                        foreach (var d in dir.EnumerateDirectories())
                        {
                            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            includedSomething = true;
                            var childRel = string.IsNullOrEmpty(relative)
                                ? d.Name
                                : relative + "/" + d.Name;
                            queue.Enqueue((d, childRel));
                        }
                    }
                    catch { }

                    try
                    {
                        foreach (var f in dir.EnumerateFiles())
                        {
                            if (resp.Entries.Count >= MaxEntries) break;
                            includedSomething = true;
                            var relPath = string.IsNullOrEmpty(relative)
                                ? f.Name
                                : relative + "/" + f.Name;
                            resp.Entries.Add(new ExpandedFileItemDto
                            {
                                RelativePath = relPath,
                                FullPath = f.FullName,
                                IsDir = false,
                                Size = f.Length
                            });
                        }
                    }
                    catch { }

                    // 空目录（不含任何文件或子文件夹）也单独列出来
                    if (!includedSomething && resp.Entries.Count < MaxEntries)
                    {
                        resp.Entries.Add(new ExpandedFileItemDto
                        {
                            RelativePath = relative,
                            FullPath = dir.FullName,
                            IsDir = true,
                            Size = 0
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            resp.Error = ex.Message;
        }

        await SendJsonAsync(PacketType.FileExpandDirResp, resp).ConfigureAwait(false);
    }

    private async Task HandleListRequestAsync(byte[] payload)
    {
        var req = PacketCodec.DeserializeJson<FileListReqDto>(payload)
                  ?? new FileListReqDto();

        var resp = new FileListRespDto { Path = req.Path ?? "" };
        try
        {
            if (string.IsNullOrWhiteSpace(req.Path))
            {
                var profile = DesktopSwitchHelper.GetActiveUserProfileDirectory()
                              ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                Directory.CreateDirectory(EffectiveReceiveFolder);

                // 根视图
                AddIfExists("📁 CyviVia 接收目录", EffectiveReceiveFolder);
                AddIfExists("🖥️ 桌面", Path.Combine(profile, "Desktop"));
                AddIfExists("⬇️ 下载", Path.Combine(profile, "Downloads"));
                AddIfExists("📄 文档", Path.Combine(profile, "Documents"));

                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    var label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                        ? $"磁盘 {drive.Name}"
                        : $"{drive.VolumeLabel} ({drive.Name})";
                    resp.Entries.Add(new FileEntryDto
                    {
                        Name = $"💽 {label}",
                        FullPath = drive.RootDirectory.FullName,
                        IsDir = true,
                        Size = drive.TotalSize
                    });
                }
            }
            else
            {
                var dir = new DirectoryInfo(req.Path);
                if (!dir.Exists)
                {
                    resp.Error = "目录不存在";
                }
                else
                {
                    resp.Path = dir.FullName;
                    resp.ParentPath = dir.Parent?.FullName ?? "";

                    foreach (var d in dir.EnumerateDirectories().OrderBy(x => x.Name).Take(200))
                    {
                        try
                        {
                            resp.Entries.Add(new FileEntryDto
                            {
                                Name = d.Name,
                                FullPath = d.FullName,
                                IsDir = true,
                                ModifiedMs = new DateTimeOffset(d.LastWriteTimeUtc).ToUnixTimeMilliseconds()
                            });
                        }
                        catch { }
                    }

                    foreach (var f in dir.EnumerateFiles().OrderBy(x => x.Name).Take(300))
                    {
                        try
                        {
                            resp.Entries.Add(new FileEntryDto
                            {
                                Name = f.Name,
                                FullPath = f.FullName,
                                IsDir = false,
                                Size = f.Length,
                                ModifiedMs = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds()
                            });
                        }
                        catch { }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            resp.Error = ex.Message;
        }

        var data = JsonSerializer.SerializeToUtf8Bytes(resp, PacketCodec.JsonOptions);
        await _sendPacket(PacketType.FileListResp, data).ConfigureAwait(false);

        void AddIfExists(string label, string dir)
        {
            if (Directory.Exists(dir))
            {
                resp.Entries.Add(new FileEntryDto
                {
                    Name = label,
                    FullPath = dir,
                    IsDir = true
                });
            }
        }
    }

    private async Task HandleFileOfferAsync(byte[] payload)
    {
        var offer = PacketCodec.DeserializeJson<FileOfferDto>(payload);
        if (offer == null || string.IsNullOrWhiteSpace(offer.TransferId)) return;

        if (string.Equals(offer.Direction, "download", StringComparison.OrdinalIgnoreCase))
        {
            await StartSendFileToPhoneAsync(offer).ConfigureAwait(false);
            return;
        }

        try
        {
            var dir = string.IsNullOrWhiteSpace(offer.RemotePath)
                ? EffectiveReceiveFolder
                : offer.RemotePath;

            Directory.CreateDirectory(dir);

            if (offer.IsEmptyDir)
            {
                var dirPath = string.IsNullOrWhiteSpace(offer.FileName)
                    ? dir
                    : Path.Combine(dir, SanitizeFileName(offer.FileName));
                Directory.CreateDirectory(dirPath);
                // 通知 Explorer 桌面刷新目录视图
                NotifyShellDirectoryChanged(dirPath);
                await SendJsonAsync(PacketType.FileAccept, new FileAcceptDto
                {
                    TransferId = offer.TransferId,
                    Accepted = true,
                    ResumeOffset = 0,
                    TotalSize = 0,
                    ResolvedName = Path.GetFileName(dirPath)
                }).ConfigureAwait(false);
                await SendJsonAsync(PacketType.FileComplete, new FileCompleteDto
                {
                    TransferId = offer.TransferId,
                    TotalBytes = 0,
                    SavedPath = dirPath
                }).ConfigureAwait(false);
                return;
            }

            // An offer sent again for a transfer that is still open (a retry to resume) closes the
            // earlier stream first, so its part file can be opened again.
            if (_incoming.TryRemove(offer.TransferId, out var previous)) previous.Dispose();

            var safeName = SanitizeFileName(offer.FileName);
            var finalPath = Path.Combine(dir, safeName);
            var partPath = finalPath + ".cyvivia.part";
            long resumeOffset = 0;

            var policy = (offer.ConflictPolicy ?? "rename").ToLowerInvariant();
            if (policy == "resume" && File.Exists(partPath))
            {
                resumeOffset = Math.Min(new FileInfo(partPath).Length, offer.TotalSize);
            }
            else if (File.Exists(finalPath))
            {
                if (policy == "skip")
                {
                    await SendJsonAsync(PacketType.FileAccept, new FileAcceptDto
                    {
                        TransferId = offer.TransferId,
                        Accepted = false,
                        ResolvedName = safeName,
                        Reason = "同名文件已跳过"
                    }).ConfigureAwait(false);
                    return;
                }

                if (policy is "rename" or "resume")
                {
                    finalPath = MakeUniqueFilePath(dir, safeName);
                    safeName = Path.GetFileName(finalPath);
                    partPath = finalPath + ".cyvivia.part";
                    if (policy == "resume" && File.Exists(partPath))
                        resumeOffset = Math.Min(new FileInfo(partPath).Length, offer.TotalSize);
                }
            }

            var fs = new FileStream(partPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            fs.SetLength(resumeOffset);
            fs.Seek(resumeOffset, SeekOrigin.Begin);

            var incoming = new IncomingTransfer
            {
                TransferId = offer.TransferId,
                PartPath = partPath,
                FinalPath = finalPath,
                TotalSize = offer.TotalSize,
                Stream = fs,
                ReceivedBytes = resumeOffset
            };
            _incoming[offer.TransferId] = incoming;

            await SendJsonAsync(PacketType.FileAccept, new FileAcceptDto
            {
                TransferId = offer.TransferId,
                Accepted = true,
                ResumeOffset = resumeOffset,
                TotalSize = offer.TotalSize,
                ResolvedName = safeName
            }).ConfigureAwait(false);

            _log($"[{DateTime.Now:HH:mm:ss}] 开始接收手机文件: {safeName} ({offer.TotalSize / 1024} KB, 续传起点 {resumeOffset / 1024} KB)");
        }
        catch (Exception ex)
        {
            await SendJsonAsync(PacketType.FileAccept, new FileAcceptDto
            {
                TransferId = offer.TransferId,
                Accepted = false,
                Reason = "无法创建目标文件: " + ex.Message
            }).ConfigureAwait(false);
        }
    }

    private async Task StartSendFileToPhoneAsync(FileOfferDto offer)
    {
        if (string.IsNullOrWhiteSpace(offer.RemotePath) || !File.Exists(offer.RemotePath))
        {
            await SendJsonAsync(PacketType.FileAccept, new FileAcceptDto
            {
                TransferId = offer.TransferId,
                Accepted = false,
                Reason = "电脑端找不到该文件"
            }).ConfigureAwait(false);
            return;
        }

        var fi = new FileInfo(offer.RemotePath);
        var startOffset = Math.Clamp(offer.TotalSize, 0, fi.Length);
        var outTx = new OutgoingTransfer
        {
            TransferId = offer.TransferId,
            SourcePath = fi.FullName,
            TotalSize = fi.Length
        };
        _outgoing[offer.TransferId] = outTx;

        await SendJsonAsync(PacketType.FileAccept, new FileAcceptDto
        {
            TransferId = offer.TransferId,
            Accepted = true,
            ResumeOffset = startOffset,
            TotalSize = fi.Length,
            ResolvedName = fi.Name
        }).ConfigureAwait(false);

        _log($"[{DateTime.Now:HH:mm:ss}] 开始发送电脑文件: {fi.Name} ({fi.Length / 1024} KB, 起点 {startOffset / 1024} KB)");

        var chunkSize = offer.PreferredChunkSize.HasValue
            ? Math.Clamp(offer.PreferredChunkSize.Value, 32 * 1024, 512 * 1024)
            : 64 * 1024;

        _ = Task.Run(async () =>
        {
            try
            {
                var idBytes = System.Text.Encoding.UTF8.GetBytes(outTx.TransferId);
                var chunkBuf = new byte[chunkSize];
                using var fs = new FileStream(outTx.SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fs.Seek(startOffset, SeekOrigin.Begin);

                long offset = startOffset;
                while (!_cts.IsCancellationRequested && !outTx.Cancelled)
                {
                    if (outTx.Paused)
                    {
                        outTx.ResumeGate.Wait(_cts.Token);
                        if (outTx.Cancelled) break;
                    }

                    var read = await fs.ReadAsync(chunkBuf, 0, chunkBuf.Length, _cts.Token).ConfigureAwait(false);
                    if (read <= 0) break;
                    var payload = BuildChunkPayload(idBytes, offset, chunkBuf.AsSpan(0, read));
                    if (!await _sendPacket(PacketType.FileChunk, payload).ConfigureAwait(false)) break;
                    offset += read;
                }

                if (!outTx.Cancelled && offset >= fi.Length)
                {
                    await SendJsonAsync(PacketType.FileComplete, new FileCompleteDto
                    {
                        TransferId = outTx.TransferId,
                        TotalBytes = offset,
                        SavedPath = fi.Name
                    }).ConfigureAwait(false);
                    _log($"[{DateTime.Now:HH:mm:ss}] 电脑文件发送完成: {fi.Name}");
                }
            }
            catch (Exception ex)
            {
                await SendJsonAsync(PacketType.FileControl, new FileControlDto
                {
                    TransferId = outTx.TransferId,
                    Action = "error",
                    Message = ex.Message
                }).ConfigureAwait(false);
            }
            finally
            {
                if (_outgoing.TryRemove(outTx.TransferId, out var tx))
                    tx.Dispose();
            }
        });
    }

    private void HandleFileAccept(byte[] payload)
    {
    }

    private void HandleFileChunk(byte[] payload)
    {
        if (payload.Length < 2 + 0 + 8) return;
        var idLen = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0, 2));
        if (payload.Length < 2 + idLen + 8) return;
        var id = System.Text.Encoding.UTF8.GetString(payload, 2, idLen);
        var offset = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(2 + idLen, 8));
        var dataOffset = 2 + idLen + 8;
        var dataLen = payload.Length - dataOffset;

        if (!_incoming.TryGetValue(id, out var tr) || tr.Stream == null || tr.Paused)
            return;

        if (tr.Stream.Position != offset)
            tr.Stream.Seek(offset, SeekOrigin.Begin);
        tr.Stream.Write(payload, dataOffset, dataLen);
        tr.ReceivedBytes = Math.Max(tr.ReceivedBytes, offset + dataLen);
    }

    private async Task HandleFileCompleteAsync(byte[] payload)
    {
        var comp = PacketCodec.DeserializeJson<FileCompleteDto>(payload);
        if (comp == null) return;
        if (!_incoming.TryRemove(comp.TransferId, out var inc)) return;

        try
        {
            inc.Stream?.Flush();
            inc.Dispose();

            File.Move(inc.PartPath, inc.FinalPath, overwrite: true);
            // 通知 Explorer 刷新目录视图，让用户立即看到新文件
            NotifyShellDirectoryChanged(inc.FinalPath);
            await SendJsonAsync(PacketType.FileComplete, new FileCompleteDto
            {
                TransferId = comp.TransferId,
                TotalBytes = inc.ReceivedBytes,
                SavedPath = inc.FinalPath
            }).ConfigureAwait(false);
            _log($"[{DateTime.Now:HH:mm:ss}] 文件接收完成: {inc.FinalPath}");
        }
        catch (Exception ex)
        {
            await SendJsonAsync(PacketType.FileControl, new FileControlDto
            {
                TransferId = comp.TransferId,
                Action = "error",
                Message = ex.Message
            }).ConfigureAwait(false);
        }
    }

    private void HandleFileControl(byte[] payload)
    {
        var ctrl = PacketCodec.DeserializeJson<FileControlDto>(payload);
        if (ctrl == null || string.IsNullOrWhiteSpace(ctrl.TransferId)) return;

        var action = (ctrl.Action ?? "").ToLowerInvariant();

        if (_outgoing.TryGetValue(ctrl.TransferId, out var outT))
        {
            if (action == "pause")
            {
                outT.Paused = true;
                outT.ResumeGate.Reset();
            }
            else if (action == "resume")
            {
                outT.Paused = false;
                outT.ResumeGate.Set();
            }
            else if (action == "cancel")
            {
                outT.Cancelled = true;
                outT.Paused = false;
                outT.ResumeGate.Set();
            }
        }

        if (_incoming.TryGetValue(ctrl.TransferId, out var inT))
        {
            if (action == "pause")
            {
                inT.Paused = true;
                inT.Stream?.Flush();
            }
            else if (action == "resume")
            {
                inT.Paused = false;
            }
            else if (action == "cancel")
            {
                if (_incoming.TryRemove(ctrl.TransferId, out var tr))
                {
                    tr.Dispose();
                    try { if (File.Exists(tr.PartPath)) File.Delete(tr.PartPath); } catch { }
                    _log($"[{DateTime.Now:HH:mm:ss}] 文件传输已取消: {Path.GetFileName(tr.FinalPath)}");
                }
            }
        }
    }

    public static byte[] BuildChunkPayload(byte[] idBytes, long offset, ReadOnlySpan<byte> data)
    {
        var payload = new byte[2 + idBytes.Length + 8 + data.Length];
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(0, 2), (ushort)idBytes.Length);
        Buffer.BlockCopy(idBytes, 0, payload, 2, idBytes.Length);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(2 + idBytes.Length, 8), offset);
        data.CopyTo(payload.AsSpan(2 + idBytes.Length + 8));
        return payload;
    }

    private Task<bool> SendJsonAsync<T>(PacketType type, T obj)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(obj, PacketCodec.JsonOptions);
        return _sendPacket(type, data);
    }

    private static string SanitizeFileName(string? name)
    {
        var s = Path.GetFileName(name ?? "file.bin");
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return string.IsNullOrWhiteSpace(s) ? "file.bin" : s;
    }

    private static string MakeUniqueFilePath(string dir, string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 1; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}{ext}");
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        foreach (var kv in _outgoing)
        {
            kv.Value.Cancelled = true;
            kv.Value.ResumeGate.Set();
            kv.Value.Dispose();
        }
        _outgoing.Clear();

        foreach (var kv in _incoming)
        {
            kv.Value.Dispose();
        }
        _incoming.Clear();
        _cts.Dispose();
    }

    private sealed class IncomingTransfer : IDisposable
    {
        private const uint SHCNE_CREATE = 0x00000002;
        private const uint SHCNE_UPDATEDIR = 0x00001000;
        private const uint SHCNF_PATHW = 0x0005;
        private const uint SHCNF_FLUSHNOWAIT = 0x2000;

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, string dwItem1, nint dwItem2);

        public string TransferId { get; init; } = "";
        public string PartPath { get; init; } = "";
        public string FinalPath { get; init; } = "";
        public long TotalSize { get; init; }
        public FileStream? Stream { get; set; }
        public long ReceivedBytes { get; set; }
        public bool Paused { get; set; }

        /// <summary>通知 Windows Shell 某路径所在的目录已变化，让资源管理器立即刷新</summary>
        public static void NotifyShellDirectoryChanged(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                    SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, directory, nint.Zero);
                if (File.Exists(path))
                    SHChangeNotify(SHCNE_CREATE, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, nint.Zero);
            }
            catch { }
        }

        public void Dispose()
        {
            try { Stream?.Dispose(); } catch { }
            Stream = null;
        }
    }

    private sealed class OutgoingTransfer : IDisposable
    {
        private const uint SHCNE_CREATE = 0x00000002;
        private const uint SHCNE_UPDATEDIR = 0x00001000;
        private const uint SHCNF_PATHW = 0x0005;
        private const uint SHCNF_FLUSHNOWAIT = 0x2000;

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, string dwItem1, nint dwItem2);

        public string TransferId { get; init; } = "";
        public string SourcePath { get; init; } = "";
        public long TotalSize { get; init; }
        public ManualResetEventSlim ResumeGate { get; } = new(true);
        public volatile bool Paused;
        public volatile bool Cancelled;

        public static void NotifyShellDirectoryChanged(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                    SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, directory, nint.Zero);
                if (File.Exists(path))
                    SHChangeNotify(SHCNE_CREATE, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, nint.Zero);
            }
            catch { }
        }

        public void Dispose()
        {
            try { ResumeGate.Dispose(); } catch { }
        }
    }
}
