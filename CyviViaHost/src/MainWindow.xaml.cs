/*
 * Keeps the desktop console in step with a background agent and drives the window's navigation,
 * animations, tray icon and shutdown. PollSystemAgentStatus fetches a status snapshot on a worker
 * thread and hands it to ApplyAgentSnapshot on the UI thread, which raises connection alerts,
 * syncs the assist code, opens the approval dialog and refreshes telemetry and logs.
 * _lastAlertedSessionSeq and _activeIpcAssistPromptId are shared between polls and the wake
 * listener so each session and each pending request is acted on once. _currentSettingsTabIndex is
 * carried between navigation handlers so tab switches can choose a slide direction. ExitCompletely
 * must set _isReallyExiting before closing, or OnClosing only hides the window to the tray.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfSize = System.Windows.Size;
using WpfVector = System.Windows.Vector;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfOrientation = System.Windows.Controls.Orientation;
using Microsoft.Win32;
using CyviVia.Core.Capture;
using CyviVia.Core.SystemUtils;
using CyviVia.Core.Network;
using CyviVia.Core.Client;
using CyviVia.Host.Overlays;

namespace CyviVia.Host
{
    public partial class MainWindow : Window
    {
        private readonly HostSettings _settings;
        private ScreenCaptureEngine? _capture;
        private RemoteHostServer? _server;
        private LanDiscoveryResponder? _discovery;
        private RelayAgentClient? _relayAgent;
        private readonly PcPeerDiscoveryService _peerDiscovery;
        private Forms.NotifyIcon? _trayIcon;
        private readonly DispatcherTimer _toastHideTimer = new() { Interval = TimeSpan.FromMilliseconds(2600) };
        private DispatcherTimer? _ipcPollTimer;
        private CancellationTokenSource? _wakeListenerCts;
        private EventWaitHandle? _wakeForegroundEvent;
        private bool _usingSystemAgent;
        private bool _isReallyExiting;
        private bool _isLoadingUi = true;
        private bool _currentPrivacyActive;
        private bool _devicesGroupExpanded = true;
        private bool _otaCheckInFlight;
        private bool _forceForegroundOnStart;
        private int _lastAlertedSessionSeq;
        private int _lastIpcLogCount;
        private string? _lastIpcLogLine;
        /// <summary>The agent's latest status in agent mode; the privilege badges show its rights.</summary>
        private HostStatusSnapshot? _agentSnapshot;
        private int _currentSettingsTabIndex;
        private string _activeIpcAssistPromptId = "";
        private long _lastAutoHealOnlineTickMs;
        private string _primaryLanAddress = "127.0.0.1";
        private string? _primaryIpv6;
        private RemotePeerInfo? _selectedRemotePeer;
        private string? _selectedRemotePeerKey;
        private byte[]? _lastRenderedPeerWallpaper;

        private const int SW_RESTORE = 9;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// With a background agent running, this window is only its console and polls it every
        /// second; without one, the host side runs in this process as BackgroundAgentRunner runs it.
        /// </summary>
        public MainWindow(bool startMinimized = false)
        {
            _settings = HostSettings.LoadOrCreate();
            InitializeComponent();
            _forceForegroundOnStart = !startMinimized;
            _toastHideTimer.Tick += (_, _) => { _toastHideTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };

            var probe = HostIpcClient.SendCommand("status", 0, 350);
            _usingSystemAgent = probe?.AgentRunning == true;
            if (_usingSystemAgent)
            {
                _agentSnapshot = probe;
                _ipcPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _ipcPollTimer.Tick += (_, _) => PollSystemAgentStatus();
                _ipcPollTimer.Start();
            }
            else
            {
                Action<string> log = m => AppendLog(m.StartsWith('[') ? m : $"[{DateTime.Now:HH:mm:ss}] {m}");
                SystemPerformanceHelper.SetPreventSleep(_settings.PreventSleep, false);
                _capture = new ScreenCaptureEngine();
                _discovery = new LanDiscoveryResponder(_settings, _capture, log);
                _server = new RemoteHostServer(_settings, _capture);
                _server.LogMessage += log;
                _server.TelemetryUpdated += OnTelemetryUpdated;
                _server.RemoteClientConnected += (clientName, _) =>
                {
                    if (_settings.BringToForegroundOnRemoteConnect) BringMainWindowToForeground(clientName);
                };
                // 临时协助申请：在界面线程弹出授权窗口（主窗先显示，作为其所有者）；申请方离开或超时即关闭并拒绝。
                _server.AssistApprovalHandler = (request, ct) =>
                {
                    BringMainWindowToForeground();
                    return Dispatcher.InvokeAsync(() =>
                    {
                        var approvalWin = new AssistApprovalWindow(request) { Owner = this };
                        using var reg = ct.Register(() => approvalWin.Dispatcher.BeginInvoke(approvalWin.Close));
                        approvalWin.ShowDialog();
                        return approvalWin.Result;
                    }).Task;
                };
                _relayAgent = new RelayAgentClient(_settings, _capture, _server, log);
                _relayAgent.StatusChanged += OnOnlineServiceStatusChanged;
                _discovery.Start();
                _server.Start();
                _relayAgent.Restart();
            }

            _peerDiscovery = new PcPeerDiscoveryService(_settings);
            _peerDiscovery.PeersUpdated += OnRemotePeersUpdated;
            _peerDiscovery.Start();
            SetupTrayIcon();
            StartForegroundWakeListener();

            ChkHomeNoPin.IsChecked = ChkPageNoPin.IsChecked = !_settings.RequirePin;
            ChkHomePreventSleep.IsChecked = ChkPreventSleep.IsChecked = _settings.PreventSleep;
            ChkAudio.IsChecked = _settings.EnableAudio;
            ChkH264.IsChecked = _settings.PreferHardwareOrH264;
            ChkClipboard.IsChecked = _settings.AllowClipboardSync;
            ChkBringForegroundOnRemote.IsChecked = _settings.BringToForegroundOnRemoteConnect;
            ChkAllowAssist.IsChecked = _settings.AllowAssist;
            ChkAutoUnlock.IsChecked = _settings.AutoUnlockEnabled;
            ChkAutoStart.IsChecked = StartupHelper.IsAutoStartEnabled();
            CmbCloseAction.SelectedIndex = _settings.MinimizeToTrayOnClose ? 0 : 1;
            TxtFileRecvPath.Text = string.IsNullOrWhiteSpace(_settings.FileTransferDirectory) ? FileTransferEngine.DefaultReceiveFolder : _settings.FileTransferDirectory;
            UpdatePinDisplay(false);
            UpdateAutoUnlockUiStatus();
            UpdateAssistCodeUi();
            RefreshNetworkAndDisplays();
            UpdateStreamTelemetryUi(false, "", "", "", 0, 0, 0, 0, false);
            _isLoadingUi = false;

            Loaded += new LoadedHandler { startup = new StartupValues { window = this, startMinimized = startMinimized }, probe = probe }.OnLoaded;
        }

        private void ShowToast(string message)
        {
            TxtToast.Text = message;
            ToastBorder.Visibility = Visibility.Visible;
            // Restarting the timer gives each new message its full display time.
            _toastHideTimer.Stop();
            _toastHideTimer.Start();
        }

        /// <summary>
        /// Decodes the local desktop wallpaper on a worker and shows it on the device page; no
        /// wallpaper leaves the previous image.
        /// </summary>
        private void LoadRealDesktopWallpaper()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var jpg = WallpaperCapturer.GetWallpaperThumbnailJpeg(480, 270, 80L);
                    if (jpg == null) return;
                    using var ms = new MemoryStream(jpg);
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    Dispatcher.BeginInvoke(() => ImgDeviceWallpaper.Source = bmp);
                }
                catch { }
            });
        }

        /// <summary>
        /// The idle top status and the privilege badges beside it: administrator rights and whether a
        /// system service hosts this PC (the agent's, in agent mode), and autostart.
        /// </summary>
        private void UpdatePrivilegeBadges()
        {
            var agent = _usingSystemAgent ? _agentSnapshot : null;
            bool admin = agent?.IsElevated ?? FirewallHelper.IsAdministrator();
            bool systemService = agent?.IsSystemService ?? _usingSystemAgent;
            bool autoStart = StartupHelper.IsAutoStartEnabled();
            TxtTopStatus.Text = _usingSystemAgent ? "在线 · 后台系统服务托管" : "在线 · 等待连接";
            TxtTopStatus.Foreground = (Brush)FindResource("UuGreen");
            BadgeTarget state;
            state.target = PrivilegeBadgesPanel;
            PrivilegeBadgesPanel.Children.Clear();
            AddBadge(admin ? "管理员权限" : "标准用户权限", admin, "以管理员运行时可操控提权窗口", ref state);
            AddBadge(systemService ? "锁屏前在线（系统服务）" : "桌面进程在线", systemService, null, ref state);
            AddBadge(autoStart ? "开机自动启动" : "未开机自启", autoStart, null, ref state);
        }

        /// <summary>
        /// Fire-and-forget poll with no guard against overlap, so two polls can run at once if one
        /// outlasts the caller's interval. A null snapshot leaves the UI exactly as it was, with no
        /// error shown.
        /// </summary>
        private void PollSystemAgentStatus()
        {
            // All IPC runs on the thread pool, so the 350 ms status timeout and the two 1200 ms
            // heal commands never stall the dispatcher.
            _ = Task.Run(() =>
            {
                var snap = HostIpcClient.SendCommand("status", 0, 350);
                if (snap != null)
                {
                    // 开机自启用户被静默登出/重登后，主界面可能绕过云端 outbound loop，
                    // 导致 Agent 侧 CloudHello presence 缺位、手机端看到“对方未在线”。
                    // 这里节流触发一次 reload + 立即刷新在线，由 Agent 让自身云线程重新 Hello。
                    if (_settings.IsAccountLoggedIn && _settings.Relay.Enabled && !snap.CloudOnline)
                    {
                        // TickCount64 is monotonic, so changes to the wall clock cannot skip or
                        // repeat the throttle. Example: last heal at 100000 ms, poll at 110000
                        // gives 10000 and is skipped; a poll at 118001 gives 18001 and heals
                        // again.
                        long now = Environment.TickCount64;
                        long last = Volatile.Read(ref _lastAutoHealOnlineTickMs);
                        if (now - last > 18000L)
                        {
                            // The timestamp is stored before the two slow commands, so a poll
                            // starting during their up to 2.4 s sees the new value and does not
                            // heal again.
                            Volatile.Write(ref _lastAutoHealOnlineTickMs, now);
                            // The two commands run one after the other on this worker, so
                            // reload_settings has returned or timed out before refresh_online is
                            // sent.
                            HostIpcClient.SendCommand("reload_settings", 0, 1200);
                            HostIpcClient.SendCommand("refresh_online", 0, 1200);
                        }
                    }
                    // The snapshot is applied through the dispatcher because every control it
                    // touches belongs to the UI thread.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ApplyAgentSnapshot(snap);
                    }));
                }
            });
        }

        /// <summary>
        /// Must run on the UI thread. Each section reads only the snapshot and shared fields, so
        /// sections are independent and a blank field simply skips its section.
        /// </summary>
        private void ApplyAgentSnapshot(HostStatusSnapshot snap)
        {
            _agentSnapshot = snap;
            // 远端连接提醒（前置位：客户端登入时顶到最前）
            if (snap.HasActiveClient && snap.ClientSessionSeq > 0 && snap.ClientSessionSeq != _lastAlertedSessionSeq)
            {
                // The sequence is recorded even when the foreground option is off, so turning the
                // option on later does not alert for a session already in progress. A sequence of
                // 0 never triggers an alert.
                _lastAlertedSessionSeq = snap.ClientSessionSeq;
                if (_settings.BringToForegroundOnRemoteConnect)
                {
                    BringMainWindowToForeground(snap.ClientName);
                }
            }

            // 验证码
            if (!string.IsNullOrWhiteSpace(snap.AssistCode))
            {
                // RoundtripKind keeps a trailing Z as DateTimeKind.Utc instead of converting to
                // local time. An unparsable or missing timestamp falls back to ten minutes from
                // now.
                DateTime exp = DateTime.TryParse(snap.AssistCodeExpiresUtcIso,
                        null, DateTimeStyles.RoundtripKind, out DateTime dt)
                    ? dt : DateTime.UtcNow.AddMinutes(10);
                _settings.SyncAssistCode(snap.AssistCode, exp);
                // A blank code skips this block, so the last synced code stays on screen rather
                // than being cleared.
                UpdateAssistCodeUi();
            }

            // IPC 授权弹窗
            if (!string.IsNullOrWhiteSpace(snap.PendingAssistId) &&
                !string.Equals(snap.PendingAssistId, _activeIpcAssistPromptId, StringComparison.Ordinal))
            {
                // The id is stored before the dialog opens. ShowDialog runs a nested message loop
                // in which polls keep applying snapshots, and this match is what stops a second
                // dialog for the same request.
                _activeIpcAssistPromptId = snap.PendingAssistId;
                string reqId = snap.PendingAssistId;
                // Uses _settings.AssistCode, which the block above has already updated when this
                // snapshot carried a code. A blank client name is replaced with a fixed
                // placeholder.
                var assistReq = new AssistRequest(
                    string.IsNullOrWhiteSpace(snap.PendingAssistClient) ? "远端协助设备" : snap.PendingAssistClient,
                    snap.PendingAssistEndpoint ?? "",
                    _settings.AssistCode);

                // This call queues its own dispatcher work first, so the window is shown and
                // restored before the dialog that names it as owner is created.
                BringMainWindowToForeground();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Owner keeps the modal dialog above the main window and centred on it if
                        // the dialog asks for that.
                        var approvalWin = new AssistApprovalWindow(assistReq) { Owner = this };
                        approvalWin.ShowDialog();
                        var dec = approvalWin.Result;
                        // The decision is sent from a worker with a 1 s timeout. The send result
                        // is not checked, so a lost reply is not retried here.
                        _ = Task.Run(() => HostIpcClient.SendCommand(new IpcCommandRequest
                        {
                            Action = "assist_decision",
                            StrArg = reqId,
                            BoolArg1 = dec.Approved,
                            BoolArg2 = dec.AllowControl,
                            BoolArg3 = dec.AllowAudio,
                            BoolArg4 = dec.AllowClipboard
                        }, 1000));
                    }
                    catch
                    {
                        // Any exception while building or showing the dialog still answers the
                        // request, as a refusal with no permissions set.
                        _ = Task.Run(() => HostIpcClient.SendCommand(new IpcCommandRequest
                        { Action = "assist_decision", StrArg = reqId, BoolArg1 = false }, 1000));
                    }
                }));
            }
            else if (string.IsNullOrWhiteSpace(snap.PendingAssistId))
            {
                // Clearing the id once no request is pending lets a later request that reuses the
                // same id prompt again.
                _activeIpcAssistPromptId = "";
            }

            // 流媒体状态 + 房间频道提示
            UpdateStreamTelemetryUi(
                snap.HasActiveClient,
                snap.ClientName,
                snap.CodecName,
                snap.CaptureBackend,
                snap.Width,
                snap.Height,
                snap.Fps,
                snap.Mbps,
                snap.AudioEnabled,
                snap.PrivacyScreenActive,
                snap.HostAudioMuted,
                snap.DisplayModeMatched);
            // When the agent is not cloud-online, the agent's own status text is appended so the
            // user sees why.
            TxtOnlineChannelHint.Text = snap.CloudOnline
                ? "全网在线已就绪 · 同网直连，5G 自动 IPv6/P2P"
                : "本地直连已就绪 · " + snap.CloudStatusText;

            // 日志：总条数或最后一行变化才刷新去重拼接判断，配合 IPC 定时器 1s 的频率，
            // 只在新日志到达时触发 TextBox 重绘，避免无变化时的 UI 刷新造成闪动。
            if (snap.RecentLogs.Count > 0 && (snap.RecentLogs.Count != _lastIpcLogCount || snap.RecentLogs[^1] != _lastIpcLogLine))
            {
                // The agent keeps only its last 120 lines, so once full the count stays the same
                // and only the last line tells that new lines arrived. A new line rewrites the
                // whole box; an empty list never clears it.
                _lastIpcLogCount = snap.RecentLogs.Count;
                _lastIpcLogLine = snap.RecentLogs[^1];
                TxtLog.Text = string.Join(Environment.NewLine, snap.RecentLogs)
                              + Environment.NewLine;
                TxtLog.ScrollToEnd();
            }
        }

        /// <summary>
        /// Checked can fire while XAML is still loading, before the named pages exist, hence the
        /// null guard. The remote-peer page is shown whenever neither the device nor the settings
        /// item is checked.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (PageDevice == null || PageSettings == null || PageRemotePeer == null) return;
            bool isDevice = NavDevice.IsChecked == true;
            bool isSettings = NavSettings.IsChecked == true;

            PageDevice.Visibility = isDevice ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = isSettings ? Visibility.Visible : Visibility.Collapsed;
            PageRemotePeer.Visibility = !isDevice && !isSettings ? Visibility.Visible : Visibility.Collapsed;

            if (isDevice)
            {
                // Leaving the peer page clears the selected peer key, so returning to it does not
                // reuse a stale selection.
                _selectedRemotePeerKey = null;
                AnimateEntrance(PageDeviceContent, PageDeviceSlide, 10);
            }
            else if (isSettings)
            {
                _selectedRemotePeerKey = null;
                SettingsScrollViewer?.ScrollToTop();
                // The index is rebuilt from whichever tab is checked, so the next
                // SettingsTab_Checked compares against the tab actually on screen.
                var (activeTab, activePanel, activeIndex) = GetActiveSettingsTab();
                _currentSettingsTabIndex = activeIndex;
                // Index 1 is the security tab, whose assist code and audit log can change while
                // the page is hidden.
                if (activeIndex == 1)
                {
                    UpdateAssistCodeUi();
                    RefreshAuditLogUi();
                }
                // Direction 0 gives a vertical rise instead of a sideways slide, used when
                // entering the settings page.
                AnimateSettingsTabPanel(activePanel, 0);
                // Deferred to Loaded priority so layout has run on the newly visible page. Before
                // that, the tab's ActualWidth and position are not yet valid.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => AnimateTabUnderline(activeTab, false)));
            }
        }

        /// <summary>
        /// Falls back to the General tab at index 0 when no tab is checked.
        /// </summary>
        private (RadioButton Tab, StackPanel Panel, int Index) GetActiveSettingsTab()
        {
            if (TabSecurity.IsChecked == true) return (TabSecurity, PanelSecurity, 1);
            if (TabPerformance.IsChecked == true) return (TabPerformance, PanelPerformance, 2);
            if (TabNetwork.IsChecked == true) return (TabNetwork, PanelNetwork, 3);
            return (TabGeneral, PanelGeneral, 0);
        }
        
        private void SettingsTab_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelGeneral == null) return;
            var tab = sender as RadioButton;
            if (tab == null) return;
            // Any tab that is not General, Security or Performance maps to 3, the network panel.
            int nextIndex = tab == TabGeneral ? 0 : tab == TabSecurity ? 1 : tab == TabPerformance ? 2 : 3;
            // Example: going from 1 to 3 gives +1 and the panel slides in from the right, while
            // going from 3 to 0 gives -1 and it slides in from the left. Re-checking the current
            // tab gives 0.
            int slideDirection = nextIndex == _currentSettingsTabIndex ? 0 : nextIndex > _currentSettingsTabIndex ? 1 : -1;
            _currentSettingsTabIndex = nextIndex;

            PanelGeneral.Visibility = nextIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            PanelSecurity.Visibility = nextIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelPerformance.Visibility = nextIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelNetwork.Visibility = nextIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            SettingsScrollViewer?.ScrollToTop();
            AnimateTabUnderline(tab, true);

            // The default arm cannot be reached because nextIndex is always 0 to 3.
            StackPanel activePanel = nextIndex switch
            {
                0 => PanelGeneral,
                1 => PanelSecurity,
                2 => PanelPerformance,
                3 => PanelNetwork,
                _ => PanelGeneral
            };
            if (nextIndex == 1)
            {
                UpdateAssistCodeUi();
                RefreshAuditLogUi();
            }
            AnimateSettingsTabPanel(activePanel, slideDirection);
        }

        /// <summary>
        /// Moves the underline bar beneath a tab header. All errors are swallowed, so a failed
        /// layout query never blocks switching tabs.
        /// </summary>
        private void AnimateTabUnderline(RadioButton? targetTab, bool animate)
        {
            try
            {
                if (SettingsTabHeaders == null || targetTab == null) return;
                // Forces a layout pass so ActualWidth and the transform reflect the tab as it is
                // now.
                targetTab.UpdateLayout();
                var origin = targetTab.TransformToAncestor(SettingsTabHeaders).Transform(new WpfPoint(0, 0));
                // The bar is 4 px narrower than the tab but at least 24 px, and is centred.
                // Example: an 80 px tab gives a 76 px bar at origin + 2. A 20 px tab gives a 24 px
                // bar at origin - 2, overhanging both sides.
                double barWidth = Math.Max(24, targetTab.ActualWidth - 4);
                double barX = origin.X + (targetTab.ActualWidth - barWidth) / 2.0;

                if (!animate)
                {
                    // A held animation overrides local values, so both animations are removed
                    // first; without this the new Width and X would stay hidden behind the old end
                    // values.
                    TabUnderlineBar.BeginAnimation(WidthProperty, null);
                    TabUnderlineSlide.BeginAnimation(TranslateTransform.XProperty, null);
                    TabUnderlineBar.Width = barWidth;
                    TabUnderlineSlide.X = barX;
                    return;
                }

                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // No From value is set, so each animation starts from the current animated value
                // and a switch made mid-animation carries on smoothly.
                TabUnderlineBar.BeginAnimation(WidthProperty,
                    new DoubleAnimation(barWidth, TimeSpan.FromMilliseconds(230))
                    {
                        EasingFunction = ease
                    });
                TabUnderlineSlide.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(barX, TimeSpan.FromMilliseconds(240))
                    {
                        EasingFunction = ease
                    });
            }
            catch
            {
                // 动画只增强反馈，不影响实际 Tab 切换。
            }
        }

        /// <summary>
        /// Fades the tab body in, slides it along the axis chosen by direction, then staggers the
        /// fade and rise of each visible card.
        /// </summary>
        private void AnimateSettingsTabPanel(StackPanel panel, int direction)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            SettingsTabBody.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = ease
                });

            if (direction != 0)
            {
                // The unused axis is reset and its animation removed, so an earlier vertical
                // entrance cannot leave the body offset while it slides sideways, and the reverse
                // in the else branch.
                SettingsTabSlide.Y = 0;
                SettingsTabSlide.BeginAnimation(TranslateTransform.YProperty, null);
                // Example: direction +1 starts the body 18 px to the right and eases it to 0 over
                // 230 ms; -1 starts it 18 px to the left.
                SettingsTabSlide.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(direction * 18, 0, TimeSpan.FromMilliseconds(230))
                    {
                        EasingFunction = ease
                    });
            }
            else
            {
                SettingsTabSlide.X = 0;
                SettingsTabSlide.BeginAnimation(TranslateTransform.XProperty, null);
                SettingsTabSlide.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(210))
                    {
                        EasingFunction = ease
                    });
            }

            // Only visible Border children are counted, so hidden cards take no slot in the
            // stagger. Example: the third visible card starts after 48 ms.
            int index = 0;
            foreach (UIElement child in panel.Children)
            {
                if (child.Visibility != Visibility.Visible) continue;
                if (child is not Border border) continue;
                // An existing TranslateTransform is reused; any other kind of render transform on
                // the card is replaced.
                if (border.RenderTransform is not TranslateTransform childTransform)
                {
                    childTransform = new TranslateTransform();
                    border.RenderTransform = childTransform;
                }

                var delay = TimeSpan.FromMilliseconds(index * 24);
                // Local values hide and lower the card while it waits out its BeginTime delay, so
                // it does not flash at full opacity first.
                border.Opacity = 0;
                childTransform.Y = 9;
                border.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                    {
                        BeginTime = delay,
                        EasingFunction = ease
                    });
                childTransform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(9, 0, TimeSpan.FromMilliseconds(220))
                    {
                        BeginTime = delay,
                        EasingFunction = ease
                    });
                index += 1;
            }
        }

        /// <summary>
        /// Static helper that fades an element in over 200 ms while its transform rises by offsetY
        /// to 0. The device page uses a 10 px offset.
        /// </summary>
        private static void AnimateEntrance(UIElement element, TranslateTransform transform, double offsetY)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            element.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = ease
                });
            transform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(offsetY, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = ease
                });
        }

        /// <summary>
        /// The chevron rotates to 0 when expanded and 180 when collapsed. Expanding fades the list
        /// in, but collapsing hides it at once with no fade out.
        /// </summary>
        private void BtnToggleMyDevices_Click(object sender, RoutedEventArgs e)
        {
            _devicesGroupExpanded = !_devicesGroupExpanded;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            ChevronRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new DoubleAnimation(_devicesGroupExpanded ? 0 : 180, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = ease
                });
            if (_devicesGroupExpanded)
            {
                SideDevicesList.Visibility = Visibility.Visible;
                SideDevicesList.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170))
                    {
                        EasingFunction = ease
                    });
            }
            else
            {
                SideDevicesList.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// NavSettings is checked first so the settings page is visible when the tab's Checked
        /// handler animates it. If Performance is already the checked tab, no Checked event fires
        /// and the page keeps its current panel.
        /// </summary>
        private void BtnJumpPerfSettings_Click(object sender, RoutedEventArgs e)
        {
            NavSettings.IsChecked = true;
            TabPerformance.IsChecked = true;
        }

        private void BtnJumpNetSettings_Click(object sender, RoutedEventArgs e)
        {
            NavSettings.IsChecked = true;
            TabNetwork.IsChecked = true;
        }

        /// <summary>
        /// A missing resource stream or any load error falls back to the standard application icon.
        /// </summary>
        private void SetupTrayIcon()
        {
            System.Drawing.Icon icon;
            try
            {
                var rs = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
                icon = rs != null ? new System.Drawing.Icon(rs.Stream) : System.Drawing.SystemIcons.Application;
            }
            catch { icon = System.Drawing.SystemIcons.Application; }

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("打开 CyviVia 主界面", null, (_, _) => ShowMainWindow());
            menu.Items.Add("刷新在线状态", null, (_, _) => RefreshOnlineState(false));
            menu.Items.Add("开启/关闭隐私防窥屏", null, (_, _) => TogglePrivacyScreenFromTray());
            menu.Items.Add("断开当前连接", null, (_, _) => DisconnectActiveClient());
            menu.Items.Add(new Forms.ToolStripSeparator());
            // The label is chosen once from _usingSystemAgent when the tray is built and is not
            // updated afterwards.
            menu.Items.Add(_usingSystemAgent ? "关闭桌面控制台（后台服务保持在线）" : "完全退出 CyviVia", null, (_, _) => ExitCompletely());

            _trayIcon = new Forms.NotifyIcon
            {
                Icon = icon, Text = "CyviVia · " + Environment.MachineName + " 在线", Visible = true, ContextMenuStrip = menu
            };
            // Double-clicking the tray icon runs the same restore path as the Open menu item.
            _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        }
        
        /// <summary>
        /// In agent mode the toggle is only requested, and the toast wording comes from
        /// _currentPrivacyActive, the last known state, so it can be out of date until the next
        /// poll. Without an agent or a server, nothing happens.
        /// </summary>
        private void TogglePrivacyScreenFromTray()
        {
            if (_usingSystemAgent)
            {
                _ = Task.Run(() => HostIpcClient.SendCommand("toggle_privacy", 0, 450));
                ShowToast(_currentPrivacyActive ? "已请求关闭隐私防窥屏" : "已请求开启隐私防窥屏");
                return;
            }

            if (_server != null)
            {
                // The new state is read from the server before the call, so the toast always
                // matches the state that was requested.
                bool next = !_server.IsPrivacyScreenActive;
                _server.SetPrivacyScreen(next);
                ShowToast(next ? "已开启被控端隐私防窥屏" : "已关闭隐私防窥屏");
            }
        }

        /// <summary>
        /// Lets another process bring this window forward by signalling a named event. Failures are
        /// swallowed, leaving the rest of the console unaffected.
        /// </summary>
        private void StartForegroundWakeListener()
        {
            try
            {
                _wakeListenerCts = new CancellationTokenSource();
                var ct = _wakeListenerCts.Token;

                EventWaitHandle? ev = null;
                try
                {
                    // AutoReset means each signal releases a single wait and then resets, so one
                    // signal raises the window once.
                    ev = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\CyviViaHost_WakeForeground_v1");
                }
                catch
                {
                    // Global 句柄创建失败时退化为本地命名事件。
                }
                if (ev == null)
                {
                    ev = new EventWaitHandle(false, EventResetMode.AutoReset, "CyviViaHost_WakeForeground_v1");
                }
                _wakeForegroundEvent = ev;

                _ = Task.Run(() =>
                {
                    // Also waiting on the cancellation handle lets OnClosing end the loop: index 1
                    // breaks out.
                    var handles = new WaitHandle[] { ev, ct.WaitHandle };
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            // If the event is disposed during shutdown, WaitAny throws, and the
                            // catch below ends the loop.
                            int idx = WaitHandle.WaitAny(handles);
                            if (idx == 0)
                            {
                                // 远程客户端再次接入会再次触发 Agent wakeForeground，此处通过 IPC 拉一次状态
                                // 只用来取客户端名称做醒目提示；若拉取失败则退化为普通唤醒。
                                string? clientName = null;
                                if (_usingSystemAgent)
                                {
                                    // Runs on this worker with a 250 ms timeout; a timeout or an
                                    // idle agent leaves clientName null.
                                    var snap = HostIpcClient.SendCommand("status", 0, 250);
                                    if (snap?.HasActiveClient == true)
                                    {
                                        // Recording the sequence here stops the next poll from
                                        // raising a second alert for the same session.
                                        _lastAlertedSessionSeq = snap.ClientSessionSeq;
                                        clientName = snap.ClientName;
                                    }
                                }
                                // A null name gives a plain restore with no toast and no page
                                // switch.
                                BringMainWindowToForeground(clientName);
                            }
                            else break;
                        }
                        catch { break; }
                    }
                }, ct);
            }
            catch { /* 通知监听失败不影响主链路 */ }
        }

        /// <summary>
        /// Can be called from any thread because all window work is queued to the dispatcher.
        /// Errors are swallowed, so a failed restore is silent.
        /// </summary>
        public void BringMainWindowToForeground(string? remoteAlertClientName = null)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!IsVisible) Show();
                    if (WindowState == WindowState.Minimized)
                        WindowState = WindowState.Normal;

                    // The handle is zero only if no native window exists yet, and then the Win32
                    // calls are skipped.
                    var hwnd = new WindowInteropHelper(this).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        ShowWindow(hwnd, SW_RESTORE);
                    }
                    // The earlier Topmost value is saved so the handback below can leave a window
                    // the user pinned on top as it was.
                    bool prevTopmost = Topmost;
                    Topmost = true;
                    Activate();
                    if (hwnd != IntPtr.Zero)
                    {
                        SetForegroundWindow(hwnd);
                    }
                    Focus();

                    if (!string.IsNullOrWhiteSpace(remoteAlertClientName))
                    {
                        // A remote alert switches to the device page so the session details sit
                        // beside the toast.
                        NavDevice.IsChecked = true;
                        ShowToast($"安全提醒：{remoteAlertClientName} 正在远程控制此电脑");
                    }

                    // Topmost 抢焦点后在空闲时释放，避免遮挡用户其他窗口。
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // 仅在本次抢焦点之前原本不是 topmost 时才放掉，避免误伤用户本来就把主窗置顶的场景
                        if (!prevTopmost) Topmost = false;
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                catch { /* 前置失败不影响主流程 */ }
            }));
        }

        private void ShowMainWindow() => BringMainWindowToForeground();

        /// <summary>
        /// The flag must be set before Close, or OnClosing would cancel the close and hide to the
        /// tray. Invoke runs the close on the UI thread from any caller.
        /// </summary>
        private void ExitCompletely()
        {
            _isReallyExiting = true;
            Dispatcher.Invoke(() =>
            {
                Close();
                System.Windows.Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// With minimize-to-tray on and no real exit requested, the close is cancelled and the
        /// window is only hidden, so every resource stays alive.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_isReallyExiting && _settings.MinimizeToTrayOnClose)
            {
                e.Cancel = true;
                Hide();
                _trayIcon?.ShowBalloonTip(1800, "CyviVia 已在后台保持在线", "电脑保持可连接状态，随时打开手机即可远程控制。", Forms.ToolTipIcon.Info);
                return;
            }
            // Timers are stopped first so no poll or toast tick fires into objects disposed below.
            _toastHideTimer.Stop();
            _ipcPollTimer?.Stop();
            // Cancellation is signalled before the event is disposed, so the listener wakes on
            // index 1 and exits instead of waiting.
            try { _wakeListenerCts?.Cancel(); } catch { }
            try { _wakeForegroundEvent?.Dispose(); } catch { }
            _peerDiscovery?.Dispose();
            _relayAgent?.Dispose();
            _discovery?.Dispose();
            _server?.Dispose();
            _capture?.Dispose();
            if (_trayIcon != null)
            {
                // The icon is hidden before disposal so it leaves the notification area at once.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// A PIN of exactly six characters is split into two groups, so 123456 shows as 123 456;
        /// any other length is shown as it is.
        /// </summary>
        private void UpdatePinDisplay(bool animateReveal = true)
        {
            string pin = _settings.Pin;
            TxtPin.Text = pin.Length == 6 ? $"{pin[..3]} {pin[3..]}" : pin;

            bool requirePin = _settings.RequirePin;
            PinOptionalBox.Visibility = requirePin ? Visibility.Visible : Visibility.Collapsed;

            // The reveal plays only when the box is being shown; a hidden box is simply collapsed.
            if (requirePin && animateReveal)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // An existing TranslateTransform is reused so repeated reveals do not stack new
                // transforms.
                if (PinOptionalBox.RenderTransform is not TranslateTransform transform)
                {
                    transform = new TranslateTransform();
                    PinOptionalBox.RenderTransform = transform;
                }
                PinOptionalBox.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(210))
                    {
                        EasingFunction = ease
                    });
                transform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(-8, 0, TimeSpan.FromMilliseconds(220))
                    {
                        EasingFunction = ease
                    });
            }
        }
    }
}
