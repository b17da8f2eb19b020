/*
 * Routes each accepted connection by its first packet and holds the per-session helpers that move
 * encoded video and drag-and-drop replies onto the session writer. A background drain thread,
 * owned by VideoEmitScope, blocks on the pipelined encoder and waits for a free video slot. It
 * then hands each packet to EmitPacket, which builds the payload, stamps a sequence number and
 * session clock time, queues it and wakes the writer. The drag scopes resolve a screen point
 * through the shell resolver and reply with a control packet unless the session was cancelled in
 * the meantime. Starting a new full session cancels the previous one under a lock.
 */
using System.Buffers.Binary;
using CyviVia.Core.Codecs;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

/// <summary>Serveur simple “desktop sharing” : accepte une session, envoie des frames JPEG et reçoit clavier/souris.</summary>
public sealed partial class RemoteHostServer : IDisposable
{
    private sealed class VideoEmitScope
    {
        /// <summary>
        /// EmitPacket runs on the drain thread, so these counters are updated with Interlocked and
        /// Volatile.
        /// </summary>
        public int videoSeqCounter;
        public int framesInWindow;
        public long bytesInWindow;
        public long lastEmitTickMs;
        public CancellationTokenSource? asyncDrainCts;
        public Thread? asyncDrainThread;
        public IAsyncPipelinedVideoEncoder? asyncDrainBoundEncoder;
        /// <summary>
        /// A nonzero value marks the next drained packet as a duplicate; DrainLoop clears it with
        /// Interlocked.Exchange, so one request affects exactly one packet.
        /// </summary>
        public int pendingKeepaliveDuplicate;
        public int lastSubmittedDisplayId;
        public SessionScope session = null!;

        internal void EmitPacket(EncodedVideoPacket pkt, int dispId, bool isDuplicate = false)
        {
            // Duplicates keep the encoder's flags plus bit 4, and the same flags go into both the
            // payload and the outbound packet header.
            var flags = isDuplicate ? (byte)(pkt.Flags | 4) : pkt.Flags;
            var payload = PacketCodec.BuildVideoFramePayload(
                (ushort)pkt.Width,
                (ushort)pkt.Height,
                pkt.CodecId,
                flags,
                (ushort)dispId,
                pkt.Data);
            // The int counter is cut to 16 bits, so sequence numbers wrap: the 65536th increment
            // yields 0 and the next yields 1.
            var seq = (ushort)Interlocked.Increment(ref videoSeqCounter);
            session.writer.videoQueue.Enqueue(new OutboundPacket(
                PacketType.VideoFrame,
                payload,
                flags,
                seq,
                (uint)session.swClock.ElapsedMilliseconds));
            // Release comes after Enqueue so the writer, once woken, finds the packet already
            // queued.
            session.writer.writerSignal.Release();
            // Duplicates add to the byte total but not the frame count, so a window's frame count
            // reflects only new frames.
            if (!isDuplicate)
                Interlocked.Increment(ref framesInWindow);
            Interlocked.Add(ref bytesInWindow, payload.Length);
            Volatile.Write(ref lastEmitTickMs, Environment.TickCount64);
        }

        internal void StopAsyncDrain()
        {
            // The fields are cleared before cancelling, so a following EnsureAsyncDrain never sees
            // the old thread as reusable.
            var cts = asyncDrainCts;
            var thread = asyncDrainThread;
            asyncDrainCts = null;
            asyncDrainThread = null;
            asyncDrainBoundEncoder = null;
            if (cts is not null)
            {
                try { cts.Cancel(); } catch { }
            }

            if (thread is not null && thread.IsAlive)
            {
                // Join waits at most 300 ms; a thread still blocked after that is left to finish
                // on its own, and as a background thread it does not keep the process alive.
                try { thread.Join(300); } catch { }
            }

            // The token source is disposed only after the join attempt, so the loop has normally
            // seen the cancellation before its source goes away.
            try { cts?.Dispose(); } catch { }
        }

