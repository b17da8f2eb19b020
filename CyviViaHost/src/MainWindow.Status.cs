/*
 * Keeps the host window's status views up to date and turns button clicks into host actions. A
 * manual refresh animates the refresh icon, then rebuilds the address pills, the adapter and
 * monitor cards and the GPU summary on the UI thread. It then wakes up presence either through the
 * system agent over IPC or through the in-process discovery and relay objects, depending on
 * `_usingSystemAgent`. Telemetry and relay-status events arrive off the UI thread and are
 * marshalled onto it before any control changes. `_primaryLanAddress` and `_primaryIpv6` are
 * written during the rebuild and later read by the copy buttons, so copying reflects the last
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using CyviVia.Core.Codecs;
using CyviVia.Core.Capture;
using CyviVia.Core.Input;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using Microsoft.Win32;

namespace CyviVia.Host;

public partial class MainWindow : Window
{
    private void RefreshOnlineState(bool showToast = false)
    {
        // Invoke is synchronous, so a caller on a background thread waits until the whole rebuild
        // below has finished on the UI thread; every control touched here and in
        // `RefreshNetworkAndDisplays` needs that thread.
        Dispatcher.Invoke(() =>
        {
            // Each refresh spins the icon one full turn (0 to 360 degrees) in 520 ms with
            // ease-out; starting a new animation on the same property replaces any spin still
            // running.
            RefreshIconRotate.BeginAnimation(
                System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0d, 360d, TimeSpan.FromMilliseconds(520))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });

            // The rebuild runs before presence is refreshed, so the address and IPv6 fields are
            // current when the copy buttons are next used.
            RefreshNetworkAndDisplays();
            LoadRealDesktopWallpaper();
            _peerDiscovery?.TriggerImmediateRefresh();

            // In agent mode, presence lives in the separate agent, so only an IPC command is sent,
            // fire-and-forget on the thread pool; no local log line is written on that path.
            if (_usingSystemAgent)
            {
                _ = Task.Run(() => CyviVia.Core.SystemUtils.HostIpcClient.SendCommand("refresh_online"));
            }
            else
            {
                // In-process mode refreshes presence directly: one beacon is sent now and the
                // relay agent restarts; either object may be null and is then skipped.
                _discovery?.TriggerImmediateBeacon();
                _relayAgent?.Restart();
                AppendLog($"[{DateTime.Now:HH:mm:ss}] 已刷新本机在线状态、壁纸与显卡/网络配置");
            }

            if (showToast)
                ShowToast("已刷新在线状态、壁纸与网络通道");
        });
    }

    /// <summary>
    /// Rebuilds the network and display views from live system queries on every call, clearing the
    /// two card panels first so that repeated refreshes never duplicate cards.
    /// </summary>
    private void RefreshNetworkAndDisplays()
    {
        var lans = CyviVia.Core.SystemUtils.NetworkHelper.GetActiveLanInterfaces();
        // The first non-virtual adapter is preferred; if all are virtual the first one is used,
        // and if the list is empty `phys` stays null and the fallbacks below apply.
        var phys = lans.FirstOrDefault(i => !i.IsVirtual) ?? lans.FirstOrDefault();
        var virtuals = lans.Where(i => i.IsVirtual).ToList();

        var mainLan = phys?.IpAddress.ToString() ?? "127.0.0.1";
        var mainAdapter = phys?.AdapterName ?? "默认网卡";

        _primaryLanAddress = _settings.TcpPort == 21118 ? mainLan : $"{mainLan}:{_settings.TcpPort}";
        TxtAddressPill.Text = _primaryLanAddress;

        var globalV6s = CyviVia.Core.SystemUtils.NetworkHelper.GetGlobalIpv6Addresses();
        // Stays null when no global IPv6 exists, which is how `BtnCopyIpv6_Click` picks its
        // fallback branch.
        _primaryIpv6 = globalV6s.FirstOrDefault();
        if (globalV6s.Count > 0)
        {
            TxtIpv6Pill.Text = "IPv6 + P2P 满速";
            SideFootStatusTxt.Text = "IPv6 + P2P 满速就绪";
            // At most the first two addresses are listed, but only the first is ever copied.
            TxtIpv6List.Text = string.Join("  |  ", globalV6s.Take(2));
            BtnCopyIpv6List.IsEnabled = true;
            BtnCopyIpv6List.Opacity = 1.0;
        }
        else
        {
            TxtIpv6Pill.Text = "5G P2P 打洞就绪";
            SideFootStatusTxt.Text = "5G P2P 打洞直连就绪";
            TxtIpv6List.Text = "当前网络未分配公网 IPv6，5G/异网连接将自动启用 UDP NAT 打洞直连，无中继限速";
            // Besides being disabled, the button is dimmed to 0.55 opacity, so it looks inactive
            // while no IPv6 is present.
            BtnCopyIpv6List.IsEnabled = false;
            BtnCopyIpv6List.Opacity = 0.55;
        }

        if (virtuals.Count > 0)
        {
            var virtualSummary = string.Join(" / ", virtuals.Select(v => $"{v.AdapterName}({v.IpAddress})"));
            TxtProxyBypassStatus.Text = $"已智能旁路虚拟/代理网卡，物理网卡直出 ({mainLan})";
            TxtProxyBypassDetail.Text = $"检测到虚拟网卡: {virtualSummary}。本地高速直连已自动绑定至 {mainAdapter} ({mainLan})，不受代理影响。";
        }
        else
        {
            TxtProxyBypassStatus.Text = $"物理高速直连通道正常 ({mainAdapter} · {mainLan})";
            TxtProxyBypassDetail.Text = $"本地双栈端口 {_settings.TcpPort} 正常，同网自动极速直连，5G/异网自动启用 IPv6 / UDP P2P 打洞。";
        }

        AdaptersPanel.Children.Clear();
        foreach (var lan in lans)
        {
            // One card per active adapter, virtual ones included. Amber tones mark virtual
            // adapters and blue/green mark physical ones, in the icon, the dot and the badge
            // alike.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(234, 239, 245)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var rowGrid = new Grid();

            var leftStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            leftStack.Children.Add(new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(lan.IsVirtual ? Color.FromRgb(255, 251, 235) : Color.FromRgb(239, 246, 255)),
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new System.Windows.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(lan.IsVirtual ? Color.FromRgb(217, 119, 6) : Color.FromRgb(37, 99, 235))
                }
            });

            var infoStack = new StackPanel();
            infoStack.Children.Add(new TextBlock
            {
                Text = $"{lan.AdapterName}  ·  {lan.IpAddress}",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(20, 24, 32))
            });
            // When a MAC is known, the second line shows it along with the broadcast address;
            // without a MAC it shows the broadcast address and the subnet mask instead.
            infoStack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(lan.MacAddress)
                    ? $"广播地址: {lan.BroadcastAddress}   子网掩码: {lan.SubnetMask}"
                    : $"MAC: {lan.MacAddress} (支持 WOL)   广播: {lan.BroadcastAddress}",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 147, 164)),
                Margin = new Thickness(0, 2, 0, 0)
            });

            leftStack.Children.Add(infoStack);
            rowGrid.Children.Add(leftStack);

            // Sits in the same single-cell Grid as `leftStack`; right alignment pins it to the far
            // edge while the info stack stays on the left.
            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(lan.IsVirtual ? Color.FromRgb(253, 230, 138) : Color.FromRgb(167, 243, 208)),
                Padding = new Thickness(9, 3.5, 9, 3.5),
                Background = new SolidColorBrush(lan.IsVirtual ? Color.FromRgb(255, 251, 235) : Color.FromRgb(236, 253, 245)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = lan.IsVirtual ? "虚拟/代理 (已旁路)" : "物理直连 ✓",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(lan.IsVirtual ? Color.FromRgb(217, 119, 6) : Color.FromRgb(5, 150, 105))
                }
            };

            rowGrid.Children.Add(statusBadge);
            card.Child = rowGrid;
            AdaptersPanel.Children.Add(card);
        }

        List<DisplayInfoDto> displays;
        // The live capture engine is reused when present; otherwise a temporary engine is created
        // only to enumerate displays and is disposed at the end of this method by the using
        // declaration.
        if (_capture != null)
        {
            displays = _capture.RefreshDisplays();
        }
        else
        {
            using var tmpCapture = new ScreenCaptureEngine();
            displays = tmpCapture.RefreshDisplays();
        }

        MonitorsPanel.Children.Clear();
        foreach (var d in displays)
        {
            // Fixed 216-wide cards with a right and bottom margin, so several monitors lay out
            // side by side inside `MonitorsPanel`. The primary monitor gets blue accents and a
            // badge.
            var card = new Border
            {
                Width = 216,
                Background = new SolidColorBrush(d.IsPrimary ? Color.FromRgb(245, 249, 255) : Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(d.IsPrimary ? Color.FromRgb(147, 197, 253) : Color.FromRgb(230, 235, 242)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 10, 10)
            };

            var innerStack = new StackPanel();

            var titleRow = new Grid();
            var titleLeftStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            titleLeftStack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M1.5,2.5 H12.5 V9.5 H1.5 Z M4.5,12 H9.5 M7,9.5 V12"),
                Stroke = new SolidColorBrush(d.IsPrimary ? Color.FromRgb(37, 99, 235) : Color.FromRgb(100, 116, 139)),
                StrokeThickness = 1.35,
                Width = 14,
                Height = 13,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0)
            });

            // Long display names are cut with an ellipsis at 118 units so they leave room for the
            // primary badge in the same row.
            titleLeftStack.Children.Add(new TextBlock
            {
                Text = d.Name,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(20, 24, 32)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 118
            });
            titleRow.Children.Add(titleLeftStack);

            if (d.IsPrimary)
            {
                titleRow.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(219, 234, 254)),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1.5, 6, 1.5),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "主屏",
                        FontSize = 10.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235))
                    }
                });
            }

            innerStack.Children.Add(titleRow);

            innerStack.Children.Add(new TextBlock
            {
                Text = $"{d.Width} × {d.Height}",
                FontSize = 16.5,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                Margin = new Thickness(0, 8, 0, 2)
            });

            // Left/Top are the monitor's position in virtual-desktop coordinates, so a secondary
            // screen can show negative or offset values.
            innerStack.Children.Add(new TextBlock
            {
                Text = $"桌面坐标 ({d.Left}, {d.Top})",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 147, 164))
            });

            card.Child = innerStack;
            MonitorsPanel.Children.Add(card);
        }

        // The probe results feed both summary texts; for example, tiers 30, 60 and 120 render as
        // "30/60/120fps".
        var caps = HardwareCapabilityProbe.Probe(displays);
        var hasAmf = NativeAmfVideoEncoder.IsAvailable();
        var badges = new CapabilityBadges { window = this, hasAmf = hasAmf, globalV6s = globalV6s, caps = caps };
        var activeEnginesStr = hasAmf ? "AMD Native AMF 双线程异步 VBR" : "GPU 硬件零拷贝";
        TxtHeroGpuBadge.Text = $"{caps.GpuName} · {caps.MaxMonitorWidth}×{caps.MaxMonitorHeight} @{caps.MaxRefreshHz}Hz · {activeEnginesStr}";
        // Only the idle codec text is set here; while a client is connected,
        // `UpdateStreamTelemetryUi` replaces it with the live codec name.
        TxtLiveCodec.Text = hasAmf ? "AMF 零拷贝" : "GPU 硬编";

        TxtHwCapsSummary.Text = $"显卡: {caps.GpuName} · 最高 {caps.MaxMonitorWidth}×{caps.MaxMonitorHeight} @{caps.MaxRefreshHz}Hz · 可用帧率档位: {string.Join("/", caps.SupportedFpsTiers)}fps";

        if (hasAmf)
        {
            // Runs on the thread pool so encoder probing never stalls the UI thread. Any exception
            // is swallowed; once the probe is done, ShowAmfStatusHint sets the AMF status hint.
            _ = Task.Run(() =>
            {
                try
                {
                    // Probes at 60 fps for up to three displays. It stops at the first success on
                    // display 0, or on a later display whose reported name contains AMD or NVIDIA.
                    for (var i = 0; i < Math.Min(3, displays.Count); i++)
                    {
                        if (NativeAmfVideoEncoder.Probe(displays[i].Width, displays[i].Height, 60, out var winName))
                        {
                            if (i == 0 || winName.Contains("AMD") || winName.Contains("NVIDIA"))
                                break;
                        }
                    }
                    badges.ShowAmfStatusHint();
                }
                catch { }
            });
        }

        // Both badge panels are filled by the same routine, so the home and hardware pages show
        // identical badges.
        FillBadges(HomeBadgesPanel);
        FillBadges(HwBadgesPanel);
        void FillBadges(WrapPanel target) => badges.FillBadgePanel(target);
    }

    private void OnOnlineServiceStatusChanged(RelayAgentStatus status)
    {
        // BeginInvoke queues the update without blocking the thread that raised the relay status
        // event.
        Dispatcher.BeginInvoke(() =>
        {
            TxtOnlineChannelHint.Text = status.Connected
                ? "全网在线已就绪 · 同网直连，5G 自动 IPv6/P2P"
                : "本地直连已就绪 · 后台自动监测远程服务";
        });
    }

    private void OnTelemetryUpdated(SessionTelemetry t)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Telemetry fields are forwarded one-to-one; this is the only place the three optional
            // flags are taken from real data.
            UpdateStreamTelemetryUi(
                t.Connected,
                t.ClientName,
                t.CodecName,
                t.CaptureBackend,
                t.VideoWidth,
                t.VideoHeight,
                t.Fps,
                t.BitrateMbps,
                t.AudioActive,
                t.PrivacyScreenActive,
                t.HostAudioMuted,
                t.DisplayModeMatched);
        });
    }

    /// <summary>
    /// Switches every status element between the streaming look and the idle look in a single pass,
    /// so the pills, hero area, sidebar and tray tooltip never disagree. It must run on the UI
    /// thread, since it calls FindResource and sets controls directly.
    /// </summary>
    private void UpdateStreamTelemetryUi(
        bool connected,
        string clientName,
        string codecName,
        string captureBackend,
        int videoW,
        int videoH,
        double fps,
        double mbps,
        bool audioActive,
        bool privacyActive = false,
        bool hostMuted = false,
        bool displayMatched = false)
    {
        // Recorded on every call, connected or not, so it is reset to false when the session ends
        // with default arguments.
        _currentPrivacyActive = privacyActive;

        if (connected)
        {
            DeviceStatusPill.Background = (Brush)FindResource("UuBlueSoft");
            DeviceStatusDot.Fill = (Brush)FindResource("UuBlue");
            TxtDeviceStatusBadge.Text = privacyActive ? "防窥串流中" : "串流中";
            TxtDeviceStatusBadge.Foreground = (Brush)FindResource("UuBlue");

            TopStatusPill.Background = (Brush)FindResource("UuBlueSoft");
            TopStatusDot.Fill = (Brush)FindResource("UuBlue");
            TopStatusPulseRing.Fill = (Brush)FindResource("UuBlue");
            // The top pill rounds fps to a whole number, while the hero and sidebar pills below
            // show one decimal place.
            TxtTopStatus.Text = $"已连接 {clientName} · {fps:0} FPS{(privacyActive ? " · 防窥中" : "")}";
            TxtTopStatus.Foreground = (Brush)FindResource("UuBlue");

            TxtHeroHeadline.Text = $"正在远程控制中：{clientName}";
            var subParts = new List<string>
            {
                $"{videoW}×{videoH}",
                captureBackend,
                hostMuted ? "被控端已静音" : (audioActive ? "声音同步中" : "静音")
            };
            if (privacyActive) subParts.Add("隐私防窥已开启");
            if (displayMatched) subParts.Add("已匹配手机分辨率");
            TxtHeroSubline.Text = string.Join(" · ", subParts);
            
            HeroLiveFpsPill.Visibility = Visibility.Visible;
            TxtHeroLiveFps.Text = $"{fps:0.0} FPS · {mbps:0.0} Mbps";
            BtnHeroPrivacy.Visibility = Visibility.Visible;
            // The button label always offers the opposite of the current privacy state; its click
            // goes through `TogglePrivacyScreenFromTray`.
            TxtHeroPrivacyBtn.Text = privacyActive ? "关闭防窥屏" : "开启隐私防窥";
            BtnHeroDisconnect.Visibility = Visibility.Visible;

            SideOnlineDot.Fill = (Brush)FindResource("UuBlue");
            TxtClientName.Text = clientName;
            TxtLiveFps.Text = $"{fps:0.0} FPS · {mbps:0.0}M";
            TxtLiveCodec.Text = codecName;

            // The tray icon may not exist, so its tooltip is only updated when it does, in both
            // branches.
            if (_trayIcon != null)
            {
                _trayIcon.Text = $"CyviVia · 正在串流 {clientName} ({fps:0} FPS)";
            }
        }
        else
        {
            DeviceStatusPill.Background = new SolidColorBrush(Color.FromRgb(20, 24, 32));
            DeviceStatusDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            TxtDeviceStatusBadge.Text = "在线";
            TxtDeviceStatusBadge.Foreground = Brushes.White;

            TopStatusPill.Background = (Brush)FindResource("UuGreenSoft");
            TopStatusDot.Fill = (Brush)FindResource("UuGreen");
            TopStatusPulseRing.Fill = (Brush)FindResource("UuGreen");

            // The idle branch leaves the top status text to this call and sets only the pill
            // colours itself.
            UpdatePrivilegeBadges();

            TxtHeroHeadline.Text = "开机即在线，手机打开 CyviVia 即可一键进入桌面";
            TxtHeroSubline.Text = "同网络极速直连 · 5G/异网 IPv6 + P2P 打洞满速直连 · 锁屏前可远程解锁";
            
            HeroLiveFpsPill.Visibility = Visibility.Collapsed;
            BtnHeroPrivacy.Visibility = Visibility.Collapsed;
            BtnHeroDisconnect.Visibility = Visibility.Collapsed;

            SideOnlineDot.Fill = (Brush)FindResource("UuGreen");
            TxtClientName.Text = "等待手机连接";
            TxtLiveFps.Text = "-- FPS";
            // Idle codec label priority: AMF availability first, then the `PreferHardwareOrH264`
            // setting, which picks the GPU label or the JPEG label.
            TxtLiveCodec.Text = NativeAmfVideoEncoder.IsAvailable() ? "AMF 零拷贝 (待机)" : (_settings.PreferHardwareOrH264 ? "GPU 硬件待机" : "JPEG 待机");

            if (_trayIcon != null)
            {
                _trayIcon.Text = $"CyviVia · {Environment.MachineName} 在线";
            }
        }
    }

    private void AppendLog(string line)
    {
        // Safe to call from any thread, since the append is queued onto the UI thread. Lines are
        // written in the order they were queued.
        Dispatcher.BeginInvoke(() =>
        {
            TxtLog.AppendText(line + Environment.NewLine);
            // Trimming happens only after the text passes 12000 characters, and then keeps the
            // last 8000. For example, 12050 characters shrink to 8000, and trimming won't happen
            // again until another 4000 or more are added.
            if (TxtLog.Text.Length > 12000)
                TxtLog.Text = TxtLog.Text[^8000..];
            TxtLog.ScrollToEnd();
        });
    }

    /// <summary>
    /// Only agent mode needs telling; the command is fire-and-forget, so any IPC failure is not
    /// reported here.
    /// </summary>
    private void NotifyAgentSettingsReload()
    {
        if (_usingSystemAgent)
        {
            _ = Task.Run(() => CyviVia.Core.SystemUtils.HostIpcClient.SendCommand("reload_settings"));
        }
    }

    /// <summary>
    /// The toast is always shown, even when `_server` is null or the agent command has not run yet,
    /// since the IPC call is not awaited.
    /// </summary>
    private void DisconnectActiveClient()
    {
        if (_usingSystemAgent)
        {
            _ = Task.Run(() => CyviVia.Core.SystemUtils.HostIpcClient.SendCommand("disconnect"));
        }
        else
        {
            _server?.DisconnectCurrentClient();
        }
        ShowToast("已断开当前远程连接");
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnMaximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnRefreshOnline_Click(object sender, RoutedEventArgs e) => RefreshOnlineState(true);

    private void BtnDisconnect_Click(object sender, RoutedEventArgs e) => DisconnectActiveClient();

    private void BtnHeroPrivacy_Click(object sender, RoutedEventArgs e) => TogglePrivacyScreenFromTray();

    private void BtnCopyAddress_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the string built during the last refresh, including the port suffix when one
            // was added. Clipboard failures are silently ignored, and then no toast appears.
            Clipboard.SetText(_primaryLanAddress);
            ShowToast("已复制局域网直连地址：" + _primaryLanAddress);
        }
        catch { }
    }

    private void BtnCopyIpv6_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_primaryIpv6))
        {
            try
            {
                // The IPv6 literal is bracketed so the port can follow, e.g. "[2001:db8::1]:5000"
                // for port 5000.
                Clipboard.SetText($"[{_primaryIpv6}]:{_settings.TcpPort}");
                ShowToast("已复制公网 IPv6 直连地址");
            }
            catch { }
        }
        else
        {
            ShowToast("5G/异网将自动启用 UDP NAT 打洞直连");
            // With no global IPv6 the click shows a hint and then hands the same sender and args
            // to the network-settings navigation handler.
            BtnJumpNetSettings_Click(sender, e);
        }
    }
}
