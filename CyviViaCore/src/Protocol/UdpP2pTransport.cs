/*
 * Provides a reliable, ordered byte stream between two peers over one UDP socket, exposed through
 * the Stream property. Writes are cut into data packets of up to 1200 bytes, numbered from 1. Each
 * packet stays in _sentUnacked until it is acknowledged, and a congestion window counted in
 * packets limits how many may be in flight. A receive thread puts incoming data back in order into
 * a 2 MiB ring that reads drain, and answers with a cumulative ack plus a 64-bit selective mask. A
 * timer thread ticking about every 8 ms sends delayed acks, retransmits packets that have timed
 * out, repeats punch responses until data arrives, sends keepalives and closes the link after 15
 * seconds without incoming packets. UdpP2pWire.TryParseHeader checks each header against a tag
 * computed from the session token, and packets it rejects are skipped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CyviVia.Core.Protocol;

/// <summary>
/// The constructor starts both background threads at once. DisposeAsync sends a close packet, then
/// waits briefly for the threads to stop.
/// </summary>
public sealed class UdpP2pTransport : IRemoteTransport, IAsyncDisposable
{
    private readonly Socket _socket;
    /// <summary>
    /// Volatile because the receive thread may replace the endpoint while writer and timer threads
    /// are reading it.
    /// </summary>
    private volatile IPEndPoint _remote;
    private readonly uint _sessionTag;
    private readonly byte[] _sessionTokenBytes;
    /// <summary>
    /// 1 for the host and 2 otherwise. It is sent in the sequence field of punch packets, so a peer
    /// drops punches that carry its own role.
    /// </summary>
    private readonly uint _localRole;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// When above zero, that fraction of data sends, first sends and retransmits alike, never
    /// reaches the socket. The chunk stays unacked, so the timer resends it later.
    /// </summary>
    public double SimulatedSendDropRate { get; set; }
    private readonly ReliableUdpStream _stream;

    public string TransportName { get; }
    public string RemoteEndpointDescription
    {
        get
        {
            var remote = _remote;
            return remote.AddressFamily == AddressFamily.InterNetworkV6
                ? $"[{remote.Address}]:{remote.Port}"
                : $"{remote.Address}:{remote.Port}";
        }
    }

    public Stream Stream => _stream;
    /// <summary>
    /// Turns false as soon as CloseInternal runs, whether the cause is a local dispose, a peer
    /// close, a send error or an idle timeout.
    /// </summary>
    public bool IsConnected => !_closed;
    public long TotalRetransmits => Volatile.Read(ref _totalRetransmits);

    /// <summary>
    /// Once set, it stops the startup punch responses and stops incoming punch responses from
    /// moving _remote.
    /// </summary>
    private volatile bool _hasReceivedData;
    private int _startupConfirmCount = 0;
    /// <summary>
    /// The first startup punch response goes out about 15 ms after construction, because _clock
    /// starts when the fields are initialised.
    /// </summary>
    private long _nextStartupConfirmMs = 15;
    /// <summary>
    /// Counts acked packets during congestion avoidance, where the window grows by 4 only after
    /// about half a window's worth of acks.
    /// </summary>
    private int _cwndAckCounter = 0;
    /// <summary>
    /// Window bounds in packets, not bytes; with 1200-byte chunks, 480 packets is about 576,000
    /// bytes in flight.
    /// </summary>
    private const int MinCwnd = 36;
    private const int MaxCwnd = 480;
    private long _lastCongestionDecayMs = 0;
    /// <summary>
    /// Delayed-ack state: in-order chunks are acked after 8 arrive, or by the timer 8 ms after the
    /// last ack.
    /// </summary>
    private int _rxChunksSinceAck = 0;
    private long _lastAckSentMs = 0;
    private volatile bool _ackPending = false;

    /// <summary>
    /// Datagram is the complete packet and is resent unchanged. LastSentMs drives both retransmit
    /// timers, and a RetransmitCount above zero keeps the chunk out of RTT sampling.
    /// </summary>
    private sealed class SentChunk
    {
        public uint Seq;
        public byte[] Datagram = Array.Empty<byte>();
        public long FirstSentMs;
        public long LastSentMs;
        public int RetransmitCount;
    }

    /// <summary>
    /// Keyed by sequence number and touched by writers, the receive thread and the timer thread.
    /// Its Count is the number of packets in flight that is compared with _cwnd.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, SentChunk> _sentUnacked = new();
    private readonly object _sendLock = new();
    /// <summary>
    /// Starts set. Ack handling sets it when packets leave the window, and CloseInternal sets it so
    /// blocked writers wake up.
    /// </summary>
    private readonly ManualResetEventSlim _windowSpaceEvent = new(true);
    /// <summary>
    /// Sender and receiver both start at 1, so a cumulative ack of 0 means nothing has arrived yet.
    /// </summary>
    private uint _nextSendSeq = 1;
    /// <summary>
    /// 80 is below the ssthresh of 280, so the link starts in slow start. The starting RTT estimate
    /// of 30 ms gives a first retransmit timeout of 66 ms.
    /// </summary>
    private int _cwnd = 80;
    private int _ssthresh = 280;
    private double _srttMs = 30.0;

    private readonly object _recvLock = new();
    /// <summary>
    /// Holds payloads that arrived ahead of _nextExpectedSeq, at most 1024 sequence numbers ahead,
    /// until the gap fills.
    /// </summary>
    private readonly Dictionary<uint, byte[]> _oooMap = new();
    private uint _nextExpectedSeq = 1;

    /// <summary>
    /// _rxHead is the index of the oldest unread byte and _rxCount is the number of unread bytes;
    /// both are guarded by _recvLock.
    /// </summary>
    private readonly byte[] _rxRing = new byte[2097152];
    private int _rxHead;
    private int _rxCount;
    /// <summary>
    /// Kept set while the ring holds unread bytes, so readers wait only when it is empty.
    /// </summary>
    private readonly ManualResetEventSlim _rxDataEvent = new(false);

    /// <summary>
    /// Last receive and send times, used for the 15-second idle close and the 3.5-second keepalive.
    /// </summary>
    private long _lastRxPacketMs;
    private long _lastTxPacketMs;
    private readonly Thread _rxThread;
    private readonly Thread _timerThread;
    private readonly CancellationTokenSource _cts = new();
    private volatile bool _closed;
    private readonly Random _dropRng = new(1337);
    private long _totalRetransmits = 0;

    public UdpP2pTransport(Socket socket, IPEndPoint remoteEndPoint, string sessionToken, bool isHost, string? transportName = null)
    {
        _socket = socket;
        _remote = remoteEndPoint;
        _sessionTag = UdpP2pWire.ComputeSessionTag(sessionToken);
        _sessionTokenBytes = Encoding.UTF8.GetBytes(sessionToken);
        _localRole = isHost ? 1u : 2u;

        bool isIpv6 = remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6;
        TransportName = transportName ?? (isIpv6 ? "P2P-UDP-IPv6" : "P2P-UDP-IPv4");

        try
        {
            // A failure in either try block is ignored, and the socket keeps its defaults.
            _socket.ReceiveBufferSize = 2 * 1024 * 1024;
            _socket.SendBufferSize = 2 * 1024 * 1024;
            // The type-of-service option is set only when the peer uses IPv4.
            if (!isIpv6) {
                _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 184);
            }
        }
        catch { }
        try { _socket.IOControl((IOControlCode)unchecked((int)0x9800000C), new byte[1], null); } catch { }

        // Both timestamps start now, so the idle and keepalive timers count from construction.
        _lastRxPacketMs = _clock.ElapsedMilliseconds;
        _lastTxPacketMs = _lastRxPacketMs;

        // The stream is created before the threads start, so Stream is ready as soon as the
        // constructor returns.
        _stream = new ReliableUdpStream(this);
        _rxThread = new Thread(ReceiveLoop) { Name = "CyviVia-UdpP2p-Rx", IsBackground = true, Priority = ThreadPriority.AboveNormal };
        _timerThread = new Thread(TimerLoop) { Name = "CyviVia-UdpP2p-Timer", IsBackground = true, Priority = ThreadPriority.AboveNormal };
        _rxThread.Start();
        _timerThread.Start();
    }

    private void SendDatagramRaw(byte[] datagram, bool isData = false, IPEndPoint? targetOverride = null)
    {
        // A close packet is sent through _socket directly, because CloseInternal sets _closed
        // first and this method would drop it.
        if (_closed) return;
        if (isData && SimulatedSendDropRate > 0)
        {
            // A dropped packet does not update _lastTxPacketMs, so it does not delay a keepalive.
            if (_dropRng.NextDouble() < SimulatedSendDropRate) return;
        }

        try
        {
            _socket.SendTo(datagram, targetOverride ?? _remote);
            Volatile.Write(ref _lastTxPacketMs, _clock.ElapsedMilliseconds);
        }
        catch
        {
            // Any send failure closes the transport without sending a close packet.
            if (!_closed) CloseInternal(false);
        }
    }

    /// <summary>
    /// Returns once every chunk has been handed to the socket, not once it has been acknowledged.
    /// Throws IOException if the transport closes partway through.
    /// </summary>
    internal void WriteBytesBlocking(ReadOnlySpan<byte> data, CancellationToken ct)
    {
        int offset = 0;
        while (offset < data.Length)
        {
            if (_closed) throw new IOException("UDP P2P transport closed");
            ct.ThrowIfCancellationRequested();

            while (!_closed && _sentUnacked.Count >= Volatile.Read(ref _cwnd))
            {
                ct.ThrowIfCancellationRequested();
                // Resetting and then checking again means an ack that arrives between the check
                // and the reset still leaves the event set, so no wakeup is lost.
                _windowSpaceEvent.Reset();
                if (_sentUnacked.Count >= Volatile.Read(ref _cwnd))
                {
                    // The 15 ms limit also lets the loop notice _closed and cancellation.
                    _windowSpaceEvent.Wait(15, ct);
                }
            }
            if (_closed) throw new IOException("UDP P2P transport closed");

            // 3000 bytes go out as three packets of 1200, 1200 and 600 bytes with consecutive
            // sequence numbers.
            int chunk = Math.Min(1200, data.Length - offset);
            uint seq;
            byte[] datagram;
            long now = _clock.ElapsedMilliseconds;

            // The lock gives concurrent writers distinct sequence numbers. It also stores the
            // chunk before sending, so an ack cannot arrive for a packet that is not yet tracked.
            lock (_sendLock)
            {
                seq = _nextSendSeq++;
                // The low 32 bits of the send time go in the mask field of data packets.
                datagram = UdpP2pWire.BuildPacket(_sessionTag, UdpP2pWire.PacketKind.Data, 0, seq, (ulong)(now & 0xFFFFFFFFL), data.Slice(offset, chunk));
                var sentChunk = new SentChunk
                {
                    Seq = seq,
                    Datagram = datagram,
                    FirstSentMs = now,
                    LastSentMs = now
                };
                _sentUnacked[seq] = sentChunk;
            }

            SendDatagramRaw(datagram, isData: true);
            offset += chunk;
        }
    }

    /// <summary>
    /// Returns between 1 and dest.Length bytes, or 0 only when the ring is empty and the transport
    /// is closed, which a Stream reader treats as end of stream.
    /// </summary>
    internal int ReadBytesBlocking(Span<byte> dest, CancellationToken ct)
    {
        if (dest.Length == 0) return 0;
        while (true)
        {
            lock (_recvLock)
            {
                if (_rxCount > 0)
                {
                    int take = Math.Min(dest.Length, _rxCount);
                    // The copy is split at the end of the ring. With head at length−100, 300 bytes
                    // unread and a 500-byte dest, 100 bytes come from the end, 200 from index 0,
                    // and head becomes 200.
                    int first = Math.Min(take, _rxRing.Length - _rxHead);
                    new ReadOnlySpan<byte>(_rxRing, _rxHead, first).CopyTo(dest.Slice(0, first));
                    int remaining = take - first;
                    if (remaining > 0)
                    {
                        new ReadOnlySpan<byte>(_rxRing, 0, remaining).CopyTo(dest.Slice(first, remaining));
                    }
                    _rxHead = (_rxHead + take) % _rxRing.Length;
                    _rxCount -= take;
                    if (_rxCount == 0) _rxDataEvent.Reset();
                    return take;
                }
                if (_closed) return 0;
            }

            ct.ThrowIfCancellationRequested();
            // The 40 ms limit bounds how long a reader sleeps before it checks _closed again.
            _rxDataEvent.Wait(40, ct);
        }
    }

    private void ReceiveLoop()
    {
        // Large enough for a 1200-byte payload plus the header.
        var recvBuf = new byte[2048];
        var anyEp = _remote.AddressFamily == AddressFamily.InterNetworkV6 ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
        while (!_closed && !_cts.IsCancellationRequested)
        {
            try
            {
                EndPoint recvEp = anyEp;
                int n = _socket.ReceiveFrom(recvBuf, ref recvEp);
                // Datagrams shorter than a header, or whose header fails the tag check, are
                // skipped without touching any state.
                if (n < UdpP2pWire.HeaderSize) continue;

                if (!UdpP2pWire.TryParseHeader(recvBuf.AsSpan(0, n), _sessionTag, out var kind, out var version, out var dataLen, out var seq, out var ackMask))
                {
                    continue;
                }

                var remoteIpEp = recvEp as IPEndPoint;
                // Any packet that passes the header check refreshes the idle timer, whatever its
                // kind.
                Volatile.Write(ref _lastRxPacketMs, _clock.ElapsedMilliseconds);

                switch (kind)
                {
                    case UdpP2pWire.PacketKind.Data:
                        if (remoteIpEp != null && !remoteIpEp.Equals(_remote)) _remote = remoteIpEp;
                        _hasReceivedData = true;
                        if (dataLen > 0) HandleIncomingData(seq, recvBuf.AsSpan(UdpP2pWire.HeaderSize, dataLen));
                        break;

                    case UdpP2pWire.PacketKind.Ack:
                        if (remoteIpEp != null && !remoteIpEp.Equals(_remote)) _remote = remoteIpEp;
                        HandleIncomingAck(seq, ackMask);
                        break;

                    case UdpP2pWire.PacketKind.PunchRequest:
                    case UdpP2pWire.PacketKind.PunchResponse:
                        // The sequence field carries the sender's role. A punch is accepted only
                        // if that role differs from ours and the payload is exactly the session
                        // token bytes.
                        if (seq != _localRole && dataLen == _sessionTokenBytes.Length && recvBuf.AsSpan(UdpP2pWire.HeaderSize, dataLen).SequenceEqual(_sessionTokenBytes))
                        {
                            var targetEp = remoteIpEp ?? _remote;
                            // A response may move _remote only until the first data packet
                            // arrives; after that the endpoint stays fixed against punches.
                            if (kind == UdpP2pWire.PacketKind.PunchResponse && !_hasReceivedData && remoteIpEp != null) _remote = remoteIpEp;
                            // Only a request is answered: answering a response too would bounce
                            // responses between the two peers for as long as they run.
                            if (kind == UdpP2pWire.PacketKind.PunchRequest)
                            {
                                var pongResp = UdpP2pWire.BuildPacket(_sessionTag, UdpP2pWire.PacketKind.PunchResponse, 0, _localRole, 0, _sessionTokenBytes);
                                // The reply goes to the address the request came from, which can
                                // differ from _remote.
                                SendDatagramRaw(pongResp, targetOverride: targetEp);
                            }
                        }
                        break;

                    case UdpP2pWire.PacketKind.Keepalive:
                        if (remoteIpEp != null && !remoteIpEp.Equals(_remote)) _remote = remoteIpEp;
                        // Answering a keepalive with an ack gives the sender incoming traffic, so
                        // its idle timer does not close the link.
                        SendAckNow();
                        break;

                    case UdpP2pWire.PacketKind.Close:
                        // A close from any other endpoint is ignored, and the loop keeps running.
                        if (remoteIpEp == null || remoteIpEp.Equals(_remote))
                        {
                            CloseInternal(false);
                            return;
                        }
                        break;
                }
            }
            catch (SocketException)
            {
                if (_closed) break;
                // The short sleep stops a repeating socket error from spinning the thread.
                Thread.Sleep(5);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                if (_closed) break;
            }
        }
    }

    /// <summary>
    /// Acks are sent after the lock is released, because SendAckNow takes _recvLock itself.
    /// </summary>
    private void HandleIncomingData(uint seq, ReadOnlySpan<byte> payload)
    {
        bool shouldAckImmediately = false;

        lock (_recvLock)
        {
            if (seq < _nextExpectedSeq)
            {
                // A duplicate means our earlier ack was probably lost, so we ack again at once.
                shouldAckImmediately = true;
            }
            else if (seq == _nextExpectedSeq)
            {
                // An in-order packet is dropped unless 64 KiB of ring space would remain after it.
                // No ack is sent, so the sender's timer resends it once readers have freed space.
                if (_rxRing.Length - _rxCount < payload.Length + 65536) return;
                AppendToRxRingLocked(payload);
                _nextExpectedSeq++;

                // Pulls any buffered successors into the ring, stopping at the first gap or when
                // the ring is full. Payloads that do not fit stay in the map.
                while (_oooMap.TryGetValue(_nextExpectedSeq, out var oooPayload))
                {
                    if (_rxRing.Length - _rxCount < oooPayload.Length) break;
                    _oooMap.Remove(_nextExpectedSeq);
                    AppendToRxRingLocked(oooPayload);
                    _nextExpectedSeq++;
                }

                _rxDataEvent.Set();
                _rxChunksSinceAck++;
                _ackPending = true;

                // Acking at once when gaps remain lets the sender learn about holes quickly, and
                // acking every 8 chunks limits ack traffic.
                if (_rxChunksSinceAck >= 8 || _oooMap.Count > 0)
                {
                    shouldAckImmediately = true;
                }
            }
            else if (seq - _nextExpectedSeq < 1024u)
            {
                // A packet more than 1024 ahead is skipped. One within range is refused only when
                // the ring has under 64 KiB free and 256 or more payloads are already buffered.
                if (_rxRing.Length - _rxCount < 65536 && _oooMap.Count >= 256) return;
                if (!_oooMap.ContainsKey(seq))
                {
                    _oooMap[seq] = payload.ToArray();
                }
                _ackPending = true;
                shouldAckImmediately = true;
            }
        }

        if (shouldAckImmediately)
        {
            SendAckNow();
        }
    }

    /// <summary>
    /// Callers check free space first; on its own, this method skips data that does not fit.
    /// </summary>
    private void AppendToRxRingLocked(ReadOnlySpan<byte> data)
    {
        int avail = _rxRing.Length - _rxCount;
        if (data.Length > avail) return;
        int tail = (_rxHead + _rxCount) % _rxRing.Length;
        int first = Math.Min(data.Length, _rxRing.Length - tail);
        data.Slice(0, first).CopyTo(new Span<byte>(_rxRing, tail, first));
        int rem = data.Length - first;
        if (rem > 0)
        {
            data.Slice(first, rem).CopyTo(new Span<byte>(_rxRing, 0, rem));
        }
        _rxCount += data.Length;
    }

    private void SendAckNow()
    {
        uint ack;
        ulong mask = 0ul;
        byte[] pkt;

        lock (_recvLock)
        {
            // The cumulative ack is the last in-order sequence number. With _nextExpectedSeq at 10
            // and 12 and 14 buffered, ack is 9, and bits 0 and 2 of the mask mark 11+0+1=12 and
            // 11+2+1=14.
            ack = _nextExpectedSeq > 0 ? _nextExpectedSeq - 1 : 0u;
            if (_oooMap.Count > 0)
            {
                for (int i = 0; i < 64; i++)
                {
                    if (_oooMap.ContainsKey(_nextExpectedSeq + 1 + (uint)i))
                    {
                        mask |= 1ul << i;
                    }
                }
            }
            _rxChunksSinceAck = 0;
            _ackPending = false;
            _lastAckSentMs = _clock.ElapsedMilliseconds;
        }

        pkt = UdpP2pWire.BuildPacket(_sessionTag, UdpP2pWire.PacketKind.Ack, 0, ack, mask, ReadOnlySpan<byte>.Empty);
        SendDatagramRaw(pkt);
    }

    /// <summary>
    /// Called on the receive thread. It removes acknowledged chunks, samples RTT, grows the window,
    /// and may trigger a fast retransmit and a backoff.
    /// </summary>
    private void HandleIncomingAck(uint cumAckSeq, ulong sackMask)
    {
        long now = _clock.ElapsedMilliseconds;
        int ackedCount = 0;
        uint maxAckedSeq = cumAckSeq;

        if (sackMask != 0)
        {
            for (int i = 0; i < 64; i++)
            {
                if ((sackMask & (1ul << i)) != 0)
                {
                    // Bit i stands for cumAck+2+i, which matches SendAckNow: with ack 9, bit 0 is
                    // 11 and bit 2 is 13+... that is, 11 and 13 plus the bit offsets, as
                    // SendAckNow set them.
                    uint sackedSeq = cumAckSeq + 2 + (uint)i;
                    if (sackedSeq > maxAckedSeq) maxAckedSeq = sackedSeq;
                    if (_sentUnacked.TryRemove(sackedSeq, out var sentSacked))
                    {
                        ackedCount++;
                        if (sentSacked.RetransmitCount == 0) UpdateRttSample(now - sentSacked.FirstSentMs);
                    }
                }
            }
        }

        // ConcurrentDictionary allows entries to be removed while it is being enumerated.
        foreach (var kv in _sentUnacked)
        {
            if (kv.Key <= cumAckSeq)
            {
                if (_sentUnacked.TryRemove(kv.Key, out var sentCum))
                {
                    ackedCount++;
                    if (sentCum.RetransmitCount == 0) UpdateRttSample(now - sentCum.FirstSentMs);
                }
            }
        }

        if (ackedCount > 0)
        {
            int currCwnd = Volatile.Read(ref _cwnd);
            // In slow start the window grows by one per acked packet. After a backoff to 68 with
            // ssthresh 72, four acks bring it back to 72, and from then on it grows by 4 only
            // after about 36 more acks.
            if (currCwnd < _ssthresh)
            {
                Volatile.Write(ref _cwnd, Math.Min(MaxCwnd, currCwnd + ackedCount));
            }
            else
            {
                _cwndAckCounter += ackedCount;
                if (_cwndAckCounter >= Math.Max(4, currCwnd / 2))
                {
                    _cwndAckCounter = 0;
                    Volatile.Write(ref _cwnd, Math.Min(MaxCwnd, currCwnd + 4));
                }
            }
            _windowSpaceEvent.Set();
        }

        // A selective ack reaching at least two past the cumulative ack shows a hole. Packets at
        // least two below the highest acked number are resent, unless they were sent within
        // fastDelayMs; with an srtt of 30 ms that is 19 ms.
        if (maxAckedSeq > cumAckSeq + 1)
        {
            long fastDelayMs = Math.Max(8, (long)(_srttMs * 0.65));
            bool didFastRetransmit = false;

            foreach (var kv in _sentUnacked)
            {
                if (kv.Key < maxAckedSeq && (maxAckedSeq - kv.Key) >= 2)
                {
                    var chunk = kv.Value;
                    if ((now - chunk.LastSentMs) >= fastDelayMs)
                    {
                        chunk.LastSentMs = now;
                        chunk.RetransmitCount++;
                        Interlocked.Increment(ref _totalRetransmits);
                        SendDatagramRaw(chunk.Datagram, isData: true);
                        didFastRetransmit = true;
                    }
                }
            }
            if (didFastRetransmit)
            {
                ApplyGentleCongestionBackoff(now);
            }
        }
    }

    /// <summary>
    /// Samples under 1 ms or over 3 s are skipped. Otherwise the estimate moves a fifth of the way
    /// toward the sample: from 30 ms, a sample of 80 ms gives 24+16=40 ms.
    /// </summary>
    private void UpdateRttSample(long sampleMs)
    {
        if (sampleMs < 1 || sampleMs > 3000) return;
        _srttMs = _srttMs * 0.8 + sampleMs * 0.2;
    }

    /// <summary>
    /// Applies at most once per max(60 ms, 1.5×srtt). The window shrinks to 85%, never below 36,
    /// and ssthresh is set to at least 72: a window of 80 becomes 68, with ssthresh 72.
    /// </summary>
    private void ApplyGentleCongestionBackoff(long nowMs)
    {
        if ((nowMs - _lastCongestionDecayMs) < Math.Max(60, (long)(_srttMs * 1.5))) return;
        _lastCongestionDecayMs = nowMs;
        int curr = Volatile.Read(ref _cwnd);
        int nextCwnd = Math.Max(MinCwnd, curr * 85 / 100);
        _ssthresh = Math.Max(72, nextCwnd);
        Volatile.Write(ref _cwnd, nextCwnd);
    }

    /// <summary>
    /// Every exception inside a tick is swallowed, so the loop only ends on close, cancellation or
    /// the idle timeout.
    /// </summary>
    private void TimerLoop()
    {
        while (!_closed && !_cts.IsCancellationRequested)
        {
            try
            {
                Thread.Sleep(8);
                if (_closed) break;

                long now = _clock.ElapsedMilliseconds;

                if (_ackPending && (now - _lastAckSentMs >= 8))
                {
                    SendAckNow();
                }

                // The timeout is 2.2×srtt held between 45 and 550 ms: an srtt of 30 ms gives 66
                // ms, and 10 ms gives 22 ms, raised to 45 ms.
                long baseDelay = (long)(_srttMs * 2.2);
                long rtoMs = Math.Clamp(baseDelay, 45L, 550L);

                bool retransmitted = false;
                int perCycleLimit = 0;

                foreach (var kv in _sentUnacked)
                {
                    var chunk = kv.Value;
                    if ((now - chunk.LastSentMs) >= rtoMs)
                    {
                        chunk.LastSentMs = now;
                        chunk.RetransmitCount++;
                        Interlocked.Increment(ref _totalRetransmits);
                        SendDatagramRaw(chunk.Datagram, isData: true);
                        retransmitted = true;
                        // At most 24 packets are resent per 8 ms tick, so a large backlog is
                        // spread over later ticks.
                        if (++perCycleLimit >= 24) break;
                    }
                }

                if (retransmitted)
                {
                    ApplyGentleCongestionBackoff(now);
                }

                // At most 8 punch responses are repeated until the first data arrives. The gaps
                // between them are 35, 55, 85, 130, 200 and 300 ms, then 450 ms.
                if (!_hasReceivedData && _startupConfirmCount < 8 && now >= _nextStartupConfirmMs)
                {
                    _startupConfirmCount++;
                    long nextIntervalMs = _startupConfirmCount switch
                    {
                        1 => 35,
                        2 => 55,
                        3 => 85,
                        4 => 130,
                        5 => 200,
                        6 => 300,
                        _ => 450
                    };
                    _nextStartupConfirmMs = now + nextIntervalMs;
                    var punchResp = UdpP2pWire.BuildPacket(_sessionTag, UdpP2pWire.PacketKind.PunchResponse, 0, _localRole, 0, _sessionTokenBytes);
                    SendDatagramRaw(punchResp);
                }

                // A keepalive goes out only after 3.5 s without any send, so normal traffic
                // suppresses it.
                if ((now - Volatile.Read(ref _lastTxPacketMs)) >= 3500)
                {
                    var keepAlive = UdpP2pWire.BuildPacket(_sessionTag, UdpP2pWire.PacketKind.Keepalive, 0, 0, 0, ReadOnlySpan<byte>.Empty);
                    SendDatagramRaw(keepAlive);
                }

                // 15 s without any accepted packet closes the link without sending a close packet.
                if ((now - Volatile.Read(ref _lastRxPacketMs)) >= 15000)
                {
                    CloseInternal(false);
                    break;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Setting _closed first makes loops and writers stop. Closing the socket then unblocks
    /// ReceiveFrom on the receive thread, and setting both events wakes blocked writers and
    /// readers.
    /// </summary>
    internal void CloseInternal(bool sendClosePacket)
    {
        if (_closed) return;
        _closed = true;

        if (sendClosePacket)
        {
            try
            {
                var close = UdpP2pWire.BuildPacket(_sessionTag, UdpP2pWire.PacketKind.Close, 0, 0, 0, ReadOnlySpan<byte>.Empty);
                _socket.SendTo(close, _remote);
            }
            catch { }
        }

        try { _cts.Cancel(); } catch { }
        try { _windowSpaceEvent.Set(); } catch { }
        try { _rxDataEvent.Set(); } catch { }
        try { _socket.Close(); } catch { }
        try { _socket.Dispose(); } catch { }
    }

    /// <summary>
    /// Each thread gets up to 300 ms to finish before the events they wait on are disposed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        CloseInternal(true);
        try { _rxThread.Join(300); } catch { }
        try { _timerThread.Join(300); } catch { }
        try { _windowSpaceEvent.Dispose(); } catch { }
        try { _rxDataEvent.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }

    private sealed class ReliableUdpStream : Stream
    {
        private readonly UdpP2pTransport _owner;
        public ReliableUdpStream(UdpP2pTransport owner) => _owner = owner;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// Blocks until at least one byte is available; returns 0 only after the transport has
        /// closed.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => _owner.ReadBytesBlocking(buffer.AsSpan(offset, count), CancellationToken.None);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            lock (_owner._recvLock)
            {
                // The lock is re-entered inside ReadBytesBlocking. When data is already buffered
                // the read completes synchronously; otherwise it blocks on a thread-pool thread.
                if (_owner._rxCount > 0) return ValueTask.FromResult(_owner.ReadBytesBlocking(buffer.Span, cancellationToken));
            }
            return new ValueTask<int>(Task.Run(() => _owner.ReadBytesBlocking(buffer.Span, cancellationToken), cancellationToken));
        }
        public override void Write(byte[] buffer, int offset, int count) => _owner.WriteBytesBlocking(buffer.AsSpan(offset, count), CancellationToken.None);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Rounds up to whole 1200-byte packets: 3000 bytes count as 3. The write runs inline
            // only when all of them fit in the current window.
            int estimatedChunks = (buffer.Length + 1200 - 1) / 1200;
            if (_owner._sentUnacked.Count + estimatedChunks <= Volatile.Read(ref _owner._cwnd))
            {
                _owner.WriteBytesBlocking(buffer.Span, cancellationToken);
                return ValueTask.CompletedTask;
            }
            return new ValueTask(Task.Run(() => _owner.WriteBytesBlocking(buffer.Span, cancellationToken), cancellationToken));
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