        internal void EnsureAsyncDrain(IAsyncPipelinedVideoEncoder pipelined)
        {
            // The running drain is reused only when it serves this exact encoder instance and is
            // still alive; a different encoder or a dead thread gets a fresh worker.
            if (ReferenceEquals(asyncDrainBoundEncoder, pipelined) && (asyncDrainThread?.IsAlive ?? false))
                return;

            StopAsyncDrain();
            // Linked to the session token, so ending the session also stops the drain without an
            // explicit StopAsyncDrain.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(session.sessionToken);
            var worker = new AsyncDrainScope
            {
                emitter = this,
                pipelined = pipelined,
                dCt = cts.Token,
            };
            asyncDrainCts = cts;
            asyncDrainBoundEncoder = pipelined;
            asyncDrainThread = new Thread(worker.DrainLoop)
            {
                Name = "CyviVia-VideoEncodeDrain",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
            };
            asyncDrainThread.Start();
        }
    }

    private sealed class AsyncDrainScope
    {
        public IAsyncPipelinedVideoEncoder pipelined = null!;
        public CancellationToken dCt;
        public VideoEmitScope emitter = null!;

        internal void DrainLoop()
        {
            nint mmcssHandle = IntPtr.Zero;
            try
            {
                uint taskIndex = 0;
                try
                {
                    // Registers the thread with the Windows multimedia class scheduler; on failure
                    // the handle stays zero, scheduling stays normal, and the finally block skips
                    // the revert.
                    mmcssHandle = AvSetMmThreadCharacteristicsW("Games", ref taskIndex);
                }
                catch
                {
                }

                while (!dCt.IsCancellationRequested)
                {
                    var pkt = pipelined.WaitForNextEncodedPacket(dCt);
                    // Nothing is emitted for a missing or empty packet; the loop checks
                    // cancellation again and waits for the next one.
                    if (pkt is null || pkt.Data.Length == 0)
                        continue;

                    var isDuplicate = Interlocked.Exchange(ref emitter.pendingKeepaliveDuplicate, 0) != 0;
                    // Blocks until the writer frees a video slot, which limits encoder output to
                    // the send rate; cancellation throws here and ends the loop.
                    emitter.session.writer.videoSlotFree.Wait(dCt);
                    // The display id is read at emit time, so the packet is tagged with the
                    // display most recently submitted.
                    emitter.EmitPacket(pkt, Volatile.Read(ref emitter.lastSubmittedDisplayId), isDuplicate);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                if (mmcssHandle != IntPtr.Zero)
                {
                    try { AvRevertMmThreadCharacteristics(mmcssHandle); } catch { }
                }
            }
        }
    }

    private sealed class StreamConfigScope
    {
        public StreamConfigDto scfg = null!;
        public SessionScope session = null!;
    }

    private sealed class DragDropTargetScope
    {
        public DragDropTargetReqDto ddReq = null!;
        public StreamConfigScope config = null!;

        /// <summary>
        /// Predicate that selects the display whose id the request names.
        /// </summary>
        internal bool MatchesDisplay(DisplayInfoDto d) => d.Id == ddReq.DisplayId;
    }

    private sealed class DropTargetResolveScope
    {
        public int sx;
        public int sy;
        public string fallbackDir = null!;
        public DragDropTargetScope request = null!;

        internal void ResolveAndReply()
        {
            var target = ShellDropTargetResolver.ResolveDropTargetSmart(sx, sy, fallbackDir);
            var session = request.config.session;
            // Resolution can take time, so the check comes afterwards to avoid replying on a
            // session that has already ended.
            if (session.sessionToken.IsCancellationRequested)
                return;

            session.writer.SendControl(PacketType.DragDropTargetResp, new DragDropTargetRespDto
            {
                ReqId = request.ddReq.ReqId,
                TargetDir = target.TargetDir,
                DisplayLabel = target.DisplayLabel,
                TargetKind = target.TargetKind,
            });
        }
    }

    private sealed class DragOutProbeScope
    {
        public DragOutProbeReqDto probeReq = null!;
        public StreamConfigScope config = null!;

