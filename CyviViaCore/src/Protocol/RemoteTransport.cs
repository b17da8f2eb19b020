using System.Net.Sockets;

namespace CyviVia.Core.Protocol;

/// <summary>A connected byte stream to the peer, whatever carries it (TCP, relay, UDP P2P).</summary>
public interface IRemoteTransport : IAsyncDisposable
{
    Stream Stream { get; }
    /// <summary>e.g. "LAN-TCP", "Direct-IPv6", "Cloud-Relay", "P2P-UDP-IPv4".</summary>
    string TransportName { get; }
    string RemoteEndpointDescription { get; }
}

/// <summary>IRemoteTransport over a connected TcpClient; disposing closes the connection.</summary>
public sealed class LanTcpTransport : IRemoteTransport
{
    private readonly TcpClient _tcp;

    public LanTcpTransport(TcpClient tcp, string transportName, string remoteEndpointDescription)
    {
        _tcp = tcp;
        Stream = tcp.GetStream();
        TransportName = transportName;
        RemoteEndpointDescription = remoteEndpointDescription;
    }

    public Stream Stream { get; }
    public string TransportName { get; }
    public string RemoteEndpointDescription { get; }

    public ValueTask DisposeAsync()
    {
        try { Stream.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }
}
