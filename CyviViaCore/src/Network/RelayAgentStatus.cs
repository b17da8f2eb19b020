namespace CyviVia.Core.Network
{
    public sealed record RelayAgentStatus(bool Connected, bool SignalingOnly, string Message);
}