        internal bool MatchesDisplay(DisplayInfoDto d) => d.Id == probeReq.DisplayId;
    }

    private sealed class DragOutProbeResolveScope
    {
        public int sx;
        public int sy;
        public DisplayInfoDto targetDisp = null!;
        public DragOutProbeScope probe = null!;

        internal void ProbeAndReply()
        {
            var source = ShellDropTargetResolver.QueryDragSourceSmart(sx, sy);
            var session = probe.config.session;
            // Only when files lie under the point and the session holds control does the host feed
            // a synthetic key packet and mouse packet through the same input handler used for
            // client input, on the target display.
            if (source.HasFiles && session.grantedControl)
            {
                var keyPacket = new byte[8];
                keyPacket[0] = 3;
                // 27 = Escape
                BinaryPrimitives.WriteUInt16BigEndian(keyPacket.AsSpan(2, 2), 27);
                session.writer.server._input.HandleKeyPacket(keyPacket);

                var mousePacket = new byte[16];
                mousePacket[0] = 4;
                mousePacket[1] = 1;
                BinaryPrimitives.WriteSingleBigEndian(mousePacket.AsSpan(4, 4), -1f);
                BinaryPrimitives.WriteSingleBigEndian(mousePacket.AsSpan(8, 4), -1f);
                session.writer.server._input.HandleMousePacket(mousePacket, targetDisp);
            }

            if (session.sessionToken.IsCancellationRequested)
                return;

            session.writer.SendControl(PacketType.DragOutProbeResp, new DragOutProbeRespDto
            {
                ReqId = probe.probeReq.ReqId,
                HasFiles = source.HasFiles,
                Items = source.Items,
                TotalBytes = source.TotalBytes,
                SourceLabel = source.SourceLabel,
            });
        }
    }

    /// <summary>Lit le premier paquet (10 s max) puis dirige la connexion : alimentation rapide, envoi de fichier rapide ou session complète.</summary>
    private async Task HandleIncomingConnectionAsync(
        IRemoteTransport transport,
        int? bitrateCapKbps,
        CancellationToken serverCt)
    {
        PacketFrame? first;
        try
        {
            // The linked source limits the hello read to ten seconds and still honours server
            // shutdown.
            using var helloCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            helloCts.CancelAfter(TimeSpan.FromSeconds(10));
            first = await PacketCodec.ReadPacketAsync(transport.Stream, helloCts.Token).ConfigureAwait(false);
        }
        catch
        {
            // A timeout, a cancellation or a read error all end here: the transport is disposed
            // and no reply is sent.
            await transport.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // A null frame also closes the connection without a reply.
        if (first is null)
        {
            await transport.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // Quick requests are handled without a session and never touch _activeSessionCts, so they
        // do not interrupt a running session.
        if (first.Value.Type == PacketType.QuickPower)
        {
            await HandleQuickPowerPacketAsync(transport, first.Value, serverCt).ConfigureAwait(false);
            return;
        }

        if (first.Value.Type == PacketType.QuickFilePush)
        {
            await HandleQuickFilePushPacketAsync(transport, first.Value, serverCt).ConfigureAwait(false);
            return;
        }

        // Any other first packet type is refused by closing the transport.
        if (first.Value.Type != PacketType.Hello)
        {
            await transport.DisposeAsync().ConfigureAwait(false);
            return;
        }

        CancellationTokenSource sessionCts;
        lock (_sessionLock)
        {
            try
            {
                // Only one full session runs at a time: the previous one is cancelled before the
                // new source is published, and _sessionLock keeps two concurrent hellos from both
                // surviving.
                _activeSessionCts?.Cancel();
            }
            catch
            {
            }

            // Linked to serverCt, so server shutdown also ends the session.
            sessionCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            _activeSessionCts = sessionCts;
        }

        await HandleSessionAsync(transport, first.Value, sessionCts.Token, bitrateCapKbps).ConfigureAwait(false);
    }
}
