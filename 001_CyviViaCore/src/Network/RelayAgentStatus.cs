using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using CyviVia.Core.Capture;
using CyviVia.Core.Input;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using Vortice.MediaFoundation;

namespace CyviVia.Core.Network
{
    public sealed record RelayAgentStatus(bool Connected, bool SignalingOnly, string Message);
}
