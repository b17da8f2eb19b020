/*
 * Holds what is known about one discovered host and derives its display text from those fields.
 * Each derived property is computed on every read, so it always reflects the current property
 * values.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyviVia.Core.Client;

public sealed class RemotePeerInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string HostName { get; set; } = "Windows PC";
    public List<string> LanEndpoints { get; set; } = new();
    public List<string> Ipv6Endpoints { get; set; } = new();
    public string PublicIp { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public int Port { get; set; } = 21118;
    public int ScreenWidth { get; set; } = 1920;
    public int ScreenHeight { get; set; } = 1080;
    public int MonitorCount { get; set; } = 1;
    public bool RequiresPin { get; set; }
    public bool IsLanVisible { get; set; }
    public bool IsCloudOnline { get; set; }
    public bool P2pCapable { get; set; }
    public bool RelayAvailable { get; set; }
    public int RelayCapKbps { get; set; }
    public long LastSeenTickMs { get; set; }
    public byte[]? WallpaperJpeg { get; set; }

    public string PrimaryDisplayAddress
    {
        get
        {
            // Lookup runs in order: the first LAN endpoint, then the first IPv6 endpoint, then the
            // device id, and finally a fixed placeholder when all are empty.
            if (LanEndpoints.Count > 0)        return LanEndpoints[0];
            if (Ipv6Endpoints.Count > 0)       return Ipv6Endpoints[0];
            if (!string.IsNullOrWhiteSpace(DeviceId)) return $"ID {DeviceId}";
            return "未知地址";
        }
    }

    /// <summary>
    /// A size label appears only when both dimensions are positive. For example, 2560 and 1440 give
    /// "2560×1440", while 0 and 1080 give the fixed desktop label.
    /// </summary>
    public string ResolutionLabel => ScreenWidth > 0 && ScreenHeight > 0
        ? $"{ScreenWidth}×{ScreenHeight}"
        : "Windows 桌面";

    /// <summary>
    /// Checks run in order, so a LAN-visible peer gets the LAN badge even when it also has IPv6
    /// endpoints or P2P support.
    /// </summary>
    public string RouteBadge => IsLanVisible        ? "局域网极速直连"
                              : Ipv6Endpoints.Count > 0 ? "公网 IPv6 / P2P"
                              : P2pCapable               ? "公网 P2P 直连"
                              :                            "在线直连";

    /// <summary>
    /// Trimming and upper-casing make "abc " and "ABC" equal. Without a device id, the key falls
    /// back to the first LAN endpoint, then the host name.
    /// </summary>
    public string UniqueKey => string.IsNullOrWhiteSpace(DeviceId)
        ? (LanEndpoints.FirstOrDefault() ?? HostName).Trim().ToUpperInvariant()
        : DeviceId.Trim().ToUpperInvariant();
}
