/*
 * Runs one upload or download batch at a time over an authenticated remote session, and sends each
 * file or empty folder as its own transfer with a fresh id. Uploads flatten the dropped paths into
 * a plan first. Each item then sends an offer, waits for an accept that may carry a resume offset,
 * streams chunks and waits for the remote's complete. Downloads expand remote folders, recreate
 * their directories locally, then offer each file; the packet handler writes the incoming chunks
 * into a part file and renames it when the complete arrives. The batch loops and the packet
 * handler meet only through three dictionaries keyed by transfer id, whose completion sources the
 * handler resolves.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;

namespace CyviVia.Core.Client
{
    /// <summary>
    /// 传输任务为“批次”：单个文件也视为含 1 项的批次；多个文件等视为多项批次。
    /// 具体流程：
    /// 1. 构建本地上传计划（文件与文件夹分离，递归子文件/子文件夹）；
    /// 2. 创建远程目标子目录；
    /// 3. 分块流式传输，支持远程断点续传；
    /// 4. 递归获取要下载的远程目录清单，在本地创建对应目录；
    /// 5. 支持按下载项目逐个写入并同步状态。
    /// </summary>
    public sealed class PcDragDropTransferManager : IDisposable
    {
        /// <summary>
        /// Size of the read buffer, so each upload chunk carries at most 256 KiB of file data; the
        /// same value is sent as the preferred chunk size for downloads.
        /// </summary>
        private const int PcChunkSizeBytes = 256 * 1024;

        private readonly PcRemoteClientSession _session;
        /// <summary>
        /// Held for a whole upload or download batch, so a second drag waits until the first
        /// finishes and only one batch uses _activeBatchCts and _activeTransferId at a time.
        /// </summary>
        private readonly SemaphoreSlim _batchLock = new(1, 1);
        /// <summary>
        /// Linked token source of the running batch, kept so CancelCurrent can stop it from another
        /// thread; null between batches.
        /// </summary>
        private CancellationTokenSource? _activeBatchCts;
        /// <summary>
        /// Id of the item currently in flight, set per item and cleared in each item's finally, so
        /// a cancel notice reaches the remote only while an item is active.
        /// </summary>
        private string? _activeTransferId;
        private volatile bool _disposed;

        /// <summary>
        /// Waiters for the remote reply to an offer, keyed by transfer id; registered before the
        /// offer is sent and removed by whichever of the packet handler or the item's finally gets
        /// there first.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<FileAcceptDto>> _pendingAccepts = new();
        /// <summary>
        /// Upload-only waiters for the remote FileComplete; an error or cancel control packet
        /// faults them instead.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<FileCompleteDto>> _pendingCompletes = new();
        /// <summary>
        /// Downloads whose chunks the packet handler is writing; an entry leaves the map when its
        /// file is finished, failed or cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<string, ActiveIncomingFile> _activeDownloads = new();

        public event Action<PcTransferProgress>? ProgressChanged;

        public PcDragDropTransferManager(PcRemoteClientSession session)
        {
            _session = session;
            // Stays subscribed until Dispose; replies for both directions arrive through this one
            // handler.
            _session.FilePacketReceived += OnFilePacketReceived;
        }

        public void CancelCurrent()
        {
            // The id is read before cancelling because cancellation unwinds the item loop, whose
            // finally sets the field to null.
            var txId = _activeTransferId;
            try { _activeBatchCts?.Cancel(); } catch { }
            if (!string.IsNullOrEmpty(txId))
            {
                // Fire-and-forget with CancellationToken.None, because the batch token has just
                // been cancelled and would stop the notice from being sent.
                _ = SendJsonFilePacketAsync(PacketType.FileControl, new FileControlDto
                {
                    TransferId = txId!,
                    Action = "cancel",
                    Message = "用户已取消传输"
                }, CancellationToken.None);
            }
        }

        public async Task<bool> UploadToRemoteAsync(
            IReadOnlyList<string> localPaths,
            string remoteTargetDir,
            string? remoteTargetLabel,
            CancellationToken externalCt = default)
        {
            // Returns false without emitting any progress when the manager is disposed, nothing
            // was dropped or the session is not authenticated.
            if (_disposed || localPaths.Count == 0 || !_session.IsAuthenticated)
                return false;

            // The wait happens before the try, so a cancellation here throws to the caller and the
            // finally never releases a lock it did not take.
            await _batchLock.WaitAsync(externalCt).ConfigureAwait(false);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            _activeBatchCts = linkedCts;
            var ct = linkedCts.Token;
            // Label shown in progress: the caller's label, else the last folder name of the
            // target, e.g. "D:\Share\" trims to "D:\Share" and gives "Share".
            var targetLabel = string.IsNullOrWhiteSpace(remoteTargetLabel)
                ? (string.IsNullOrWhiteSpace(remoteTargetDir) ? "远程接收目录" : Path.GetFileName(remoteTargetDir.TrimEnd('\\', '/')))
                : remoteTargetLabel;
            try
            {
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.UploadToRemote, PcTransferState.Preparing,
                    "正在扫描本地文件...", 0, localPaths.Count, 0, 0, 0,
                    remoteTargetDir, targetLabel));

                // The plan is built on this thread before any packet is sent; an empty plan covers
                // missing paths, unreadable folders and blank entries alike.
                var plan = BuildLocalUploadPlan(localPaths, remoteTargetDir);
                if (plan.Items.Count == 0)
                {
                    EmitProgress(new PcTransferProgress(
                        PcTransferDirection.UploadToRemote, PcTransferState.Failed,
                        "未找到可传输的有效文件", 0, 0, 0, 0, 0,
                        remoteTargetDir, targetLabel, "拖入项目为空或无读取权限"));
                    return false;
                }

                var totalItems = plan.Items.Count;
                var totalBytes = plan.TotalBytes;
                long transferredBytes = 0;
                int completedItems = 0;
                var speedSw = Stopwatch.StartNew();
                // Time of the last throttled progress event, read from the same stopwatch used for
                // speed.
                long lastEmitMs = 0;

                // One buffer is reused for every chunk of every file in the batch.
                byte[] localBuffer = new byte[PcChunkSizeBytes];

                foreach (var item in plan.Items)
                {
                    ct.ThrowIfCancellationRequested();

                    // Fresh id per item, e.g. "up_" followed by the first 12 hex digits of a new
                    // GUID.
                    string txId = "up_" + Guid.NewGuid().ToString("N")[..12];
                    _activeTransferId = txId;

                    // Continuations run asynchronously, so resolving these from the packet handler
                    // does not run this loop inline on the thread that raised the packet event.
                    var acceptTcs = new TaskCompletionSource<FileAcceptDto>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var completeTcs = new TaskCompletionSource<FileCompleteDto>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Registered before the offer goes out so that a fast reply finds its waiter.
                    _pendingAccepts[txId] = acceptTcs;
                    _pendingCompletes[txId] = completeTcs;

                    try
                    {
                        var offer = new FileOfferDto
                        {
                            TransferId = txId,
                            Direction = "upload",
                            FileName = item.FileName,
                            RemotePath = item.RemoteDestDir,
                            TotalSize = item.Size,
                            ConflictPolicy = "rename",
                            IsEmptyDir = item.IsEmptyDir
                        };

                        if (!await SendJsonFilePacketAsync(PacketType.FileOffer, offer, ct).ConfigureAwait(false))
                            throw new IOException("网络连接已中断");

                        // Null means 12 s passed with no reply; a refusal, or an error or cancel
                        // control packet, arrives as Accepted false with a reason.
                        var acceptResult = await WaitWithTimeoutAsync(acceptTcs.Task, 12000, ct).ConfigureAwait(false);
                        if (acceptResult == null || !acceptResult.Accepted)
                            throw new IOException(acceptResult?.Reason ?? "远程主机拒绝接收该文件");

                        // Empty folders send no chunks and no complete packet; after the accept
                        // the loop only waits up to 8 s for the remote's complete and then counts
                        // the item.
                        if (item.IsEmptyDir)
                        {
                            // 空文件夹：无需分块，等待远端确认完成
                            await WaitWithTimeoutAsync(completeTcs.Task, 8000, ct).ConfigureAwait(false);
                            completedItems++;
                            EmitProgress(new PcTransferProgress(
                                PcTransferDirection.UploadToRemote, PcTransferState.Transferring,
                                item.DisplayName, completedItems, totalItems, transferredBytes, totalBytes,
                                ComputeSpeed(transferredBytes, speedSw), remoteTargetDir, targetLabel));
                            continue;
                        }

                        // The accept reports how much the remote already holds; the clamp keeps
                        // the start within the file, e.g. a reported 300000 for a 262144-byte file
                        // becomes 262144 and no chunk is sent, while a negative value restarts
                        // from 0.
                        long offset = Math.Clamp(acceptResult.ResumeOffset, 0, item.Size);
                        var txIdBytes = Encoding.UTF8.GetBytes(txId);

                        // 分块发送
                        using (var fs = new FileStream(item.LocalFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            if (offset > 0)
                                fs.Seek(offset, SeekOrigin.Begin);

                            while (offset < item.Size)
                            {
                                ct.ThrowIfCancellationRequested();
                                int read = await fs.ReadAsync(localBuffer, 0, localBuffer.Length, ct).ConfigureAwait(false);
                                // A file that shrank since planning ends the loop early; the
                                // complete packet then reports the bytes actually reached.
                                if (read <= 0) break;

                                var chunkPayload = FileTransferEngine.BuildChunkPayload(
                                    txIdBytes, offset, localBuffer.AsSpan(0, read));

                                // Each payload carries the id bytes and the absolute offset with
                                // the data, so a chunk can be placed by offset.
                                if (!await _session.SendFilePacketAsync(PacketType.FileChunk, chunkPayload, ct).ConfigureAwait(false))
                                    throw new IOException("发送文件分片失败");

                                offset += read;
                                transferredBytes += read;

                                long nowMs = speedSw.ElapsedMilliseconds;
                                // Throttles progress to about one event per 80 ms, so a fast link
                                // does not raise one event per chunk.
                                if (nowMs - lastEmitMs >= 80)
                                {
                                    lastEmitMs = nowMs;
                                    EmitProgress(new PcTransferProgress(
                                        PcTransferDirection.UploadToRemote, PcTransferState.Transferring,
                                        item.DisplayName, completedItems, totalItems, transferredBytes, totalBytes,
                                        ComputeSpeed(transferredBytes, speedSw), remoteTargetDir, targetLabel));
                                }
                            }
                        }

                        // 发送完成包并等待远端确认
                        var completePayload = new FileCompleteDto { TransferId = txId, TotalBytes = offset };
                        // TotalBytes is the final offset, which includes any resumed prefix and
                        // not just the bytes sent in this run.
                        if (!await SendJsonFilePacketAsync(PacketType.FileComplete, completePayload, ct).ConfigureAwait(false))
                            throw new IOException("发送完成确认失败");

                        // Null here means 15 s without confirmation; a remote error instead faults
                        // the waiter, and the await rethrows its IOException.
                        var finalComplete = await WaitWithTimeoutAsync(completeTcs.Task, 15000, ct).ConfigureAwait(false);
                        if (finalComplete == null)
                            throw new IOException("等待远程主机写入完成超时");

                        completedItems++;
                        EmitProgress(new PcTransferProgress(
                            PcTransferDirection.UploadToRemote, PcTransferState.Transferring,
                            item.DisplayName, completedItems, totalItems, transferredBytes, totalBytes,
                            ComputeSpeed(transferredBytes, speedSw), remoteTargetDir, targetLabel));
                    }
                    finally
                    {
                        // Both waiters are dropped whether the item succeeded or failed, so a late
                        // reply for this id finds nothing and is ignored.
                        _pendingAccepts.TryRemove(txId, out _);
                        _pendingCompletes.TryRemove(txId, out _);
                        _activeTransferId = null;
                    }
                }

                // A single item is named in the final message; otherwise the count of finished
                // items is shown.
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.UploadToRemote, PcTransferState.Completed,
                    completedItems == 1 ? plan.Items[0].DisplayName : $"全部 {completedItems} 个项目已传完",
                    completedItems, totalItems, transferredBytes, totalBytes,
                    ComputeSpeed(transferredBytes, speedSw), remoteTargetDir, targetLabel));
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation can also surface from WaitWithTimeoutAsync or the chunk loop; the
                // counters are reported as zero, not as the partial progress.
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.UploadToRemote, PcTransferState.Cancelled,
                    "传输已取消", 0, 0, 0, 0, 0, remoteTargetDir, targetLabel));
                return false;
            }
            catch (Exception ex)
            {
                // Any IOException from a refused, failed or timed-out item lands here and ends the
                // whole batch; its message becomes the failure detail.
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.UploadToRemote, PcTransferState.Failed,
                    "传输失败", 0, 0, 0, 0, 0, remoteTargetDir, targetLabel, ex.Message));
                return false;
            }
            finally
            {
                // Cleared only if it still points at this batch's source, and before the lock is
                // handed to the next batch. A Dispose during the batch has already disposed the
                // lock, and the batch still returns its result.
                if (ReferenceEquals(_activeBatchCts, linkedCts))
                    _activeBatchCts = null;
                try { _batchLock.Release(); } catch (ObjectDisposedException) { }
            }
        }

        public async Task<bool> DownloadFromRemoteAsync(
            IReadOnlyList<DragSourceEntryDto> remoteItems,
            string localTargetDir,
            string? localTargetLabel,
            CancellationToken externalCt = default)
        {
            // Same guards as upload; a rejected call emits no progress.
            if (_disposed || remoteItems.Count == 0 || !_session.IsAuthenticated)
                return false;

            await _batchLock.WaitAsync(externalCt).ConfigureAwait(false);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            _activeBatchCts = linkedCts;
            var ct = linkedCts.Token;
            // The label falls back to the last folder name of the local target.
            var targetLabel = string.IsNullOrWhiteSpace(localTargetLabel)
                ? Path.GetFileName(localTargetDir.TrimEnd('\\', '/'))
                : localTargetLabel;

            try
            {
                // Created up front so that unique-name checks and part files have a parent folder.
                Directory.CreateDirectory(localTargetDir);
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.DownloadFromRemote, PcTransferState.Preparing,
                    "正在获取远程文件清单...", 0, remoteItems.Count, 0, 0, 0, localTargetDir, targetLabel));

                // 递归展开远程文件与文件夹
                var downloadItems = new List<DownloadPlanItem>();
                long totalBytes = 0;

                foreach (var entry in remoteItems)
                {
                    ct.ThrowIfCancellationRequested();
                    if (entry.IsDir)
                    {
                        // Each dropped remote folder is expanded into a flat list of its
                        // subfolders and files; a null (timed-out) or erroring reply fails the
                        // batch, as a refused file does.
                        var expandResp = await _session.ExpandRemoteDirAsync(entry.FullPath, 10000).ConfigureAwait(false);
                        if (expandResp != null && string.IsNullOrEmpty(expandResp.Error))
                        {
                            // The root name comes from the reply when present, else from the
                            // dragged entry, and is reduced to a single valid file name.
                            var rootLocal = SanitizeName(string.IsNullOrWhiteSpace(expandResp.RootName) ? entry.Name : expandResp.RootName);
                            // An existing local folder is not merged into: "Photos" becomes
                            // "Photos (1)" and so on, so files under the new root cannot collide
                            // and keep their planned paths.
                            var rootLocalDir = MakeUniqueDirectoryPath(localTargetDir, rootLocal);
                            Directory.CreateDirectory(rootLocalDir);

                            foreach (var child in expandResp.Entries)
                            {
                                if (child.IsDir)
                                {
                                    // Relative paths are cleaned so that entries cannot climb out
                                    // of the new root; an empty path means the root itself.
                                    var rel = NormalizeRelativePath(child.RelativePath);
                                    Directory.CreateDirectory(string.IsNullOrEmpty(rel) ? rootLocalDir : Path.Combine(rootLocalDir, rel));
                                    continue;
                                }

                                var relPath = NormalizeRelativePath(child.RelativePath);
                                var localOut = Path.Combine(rootLocalDir, relPath);
                                // The local path is fixed now; folder children are not renamed
                                // again at download time.
                                downloadItems.Add(new DownloadPlanItem(child.FullPath, localOut, Path.GetFileName(localOut), child.Size, true));
                                totalBytes += Math.Max(0, child.Size);
                            }

                            // Tells the shell about the new tree before any of its files arrive.
                            FileTransferEngine.NotifyShellDirectoryChanged(rootLocalDir);
                        }
                        else
                            throw new IOException(expandResp?.Error ?? "获取远程文件夹清单超时");
                        continue;
                    }

                    // Top-level files get a cleaned name and a path that is unique against what is
                    // on disk now; this is checked again when the file is fetched.
                    var localName = SanitizeName(entry.Name);
                    var localPath = MakeUniqueFilePath(localTargetDir, localName);
                    downloadItems.Add(new DownloadPlanItem(entry.FullPath, localPath, localName, entry.Size, false));
                    // Negative sizes count as zero in the planned total.
                    totalBytes += Math.Max(0, entry.Size);
                }

                if (downloadItems.Count == 0)
                {
                    // True when at least one dragged entry was a folder, so folders without files
                    // still end as Completed.
                    bool anyDir = remoteItems.Any(i => i.IsDir);
                    if (anyDir)
                    {
                        EmitProgress(new PcTransferProgress(
                            PcTransferDirection.DownloadFromRemote, PcTransferState.Completed,
                            "文件夹已创建完成", remoteItems.Count, remoteItems.Count, 0, 0, 0, localTargetDir, targetLabel));
                        return true;
                    }
                    EmitProgress(new PcTransferProgress(
                        PcTransferDirection.DownloadFromRemote, PcTransferState.Failed,
                        "未找到可下载的远程文件", 0, 0, 0, 0, 0, localTargetDir, targetLabel, "远程文件不可访问"));
                    return false;
                }

                int totalItems = downloadItems.Count;
                int completedItems = 0;
                // Sum of received bytes of finished files; the running figure adds the current
                // file's count to it.
                long completedFilesBytes = 0;
                var speedSw = Stopwatch.StartNew();

                // 顺序接收每个远程文件
                foreach (var item in downloadItems)
                {
                    ct.ThrowIfCancellationRequested();
                    // "dn_" prefix plus 12 hex digits; every file is a separate transfer.
                    string txId = "dn_" + Guid.NewGuid().ToString("N")[..12];
                    _activeTransferId = txId;

                    // Parent of the planned path, which for folder children may be a nested
                    // subfolder created during expansion.
                    var dlDir = Path.GetDirectoryName(item.LocalFinalPath) ?? localTargetDir;
                    Directory.CreateDirectory(dlDir);

                    // Top-level files re-check for a clash now, because two dragged files named
                    // "a.txt" were both planned as "a.txt" while neither existed; the second is
                    // saved as "a (1).txt".
                    var finalDiskPath = item.IsFolderChild ? item.LocalFinalPath : MakeUniqueFilePath(dlDir, Path.GetFileName(item.LocalFinalPath));
                    // Data lands in "<final>.cyvivia.part" and is renamed only after the remote
                    // reports completion, so a half-written file never appears under its final
                    // name.
                    var partPath = finalDiskPath + ".cyvivia.part";

                    var acceptTcs = new TaskCompletionSource<FileAcceptDto>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pendingAccepts[txId] = acceptTcs;

                    ActiveIncomingFile? incoming = null;
                    try
                    {
                        // FileMode.Create truncates any earlier part file at this path, so each
                        // download's part file starts empty.
                        var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                        incoming = new ActiveIncomingFile
                        {
                            TransferId = txId,
                            PartPath = partPath,
                            FinalPath = finalDiskPath,
                            TotalSize = item.Size,
                            Stream = fs
                        };
                        // Registered, with its stream open, before the offer is sent, because
                        // chunks can arrive right after the accept.
                        _activeDownloads[txId] = incoming;

                        // TotalSize is 0 here; the file is identified by RemotePath and its length
                        // comes only from the chunks that arrive.
                        var offer = new FileOfferDto
                        {
                            TransferId = txId,
                            Direction = "download",
                            FileName = item.DisplayName,
                            RemotePath = item.RemoteFullPath,
                            TotalSize = 0,
                            PreferredChunkSize = PcChunkSizeBytes
                        };

                        if (!await SendJsonFilePacketAsync(PacketType.FileOffer, offer, ct).ConfigureAwait(false))
                            throw new IOException("请求下载文件失败");

                        // Null and refusal mean the same as for uploads; a remote that cannot read
                        // the file replies through here.
                        var acceptResult = await WaitWithTimeoutAsync(acceptTcs.Task, 12000, ct).ConfigureAwait(false);
                        if (acceptResult == null || !acceptResult.Accepted)
                            throw new IOException(acceptResult?.Reason ?? "远程主机无法读取该文件");

                        // 等接收完成，并推送进度
                        // A dropped session, or 15 s without new data (the wait an upload gives the
                        // remote's confirmation), fails the item instead of polling forever.
                        long lastReceived = -1;
                        var stallSw = Stopwatch.StartNew();
                        while (!incoming.DoneTcs.Task.IsCompleted)
                        {
                            ct.ThrowIfCancellationRequested();
                            long received = Volatile.Read(ref incoming.ReceivedBytes);
                            if (!_session.IsAuthenticated)
                                throw new IOException("连接已断开，下载中断");
                            if (received != lastReceived) { lastReceived = received; stallSw.Restart(); }
                            else if (stallSw.ElapsedMilliseconds >= 15000)
                                throw new IOException("等待远程文件数据超时");
                            // E.g. 3 finished files of 2 MB each plus 500 KB of the current file
                            // report 6.5 MB; the total is raised to at least that so the bar never
                            // passes 100%.
                            long batchReceived = completedFilesBytes + received;
                            EmitProgress(new PcTransferProgress(
                                PcTransferDirection.DownloadFromRemote, PcTransferState.Transferring,
                                item.DisplayName, completedItems, totalItems, batchReceived, Math.Max(totalBytes, batchReceived),
                                ComputeSpeed(batchReceived, speedSw), localTargetDir, targetLabel));

                            // Cancelling the token cancels the delay, WhenAny returns, and the
                            // next pass throws at the cancellation check.
                            await Task.WhenAny(incoming.DoneTcs.Task, Task.Delay(85, ct)).ConfigureAwait(false);
                        }

                        // True only after the handler closed the stream and moved the part file
                        // into place.
                        bool okFile = await incoming.DoneTcs.Task.ConfigureAwait(false);
                        if (!okFile)
                            throw new IOException("远程文件传输中断或出错");

                        // Counts the furthest byte written, which can differ from the planned
                        // size.
                        completedFilesBytes += Volatile.Read(ref incoming.ReceivedBytes);
                        completedItems++;
                        EmitProgress(new PcTransferProgress(
                            PcTransferDirection.DownloadFromRemote, PcTransferState.Transferring,
                            item.DisplayName, completedItems, totalItems, completedFilesBytes, Math.Max(totalBytes, completedFilesBytes),
                            ComputeSpeed(completedFilesBytes, speedSw), localTargetDir, targetLabel));
                    }
                    catch
                    {
                        // 抹除残留 Part 文件
                        if (_activeDownloads.TryRemove(txId, out var stale))
                        {
                            // Runs only if the handler has not already removed the entry; the
                            // stream is closed first so that the part file can be deleted.
                            stale.Dispose();
                            try { if (File.Exists(stale.PartPath)) File.Delete(stale.PartPath); } catch { }
                        }
                        // Rethrown so the outer catch reports the failure and the rest of the
                        // batch is abandoned.
                        throw;
                    }
                    finally
                    {
                        _pendingAccepts.TryRemove(txId, out _);
                        _activeDownloads.TryRemove(txId, out _);
                        // Closes the stream on every path; a repeated Dispose does nothing more
                        // because the stream is nulled.
                        incoming?.Dispose();
                        _activeTransferId = null;
                    }
                }

                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.DownloadFromRemote, PcTransferState.Completed,
                    completedItems == 1 ? downloadItems[0].DisplayName : $"全部 {completedItems} 个项目已保存",
                    completedItems, totalItems, completedFilesBytes, Math.Max(totalBytes, completedFilesBytes),
                    ComputeSpeed(completedFilesBytes, speedSw), localTargetDir, targetLabel));
                return true;
            }
            catch (OperationCanceledException)
            {
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.DownloadFromRemote, PcTransferState.Cancelled,
                    "传输已取消", 0, 0, 0, 0, 0, localTargetDir, targetLabel));
                return false;
            }
            catch (Exception ex)
            {
                EmitProgress(new PcTransferProgress(
                    PcTransferDirection.DownloadFromRemote, PcTransferState.Failed,
                    "下载失败", 0, 0, 0, 0, 0, localTargetDir, targetLabel, ex.Message));
                return false;
            }
            finally
            {
                if (ReferenceEquals(_activeBatchCts, linkedCts))
                    _activeBatchCts = null;
                try { _batchLock.Release(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Runs on whichever thread the session raises packet events on, concurrently with the
        /// batch loops; it only resolves waiters and writes data, and never awaits.
        /// </summary>
        private void OnFilePacketReceived(PacketType type, byte[] payload)
        {
            switch (type)
            {
                case PacketType.FileAccept:
                    var accept = PacketCodec.DeserializeJson<FileAcceptDto>(payload);
                    // TryRemove lets the first reply for an id win; replies for unknown or
                    // finished ids are dropped.
                    if (accept != null && _pendingAccepts.TryRemove(accept.TransferId, out var tcAccept))
                        tcAccept.TrySetResult(accept);
                    break;

                case PacketType.FileChunk:
                    // Chunk layout: a 2-byte big-endian id length, the UTF-8 id, an 8-byte
                    // big-endian offset, then data; 10 bytes is the size with an empty id and no
                    // data.
                    if (payload.Length < 10) return;
                    int txIdLen = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(0, 2));
                    // E.g. an 11-byte id needs at least 21 bytes; shorter packets are dropped.
                    if (payload.Length < 2 + txIdLen + 8) return;

                    string txId = Encoding.UTF8.GetString(payload, 2, txIdLen);
                    long offset = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(2 + txIdLen, 8));
                    int dataStart = 2 + txIdLen + 8;
                    int dataLen = payload.Length - dataStart;

                    if (_activeDownloads.TryGetValue(txId, out var incoming) && incoming.Stream != null)
                    {
                        try
                        {
                            // Seeks only when a chunk does not follow the last one written, so
                            // in-order chunks are written straight through.
                            if (incoming.Stream.Position != offset)
                                incoming.Stream.Seek(offset, SeekOrigin.Begin);
                            incoming.Stream.Write(payload, dataStart, dataLen);
                            // Progress tracks the furthest byte written, e.g. chunks at 0 and
                            // 262144, each 262144 bytes long, give 524288 in either arrival order.
                            Volatile.Write(ref incoming.ReceivedBytes, Math.Max(Volatile.Read(ref incoming.ReceivedBytes), offset + dataLen));
                        }
                        catch
                        {
                            // A write failure marks the file failed; the download loop then throws
                            // and its catch deletes the part file.
                            incoming.DoneTcs.TrySetResult(false);
                        }
                    }
                    break;

                case PacketType.FileComplete:
                    var comp = PacketCodec.DeserializeJson<FileCompleteDto>(payload);
                    if (comp == null) return;

                    // Upload completion: the waiting loop receives the remote's confirmation.
                    if (_pendingCompletes.TryRemove(comp.TransferId, out var tcComp))
                        tcComp.TrySetResult(comp);

                    // Download completion: the entry is removed first, so later chunks for this id
                    // are ignored.
                    if (_activeDownloads.TryRemove(comp.TransferId, out var receivingDown))
                    {
                        try
                        {
                            receivingDown.Stream?.Flush();
                            receivingDown.Dispose();
                            // Overwrites the final path if a file appeared there after the name
                            // was chosen.
                            File.Move(receivingDown.PartPath, receivingDown.FinalPath, true);
                            FileTransferEngine.NotifyShellDirectoryChanged(receivingDown.FinalPath);
                            // Resolved only after the rename, so the download loop sees true only
                            // for a file that is in place.
                            receivingDown.DoneTcs.TrySetResult(true);
                        }
                        catch
                        {
                            // Any flush, close or move error reports the file as failed.
                            receivingDown.DoneTcs.TrySetResult(false);
                        }
                    }
                    break;

                case PacketType.FileControl:
                    var ctrl = PacketCodec.DeserializeJson<FileControlDto>(payload);
                    if (ctrl == null) return;
                    // The action is matched case-insensitively; a missing action becomes empty and
                    // is ignored, as are actions other than error and cancel.
                    var action = (ctrl.Action ?? "").ToLowerInvariant();
                    if (action is "error" or "cancel")
                    {
                        if (_pendingAccepts.TryRemove(ctrl.TransferId, out var tcA))
                            tcA.TrySetResult(new FileAcceptDto { TransferId = ctrl.TransferId, Accepted = false, Reason = ctrl.Message ?? "传输被取消" });

                        if (_pendingCompletes.TryRemove(ctrl.TransferId, out var tcC))
                            tcC.TrySetException(new IOException(ctrl.Message ?? "远程传输异常"));

                        if (_activeDownloads.TryRemove(ctrl.TransferId, out var stoppedDownload))
                        {
                            // A running download is closed, its part file deleted and its DoneTcs
                            // set to false, which ends its poll loop.
                            stoppedDownload.Dispose();
                            try { if (File.Exists(stoppedDownload.PartPath)) File.Delete(stoppedDownload.PartPath); } catch { }
                            stoppedDownload.DoneTcs.TrySetResult(false);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Flattens dropped paths breadth-first into one item per file plus one per folder with
        /// nothing readable inside, building each remote destination folder alongside. It stops
        /// adding at 8000 items, and unreadable paths or folders are skipped without error.
        /// </summary>
        private static UploadPlan BuildLocalUploadPlan(IReadOnlyList<string> localPaths, string remoteTargetDir)
        {
            var items = new List<UploadPlanItem>();
            long total = 0;
            const int maxItems = 8000;

            foreach (var p in localPaths)
            {
                if (items.Count >= maxItems || string.IsNullOrWhiteSpace(p)) continue;
                try
                {
                    if (File.Exists(p))
                    {
                        var fi = new FileInfo(p);
                        // A dropped file goes straight into the target folder under its own name.
                        items.Add(new UploadPlanItem(fi.FullName, remoteTargetDir, fi.Name, fi.Name, fi.Length, false));
                        total += fi.Length;
                    }
                    else if (Directory.Exists(p))
                    {
                        var rootDir = new DirectoryInfo(p);
                        // A dropped folder is recreated under the target, e.g. "C:\Work\Docs" with
                        // target "D:\in" maps to "D:\in\Docs".
                        var folderRemote = CombineRemotePath(remoteTargetDir, rootDir.Name);
                        var q = new Queue<(DirectoryInfo Dir, string RemoteDir, string RelativePath)>();
                        // Each queue entry holds the local folder, its remote counterpart and the
                        // display path starting at the dropped folder's name.
                        q.Enqueue((rootDir, folderRemote, rootDir.Name));

                        while (q.Count > 0 && items.Count < maxItems)
                        {
                            var (dir, remoteDir, rel) = q.Dequeue();
                            bool hasChild = false;
                            try
                            {
                                foreach (var sub in dir.EnumerateDirectories())
                                {
                                    // Symbolic links and junctions are not followed, so a link
                                    // pointing back up the tree cannot make the walk loop forever.
                                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                                    // Any subfolder counts as content, so a folder holding only
                                    // subfolders gets no item of its own; its leaves carry the
                                    // structure.
                                    hasChild = true;
                                    q.Enqueue((sub, CombineRemotePath(remoteDir, sub.Name), rel + "\\" + sub.Name));
                                }
                            }
                            catch { }

                            try
                            {
                                foreach (var f in dir.EnumerateFiles())
                                {
                                    if (items.Count >= maxItems) break;
                                    hasChild = true;
                                    items.Add(new UploadPlanItem(f.FullName, remoteDir, f.Name, rel + "\\" + f.Name, f.Length, false));
                                    total += f.Length;
                                }
                            }
                            catch { }

                            // With nothing readable inside, the folder becomes an empty-folder
                            // item with no name and size 0, so it still exists on the remote.
                            if (!hasChild && items.Count < maxItems)
                                items.Add(new UploadPlanItem(dir.FullName, remoteDir, "", rel, 0, true));
                        }
                    }
                }
                catch { }
            }
            return new UploadPlan(items, total);
        }

        private static string CombineRemotePath(string baseDir, string childName)
        {
            // A blank base returns the child name as given; otherwise trailing separators are
            // trimmed and the cleaned name is joined with a backslash, e.g. "D:\in\" and "Docs"
            // give "D:\in\Docs".
            if (string.IsNullOrWhiteSpace(baseDir)) return childName;
            return baseDir.TrimEnd('\\', '/') + "\\" + SanitizeName(childName);
        }

        private static string NormalizeRelativePath(string? rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return "";
            // Splits on either separator and drops "." and ".." segments, e.g. "a/../b\c.txt"
            // becomes "a\b\c.txt" on Windows, which keeps the result under its base folder.
            var parts = rel.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p != "." && p != "..")
                .Select(SanitizeName)
                .ToArray();
            return parts.Length == 0 ? "" : Path.Combine(parts);
        }

        private static string SanitizeName(string name)
        {
            // Keeps only the last path segment, e.g. "x\y\z.txt" gives "z.txt" on Windows; null is
            // treated as "item".
            string n = Path.GetFileName(name ?? "item");
            // Every character the platform forbids in file names becomes an underscore.
            foreach (var ch in Path.GetInvalidFileNameChars()) n = n.Replace(ch, '_');
            // A name that ends up blank, such as one ending in a separator, becomes "item".
            return string.IsNullOrWhiteSpace(n) ? "item" : n;
        }

        private static string MakeUniqueFilePath(string dir, string fileName)
        {
            string target = Path.Combine(dir, fileName);
            // E.g. with "report.txt" present, tries "report (1).txt" up to "report (999).txt",
            // then falls back to a GUID suffix.
            if (!File.Exists(target)) return target;
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            for (int i = 1; i < 1000; i++)
            {
                target = Path.Combine(dir, $"{baseName} ({i}){ext}");
                if (!File.Exists(target)) return target;
            }
            return Path.Combine(dir, $"{baseName}_{Guid.NewGuid():N}{ext}");
        }

        private static string MakeUniqueDirectoryPath(string parentDir, string dirName)
        {
            string target = Path.Combine(parentDir, dirName);
            // Same numbering as for files, applied to the whole folder name without splitting off
            // an extension.
            if (!Directory.Exists(target)) return target;
            for (int i = 1; i < 1000; i++)
            {
                target = Path.Combine(parentDir, $"{dirName} ({i})");
                if (!Directory.Exists(target)) return target;
            }
            return Path.Combine(parentDir, $"{dirName}_{Guid.NewGuid():N}");
        }

        private static double ComputeSpeed(long bytes, Stopwatch sw)
        {
            double sec = sw.Elapsed.TotalSeconds;
            // Average bytes per second since the batch stopwatch started, e.g. 10 MB after 4 s
            // gives 2.5 MB/s; under 50 ms it returns 0, so the first moments do not show huge
            // rates.
            return sec > 0.05 ? bytes / sec : 0;
        }

        /// <summary>
        /// Returns the task's result if it finishes first, null if the timeout wins, and throws
        /// OperationCanceledException if ct was cancelled; a faulted task rethrows its exception.
        /// </summary>
        private static async Task<T?> WaitWithTimeoutAsync<T>(Task<T> task, int timeoutMs, CancellationToken ct) where T : class
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var delay = Task.Delay(timeoutMs, cts.Token);
            var winner = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (winner == task)
            {
                // Cancelling the linked source stops the pending delay, so its timer is released
                // right away.
                cts.Cancel();
                return await task.ConfigureAwait(false);
            }
            // The delay also ends early when ct is cancelled; this check tells that apart from a
            // real timeout.
            ct.ThrowIfCancellationRequested();
            return null;
        }

        private Task<bool> SendJsonFilePacketAsync<T>(PacketType type, T obj, CancellationToken ct)
        {
            // Serialized with the shared packet options, so field naming matches the other JSON
            // packets.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(obj, PacketCodec.JsonOptions);
            return _session.SendFilePacketAsync(type, bytes, ct);
        }

        private void EmitProgress(PcTransferProgress p)
        {
            // A throwing listener cannot break the transfer loops or the packet handler.
            try { ProgressChanged?.Invoke(p); } catch { }
        }

        public void Dispose()
        {
            // Only the first call does anything; the volatile flag is also what the public entry
            // points check.
            if (_disposed) return;
            _disposed = true;
            // Cancels the running batch and sends the cancel notice before the handler is
            // detached.
            CancelCurrent();
            _session.FilePacketReceived -= OnFilePacketReceived;
            // Waiters are cancelled so that any awaiting loop wakes at once instead of waiting for
            // its timeout.
            foreach (var kv in _pendingAccepts) kv.Value.TrySetCanceled();
            _pendingAccepts.Clear();
            foreach (var kv in _pendingCompletes) kv.Value.TrySetCanceled();
            _pendingCompletes.Clear();
            // Open part files are closed but left on disk.
            foreach (var kv in _activeDownloads) kv.Value.Dispose();
            _activeDownloads.Clear();
            try { _batchLock.Dispose(); } catch { }
        }

        /// <summary>
        /// State of one download: where chunks are written, where the file ends up, and a
        /// completion source resolved with true on success or false on failure.
        /// </summary>
        private sealed class ActiveIncomingFile : IDisposable
        {
            public string TransferId { get; init; } = "";
            public string PartPath { get; init; } = "";
            public string FinalPath { get; init; } = "";
            public long TotalSize { get; init; }
            /// <summary>
            /// A plain field, not a property, so Volatile.Read and Volatile.Write can take it by
            /// reference across the handler and loop threads.
            /// </summary>
            public long ReceivedBytes;
            public FileStream? Stream { get; set; }
            public TaskCompletionSource<bool> DoneTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Can be called more than once; the stream is nulled after the first close.
            /// </summary>
            public void Dispose()
            {
                try { Stream?.Dispose(); } catch { }
                Stream = null;
            }
        }

        /// <summary>
        /// For empty-folder items FileName is empty, Size is 0 and LocalFullPath is the folder
        /// itself; DisplayName is the path shown in progress.
        /// </summary>
        private sealed record UploadPlanItem(
            string LocalFullPath,
            string RemoteDestDir,
            string FileName,
            string DisplayName,
            long Size,
            bool IsEmptyDir);

        private sealed record UploadPlan(List<UploadPlanItem> Items, long TotalBytes);

        /// <summary>
        /// IsFolderChild marks files expanded from a remote folder, whose local path is final and
        /// is not renamed on a clash.
        /// </summary>
        private sealed record DownloadPlanItem(
            string RemoteFullPath,
            string LocalFinalPath,
            string DisplayName,
            long Size,
            bool IsFolderChild);
    }
}
