using CyviVia.Core.Protocol;

namespace CyviVia.Core.Client;

/// <summary>Open transport (no Connect/Hello yet) plus UI labeling and relay budget hints.</summary>
public sealed record PcResolvedTransport(
    IRemoteTransport Transport,
    string ModeLabel,
    bool IsRelayed,
    int RelayCapKbps,
    string DiagnosticNote = "");
