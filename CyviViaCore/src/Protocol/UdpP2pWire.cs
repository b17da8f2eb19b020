using System.Buffers.Binary;
using System.Text;

namespace CyviVia.Core.Protocol;

/// <summary>
/// Datagram format of UdpP2pTransport. Header (20 bytes, big-endian):
/// [0..4) session tag, [4] kind, [5] version, [6..8) data length, [8..12) seq, [12..20) ack mask / timestamp; then data.
/// </summary>
public static class UdpP2pWire
{
    public const int HeaderSize = 20;

    public enum PacketKind : byte
    {
        Data = 1,
        Ack = 2,
        PunchRequest = 3,
        PunchResponse = 4,
        Keepalive = 5,
        Close = 6,
    }

    /// <summary>FNV-1a 32-bit; host and client derive the same tag from the same token.</summary>
    public static uint ComputeSessionTag(string token) => Fnv1a(Encoding.UTF8.GetBytes(token ?? string.Empty));

    internal static uint Fnv1a(ReadOnlySpan<byte> data)
    {
        uint hash = 2166136261;
        foreach (var b in data)
        {
            hash ^= b;
            hash *= 16777619;
        }
        return hash;
    }

    public static byte[] BuildPacket(uint tag, PacketKind kind, byte version, uint seq, ulong ackMask, ReadOnlySpan<byte> payload)
    {
        var p = new byte[HeaderSize + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(p, tag);
        p[4] = (byte)kind;
        p[5] = version;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(6), (ushort)payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(8), seq);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(12), ackMask);
        payload.CopyTo(p.AsSpan(HeaderSize));
        return p;
    }

    /// <summary>False when the datagram is short, carries another session's tag, an unknown kind, or a length past its end.</summary>
    public static bool TryParseHeader(ReadOnlySpan<byte> dgram, uint expectedTag, out PacketKind kind, out byte version, out int dataLen, out uint seq, out ulong ackMask)
    {
        kind = default; version = 0; dataLen = 0; seq = 0; ackMask = 0;
        if (dgram.Length < HeaderSize || BinaryPrimitives.ReadUInt32BigEndian(dgram) != expectedTag) return false;
        kind = (PacketKind)dgram[4];
        if (kind < PacketKind.Data || kind > PacketKind.Close) return false;
        version = dgram[5];
        dataLen = BinaryPrimitives.ReadUInt16BigEndian(dgram.Slice(6));
        if (dataLen > dgram.Length - HeaderSize) return false;
        seq = BinaryPrimitives.ReadUInt32BigEndian(dgram.Slice(8));
        ackMask = BinaryPrimitives.ReadUInt64BigEndian(dgram.Slice(12));
        return true;
    }
}
