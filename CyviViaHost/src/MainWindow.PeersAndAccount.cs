/*
 * Code-behind for the host's main window, handling user actions that change persisted host
 * settings or act on remote PCs. Most setting handlers follow the same sequence: change
 * `_settings`, call `Save`, refresh the affected UI, call `NotifyAgentSettingsReload`, then write
 * a timestamped log line and show a toast. Discovered peers arrive through `OnRemotePeersUpdated`
 * and are rebuilt as sidebar radio buttons. Selecting one stores it in `_selectedRemotePeer` and
 * `_selectedRemotePeerKey`, which the connect, relay and shutdown handlers read. The
 * `_isLoadingUi` flag lets code set the auto-unlock checkbox without its change handler saving and
 * notifying a second time.
 */
using CyviVia.Core.Capture;
using CyviVia.Core.Client;
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace CyviVia.Host;

public partial class MainWindow : Window
{
    private void BtnCopyPin_Click(object sender, RoutedEventArgs e)
    {
        // If setting the clipboard throws, the exception is ignored, and no log line or toast
        // claims the copy.
        try
        {
            System.Windows.Clipboard.SetText(_settings.Pin);
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 已复制 6 位连接密码");
            ShowToast("已复制 6 位安全连接密码");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks one of three states from the settings: the flag is on and a password is stored
    /// (green), a password is stored but the flag is off (amber), or no password is stored (muted).
    /// The flag being on with no password falls into the third state.
    /// </summary>
    private void UpdateAutoUnlockUiStatus()
    {
        bool hasPwd = _settings.HasAutoUnlockPassword;
        if (_settings.AutoUnlockEnabled && hasPwd)
        {
            this.TxtAutoUnlockStatus.Text = "✓ 已加密保存锁屏密码（DPAPI）· 手机远程连接锁屏电脑时将自动输入密码进桌面";
            this.TxtAutoUnlockStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105)); // Emerald Green
            return;
        }

        if (hasPwd)
        {
            this.TxtAutoUnlockStatus.Text = "已加密保存锁屏密码，打开上方开关即可启用自动解锁";
            this.TxtAutoUnlockStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6)); // Amber
        }
        else
        {
            this.TxtAutoUnlockStatus.Text = "未设置本机锁屏密码（可在此输入保存，或在手机端设置后自动同步）";
            this.TxtAutoUnlockStatus.Foreground = (System.Windows.Media.Brush)this.FindResource("TextMuted");
        }
    }

    private void ChkAutoUnlock_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox is also set from code while `_isLoadingUi` is true. Returning here keeps
        // those changes from saving, notifying the agent and showing a toast again.
        if (_isLoadingUi)
        {
            return;
        }

        // An indeterminate (null) checkbox state counts as disabled.
        _settings.AutoUnlockEnabled = ChkAutoUnlock.IsChecked ?? false;
        _settings.Save();
        this.UpdateAutoUnlockUiStatus();
        this.NotifyAgentSettingsReload();
        this.AppendLog($"[{DateTime.Now:HH:mm:ss}] 开机/锁屏自动解锁已{(_settings.AutoUnlockEnabled ? "开启" : "关闭")}");
        this.ShowToast(_settings.AutoUnlockEnabled ? "已开启锁屏自动解锁" : "已关闭锁屏自动解锁");
    }

    private void BtnSaveAutoUnlockPwd_Click(object sender, RoutedEventArgs e)
    {
        string pwd = this.PwdAutoUnlock.Password;
        // An empty password box is rejected before any setting changes, so a previously stored
        // password stays as it is.
        if (string.IsNullOrEmpty(pwd))
        {
            this.ShowToast("请先输入 Windows 锁屏 PIN 或登录密码");
            return;
        }

        // Storing a password also turns auto-unlock on, and both changes are saved before the UI
        // is touched.
        _settings.SetAutoUnlockPassword(pwd);
        _settings.AutoUnlockEnabled = true;
        _settings.Save();

        // The password box is cleared so the entered text does not stay in the control after
        // saving.
        this.PwdAutoUnlock.Clear();
        // The checkbox is set while `_isLoadingUi` is true, so `ChkAutoUnlock_Changed` does not
        // run its own save and toast on top of this one.
        _isLoadingUi = true;
        this.ChkAutoUnlock.IsChecked = true;
        _isLoadingUi = false;

        this.UpdateAutoUnlockUiStatus();
        this.NotifyAgentSettingsReload();
        this.AppendLog($"[{DateTime.Now:HH:mm:ss}] 已通过 Windows DPAPI 加密保存开机/锁屏自动解锁密码");
        this.ShowToast("已加密保存锁屏密码并开启自动解锁");
    }

    private void BtnClearAutoUnlockPwd_Click(object sender, RoutedEventArgs e)
    {
        // Clearing passes null to the setter and also turns the flag off. The UI then reaches the
        // "no password" state in `UpdateAutoUnlockUiStatus`.
        _settings.SetAutoUnlockPassword(null);
        _settings.AutoUnlockEnabled = false;
        _settings.Save();

        this.PwdAutoUnlock.Clear();
        _isLoadingUi = true;
        this.ChkAutoUnlock.IsChecked = false;
        _isLoadingUi = false;

        this.UpdateAutoUnlockUiStatus();
        this.NotifyAgentSettingsReload();
        this.AppendLog($"[{DateTime.Now:HH:mm:ss}] 已清除已保存的锁屏自动解锁密码");
        this.ShowToast("已清除保存的锁屏密码");
    }

    private void BtnRefreshPin_Click(object sender, RoutedEventArgs e)
    {
        // The new PIN is saved before the display and agent are updated, so both read the stored
        // value.
        _settings.Pin = HostSettings.GeneratePin();
        _settings.Save();
        this.UpdatePinDisplay(animateReveal: false);
        this.NotifyAgentSettingsReload();
        this.AppendLog($"[{DateTime.Now:HH:mm:ss}] 已更换 6 位连接密码");
        this.ShowToast("已生成新的 6 位连接密码");
    }

    private void BtnFirewall_Click(object sender, RoutedEventArgs e)
    {
        // Success is logged only when the elevated helper returns true. On false this handler
        // shows nothing.
        if (FirewallHelper.AddFirewallRulesElevated(_settings.TcpPort, _settings.DiscoveryPort))
        {
            this.AppendLog($"[{DateTime.Now:HH:mm:ss}] Windows 防火墙放行成功");
            this.ShowToast("已成功放行 Windows 防火墙直连规则");
        }
    }

    private void BtnCopyLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A log that is empty or only whitespace is reported as having nothing to copy, and
            // the clipboard is left unchanged.
            if (!string.IsNullOrWhiteSpace(TxtLog.Text))
            {
                System.Windows.Clipboard.SetText(TxtLog.Text);
                this.ShowToast("已复制实时诊断日志到剪贴板");
            }
            else
            {
                ShowToast("当前暂无可复制的日志");
            }
        }
        catch
        {
        }
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        TxtLog.Clear();
        ShowToast("已清空诊断日志");
    }

    private void BtnExtendDisplay_Click(object sender, RoutedEventArgs e)
    {
        // The display list is refreshed 1200 ms later, presumably to give the topology switch time
        // to apply. `ContinueWith` runs on a thread pool thread, so the refresh is marshalled back
        // through `Dispatcher.BeginInvoke`.
        HardwareCapabilityProbe.SwitchToExtendedDisplayTopology();
        this.AppendLog($"[{DateTime.Now:HH:mm:ss}] 已触发 Windows 扩展屏幕模式（适配虚拟显示器与平板无线副屏）");
        this.ShowToast("已切换至扩展无线副屏模式");
        _ = Task.Delay(1200).ContinueWith(_ => Dispatcher.BeginInvoke(RefreshNetworkAndDisplays));
    }

    private void BtnBrowseRecvFolder_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the currently shown path, and `using` disposes it after it closes.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择移动设备传输文件的默认存储目录",
            UseDescriptionForTitle = true,
            SelectedPath = TxtFileRecvPath.Text
        };

        // Cancelling, or getting back a blank path, leaves both the setting and the text box
        // unchanged.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            _settings.FileTransferDirectory = dialog.SelectedPath;
            _settings.Save();
            TxtFileRecvPath.Text = dialog.SelectedPath;
            this.NotifyAgentSettingsReload();
            this.AppendLog($"[{DateTime.Now:HH:mm:ss}] 已更新文件传输存储路径: {dialog.SelectedPath}");
            this.ShowToast("文件传输存储目录已更新");
        }
    }

    private void BtnOpenRecvFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank setting falls back to the engine's default receive folder.
            string path = string.IsNullOrWhiteSpace(_settings.FileTransferDirectory)
                ? FileTransferEngine.DefaultReceiveFolder
                : _settings.FileTransferDirectory;
            // The folder is created first so the shell has an existing directory to open. Any
            // failure here or in `Process.Start` is ignored.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// This may be called from any thread. All UI work is queued on the dispatcher, and the sidebar
    /// list is fully rebuilt from `peers` on each update.
    /// </summary>
    private void OnRemotePeersUpdated(IReadOnlyList<RemotePeerInfo> peers)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Returns without doing anything if the panel has not been created yet.
            if (SideRemotePeersPanel == null) return;
            SideRemotePeersPanel.Children.Clear();

            RemotePeerInfo? reselected = null;

            foreach (var peer in peers)
            {
                // Peers are matched to the current selection by `UniqueKey`, ignoring case.
                // Keeping the selection by key lets it survive a rebuild in which new
                // `RemotePeerInfo` objects replace the old ones.
                bool isSelected = !string.IsNullOrEmpty(_selectedRemotePeerKey) &&
                                  string.Equals(peer.UniqueKey, _selectedRemotePeerKey, StringComparison.OrdinalIgnoreCase);

                if (isSelected)
                {
                    reselected = peer;
                }

                // `IsChecked` is set here, before the `Checked` handler is attached further down.
                // Restoring the selected item therefore does not call `SelectRemotePeer` again or
                // replay its entrance animation.
                var item = new System.Windows.Controls.RadioButton
                {
                    GroupName = "SideNav",
                    Style = (Style)FindResource("UuSidebarNav"),
                    IsChecked = isSelected,
                    Tag = peer,
                    ToolTip = $"{peer.HostName} ({peer.RouteBadge} · {peer.PrimaryDisplayAddress})"
                };

                var inner = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Active Green PC Dot
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 6.5,
                    Height = 6.5,
                    Fill = (System.Windows.Media.Brush)FindResource("UuGreen"),
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                inner.Children.Add(dot);

                // Windows OS blue square (20x20) with white 2x2 grid
                var osSquare = new System.Windows.Controls.Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(5),
                    Background = new System.Windows.Media.SolidColorBrush(peer.IsLanVisible
                        ? System.Windows.Media.Color.FromRgb(37, 99, 235) // Blue (LAN)
                        : System.Windows.Media.Color.FromRgb(14, 165, 233)), // Sky Blue (Internet/Relay)
                    Margin = new Thickness(0, 0, 9, 0)
                };
                var osGrid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 2, Columns = 2, Margin = new Thickness(4) };
                for (int i = 0; i < 4; i++)
                {
                    osGrid.Children.Add(new System.Windows.Controls.Border
                    {
                        Background = System.Windows.Media.Brushes.White,
                        Margin = new Thickness(0.6),
                        CornerRadius = new CornerRadius(0.6)
                    });
                }
                osSquare.Child = osGrid;
                inner.Children.Add(osSquare);

                // Text block: Hostname on top, IP/DeviceId in gray below
                string displayIp = peer.LanEndpoints.FirstOrDefault()?.Split(':')[0] ?? peer.DeviceId;
                var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = peer.HostName,
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 132
                });
                textPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"{(peer.IsLanVisible ? "局域网" : "P2P")} · {displayIp}",
                    FontSize = 10,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextMuted"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 132
                });
                inner.Children.Add(textPanel);

                item.Content = inner;
                // The handler captures the `peer` of this loop iteration, so each item selects its
                // own peer.
                item.Checked += (_, _) => SelectRemotePeer(peer, animate: true);
                SideRemotePeersPanel.Children.Add(item);
            }

            // The details pane is rebound only when the peer page is visible, so a background list
            // update does not switch pages. The rebound object is the fresh `reselected` one.
            if (reselected != null && PageRemotePeer.Visibility == Visibility.Visible)
            {
                BindRemotePeerDetails(reselected);
            }
        }));
    }

    private void SelectRemotePeer(RemotePeerInfo peer, bool animate)
    {
        _selectedRemotePeer = peer;
        _selectedRemotePeerKey = peer.UniqueKey;
        // `_lastRenderedPeerWallpaper` is reset so `BindRemotePeerDetails` decodes this peer's
        // wallpaper again, even when the byte array is the same one that was last shown.
        _lastRenderedPeerWallpaper = null;

        PageDevice.Visibility = Visibility.Collapsed;
        PageSettings.Visibility = Visibility.Collapsed;
        PageRemotePeer.Visibility = Visibility.Visible;

        BindRemotePeerDetails(peer);

        if (animate)
        {
            AnimateEntrance(PageRemotePeerContent, PageRemotePeerSlide, 10);
        }
    }

    private void BindRemotePeerDetails(RemotePeerInfo peer)
    {
        // This is also called on list refreshes, so it updates `_selectedRemotePeer` to the newest
        // object for the same key.
        _selectedRemotePeer = peer;
        TxtRemotePeerTitle.Text = peer.HostName;
        TxtRemotePeerRoute.Text = peer.RouteBadge;
        // Uses the same host-from-endpoint rule as the sidebar, but falls back to
        // `PrimaryDisplayAddress` instead of `DeviceId`.
        string displayIp = peer.LanEndpoints.FirstOrDefault()?.Split(':')[0] ?? peer.PrimaryDisplayAddress;
        TxtRemotePeerAddr.Text = $"（{displayIp}）";

        // The monitor count is shown as at least 1, so a peer reporting 0 displays "1".
        TxtRemotePeerSpecs.Text = $"{peer.ResolutionLabel} · {Math.Max(1, peer.MonitorCount)} 显示器 · {(peer.RequiresPin ? "需 6 位密码" : "免密直连")}";

        RemotePeerPinCard.Visibility = peer.RequiresPin ? Visibility.Visible : Visibility.Collapsed;

        // Wallpapers of 200 bytes or fewer are skipped. Arrays are compared by reference, so an
        // unchanged array is not decoded again on each refresh.
        if (peer.WallpaperJpeg != null && peer.WallpaperJpeg.Length > 200 && peer.WallpaperJpeg != _lastRenderedPeerWallpaper)
        {
            _lastRenderedPeerWallpaper = peer.WallpaperJpeg;
            byte[] jpgBytes = peer.WallpaperJpeg;

            // The JPEG is decoded on a thread pool thread. `OnLoad` reads the stream fully before
            // the `MemoryStream` is disposed, and `Freeze` lets the bitmap be used on the UI
            // thread.
            _ = Task.Run(() =>
            {
                try
                {
                    using var ms = new MemoryStream(jpgBytes);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A decode that finishes after a newer wallpaper has been requested is
                        // dropped, so an older image cannot overwrite a newer one.
                        if (_lastRenderedPeerWallpaper == jpgBytes)
                        {
                            ImgRemotePeerWallpaper.Source = bmp;
                        }
                    }));
                }
                catch { }
            });
        }
        else if (peer.WallpaperJpeg == null)
        {
            ImgRemotePeerWallpaper.Source = null;
        }
    }

    /// <summary>
    /// A null `pinOverride` means the PIN comes from the peer page's password box, trimmed, or null
    /// if it is blank. A non-null override, as passed by the manual-connect dialog, is used as
    /// given.
    /// </summary>
    private PcClientConnectOptions BuildPeerConnectOptions(string? pinOverride = null, bool forceRelayOnly = false)
    {
        // Combo items carry their value in `Tag`. These fallbacks (3840 px, 120 fps, 100000 kbps,
        // "hevc") apply when nothing is selected or the tag is not a number.
        int maxWidth = GetComboIntTag(CmbPeerRes, 3840);
        int targetFps = GetComboIntTag(CmbPeerFps, 120);
        int targetKbps = GetComboIntTag(CmbPeerBitrate, 100000);

        string codec = (CmbPeerCodec.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "hevc";
        bool fpsPreferred = ChkPeerFpsPriority.IsChecked ?? false;
        // Anything other than an explicit false (including null) gives true.
        bool audioEnabled = ChkPeerAudio.IsChecked != false;

        string? requestPin = pinOverride;
        if (requestPin == null)
        {
            requestPin = !string.IsNullOrWhiteSpace(PwdRemotePeerPin.Password) ? PwdRemotePeerPin.Password.Trim() : null;
        }

        return new PcClientConnectOptions(
            PreferredCodec: codec,
            MaxWidth: maxWidth,
            TargetFps: targetFps,
            BitrateKbps: targetKbps,
            AudioEnabled: audioEnabled,
            StreamPriority: fpsPreferred ? "fps" : "quality",
            FpsPriorityFloor: 60,
            ForceRelayOnly: forceRelayOnly,
            InitialPin: requestPin,
            HideRemoteCursor: true,
            SessionType: "personal",
            AssistCode: null);
    }

    /// <summary>
    /// Parses the selected item's tag as an integer. For example, a tag of "1920" returns 1920,
    /// while a missing tag or "abc" returns `fallback`.
    /// </summary>
    private static int GetComboIntTag(System.Windows.Controls.ComboBox cmb, int fallback)
    {
        var item = cmb.SelectedItem as System.Windows.Controls.ComboBoxItem;
        if (item != null && int.TryParse(item.Tag?.ToString(), out int val))
            return val;
        return fallback;
    }

    private void BtnStartRemoteControl_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no peer has been selected in the sidebar.
        if (_selectedRemotePeer == null) return;
        var options = BuildPeerConnectOptions();
        LaunchRemoteViewer(_selectedRemotePeer, options);
    }

    private void BtnStartRemoteControlRelay_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRemotePeer == null) return;
        // Same options as the direct button, but with `ForceRelayOnly` set to true.
        var options = BuildPeerConnectOptions(forceRelayOnly: true);
        LaunchRemoteViewer(_selectedRemotePeer, options);
    }

    private async void BtnRemoteShutdown_Click(object sender, RoutedEventArgs e)
    {
        // The peer is copied into a local first, so a selection change during the awaits below
        // does not change which PC is shut down.
        var peer = _selectedRemotePeer;
        if (peer == null) return;

        var confirm = System.Windows.MessageBox.Show(
            $"确认向远程电脑「{peer.HostName}」发送关机指令？\n\n无需进入远程桌面，对方电脑将在 3 秒后自动关机，请确保已保存重要文档。",
            "一键远程关机",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
            return;

        ShowToast($"正在向 {peer.HostName} 发送远程关机指令...");

        try
        {
            // The whole request is cancelled after 12 seconds. A timeout arrives as an exception
            // and is shown in the toast.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            string? pinOverride = string.IsNullOrWhiteSpace(PwdRemotePeerPin.Password) ? null : PwdRemotePeerPin.Password.Trim();
            // The 3 passed here matches the delay stated in the confirmation text. The PIN comes
            // from the peer page box, or null if that box is blank.
            var response = await PcPeerConnector.SendQuickPowerAsync(peer, _settings, "SHUTDOWN_PC", 3, pinOverride, cts.Token);
            if (response.Ok)
            {
                ShowToast(response.Message);
                AppendLog($"[{DateTime.Now:HH:mm:ss}] 远程关机已送达 {peer.HostName}: {response.Message}");
            }
            else
            {
                // A refusal reported by the peer is shown in a blocking message box, while a
                // success only gets a toast.
                System.Windows.MessageBox.Show(response.Message, "远程关机未执行", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            ShowToast($"远程关机失败：{ex.Message}");
        }
    }

    private void BtnOpenPcDiagLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string path = PcClientDiagLogger.LogFilePath;
            // If the log file does not exist yet, an info entry is written to the logger before
            // the path is opened.
            if (!File.Exists(path))
            {
                PcClientDiagLogger.Info("Diag", "Opened PC client diagnostic log from MainWindow.");
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowToast($"无法打开诊断日志：{ex.Message}");
        }
    }

    private void BtnManualConnectPeer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ManualConnectDialog { Owner = this };
        // The viewer opens only when the dialog returns true and produced a peer. The PIN and
        // relay choice from the dialog override the peer page's box.
        if (dialog.ShowDialog() == true && dialog.ResolvedPeer != null)
        {
            var options = BuildPeerConnectOptions(dialog.EnteredPin, dialog.ForceRelayOnly);
            LaunchRemoteViewer(dialog.ResolvedPeer, options);
        }
    }

    private void LaunchRemoteViewer(RemotePeerInfo peer, PcClientConnectOptions options)
    {
        try
        {
            // Each call opens a new independent viewer window, so connecting twice gives two
            // windows. Constructor failures are reported through a toast.
            var viewer = new RemoteViewerWindow(peer, _settings, options);
            viewer.Show();
            ShowToast($"正在连接 {peer.HostName}...");
        }
        catch (Exception ex)
        {
            ShowToast($"打开远程控制窗口失败：{ex.Message}");
        }
    }

    private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded on purpose. Errors are handled inside
        // `CheckOtaUpdateAsync`, and a click while a check is running is ignored.
        _ = CheckOtaUpdateAsync(userInitiated: true);
    }

    private async Task CheckOtaUpdateAsync(bool userInitiated)
    {
        // `_otaCheckInFlight` stops overlapping checks. A second call while one is running returns
        // at once, without any message.
        if (_otaCheckInFlight)
        {
            return;
        }

        _otaCheckInFlight = true;
        try
        {
            if (userInitiated)
            {
                Dispatcher.Invoke(() => { BtnCheckUpdate.Content = "检查中..."; });
            }
            else
            {
                // Checks not started by the user wait 2.5 seconds first and never change the
                // button label.
                await Task.Delay(2500);
            }

            string currentVersion = OtaUpdateService.GetCurrentAppVersion(null);
            // The check is not cancellable because `CancellationToken.None` is passed.
            OtaCheckResult result = await OtaUpdateService.CheckForUpdateAsync(currentVersion, _settings.UpdateUrl, CancellationToken.None);

            await Dispatcher.InvokeAsync(() =>
            {
                BtnCheckUpdate.Content = result.HasUpdate ? "有新版本" : "检查更新";

                if (result.HasUpdate && result.Manifest != null)
                {
                    // A hidden window is shown, restored and activated first, so the update dialog
                    // has a visible owner.
                    if (!IsVisible)
                    {
                        Show();
                        WindowState = WindowState.Normal;
                        Activate();
                    }

                    var dialog = new UpdateDialog(currentVersion, result.Manifest) { Owner = this };
                    if (dialog.ShowDialog() == true && dialog.UpdateLaunched)
                    {
                        // The app exits only when the dialog both returns true and reports that
                        // the update was launched.
                        this.ExitCompletely();
                    }
                }
                else if (userInitiated)
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        ShowToast($"检查更新失败：{result.ErrorMessage}");
                        // This `return` only leaves the dispatcher lambda, so the "up to date"
                        // toast is skipped when there is an error message.
                        return;
                    }

                    ShowToast($"当前已是最新版本 (v{currentVersion})");
                }
            });
        }
        catch (Exception ex)
        {
            // Exceptions from automatic checks are dropped without a message. Only a user-started
            // check reports them.
            if (userInitiated)
            {
                ShowToast($"检查更新失败：{ex.Message}");
            }
        }
        finally
        {
            _otaCheckInFlight = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The "checking" label is reset only if it is still showing, so the "new version"
                // label set above is kept.
                if (BtnCheckUpdate.Content?.ToString() == "检查中...")
                {
                    BtnCheckUpdate.Content = "检查更新";
                }
            }));
        }
    }

    private void UpdateAccountUi()
    {
        // A logged-in account takes priority over `LanOnlyMode` when choosing the label.
        if (_settings.IsAccountLoggedIn)
        {
            this.TxtTopAccountName.Text = _settings.AccountUsername.Trim();
            this.BtnTopAccount.ToolTip = $"当前账号：{_settings.AccountUsername.Trim()}（点击切换账号或退出登录）";
            return;
        }

        if (_settings.LanOnlyMode)
        {
            this.TxtTopAccountName.Text = "局域网模式";
            this.BtnTopAccount.ToolTip = "当前为局域网免登录直连模式（点击登录用户名可开启 5G/公网跨网远控）";
            return;
        }

        this.TxtTopAccountName.Text = "未登录";
        this.BtnTopAccount.ToolTip = "点击登录账号以同步你的在线设备（同局域网免登可用）";
    }

    private void BtnTopAccount_Click(object sender, RoutedEventArgs e)
    {
        // When not logged in, the button opens the dialog as the initial gate, with no skip
        // option. Cancelling it then exits the app unless `LanOnlyMode` is on.
        PromptAccountLogin(isInitialGate: !_settings.IsAccountLoggedIn);
    }

    private void PromptAccountLogin(bool isInitialGate)
    {
        // Skipping is allowed only when this is not the initial gate.
        var dialog = new AccountLoginWindow(_settings, allowSkip: !isInitialGate) { Owner = this };
        bool? result = dialog.ShowDialog();

        if (result == true)
        {
            if (dialog.ContinueLanOnly)
            {
                _settings.LanOnlyMode = true;
                // Empty credentials leave the `LanOnlyMode` value set just above, because
                // `ApplyAccountChange` clears it only for a non-blank username.
                ApplyAccountChange("", "");
                ShowToast("已进入局域网免登录直连模式（同局域网设备可直接发现并远控）");
                return;
            }

            if (dialog.RequestedLogout)
            {
                _settings.LanOnlyMode = false;
                ApplyAccountChange("", "");
                ShowToast("已退出当前用户名，可切换新用户名或选择仅局域网直连");
                // After a logout the dialog opens again as a gate. Cancelling that gate, with no
                // account and LAN-only mode off, ends in `ExitCompletely`.
                PromptAccountLogin(isInitialGate: true);
                return;
            }

            _settings.LanOnlyMode = false;
            ApplyAccountChange(dialog.AuthenticatedUsername, dialog.AuthenticatedPassword);
            ShowToast($"已登录账号：{dialog.AuthenticatedUsername}");
            return;
        }

        // Reached when the dialog did not return true. The app exits only for a gate prompt that
        // left neither an account nor LAN-only mode in place.
        if (isInitialGate && !_settings.IsAccountLoggedIn && !_settings.LanOnlyMode)
        {
            this.ExitCompletely();
        }
    }

    private void ApplyAccountChange(string username, string password)
    {
        // Null values are stored as empty strings, and the username is trimmed.
        _settings.AccountUsername = (username ?? string.Empty).Trim();
        _settings.AccountPassword = password ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(_settings.AccountUsername))
        {
            // A non-blank username always turns LAN-only mode off, whatever the caller set before
            // this.
            _settings.LanOnlyMode = false;
        }
        _settings.Save();
        this.UpdateAccountUi();

        // Clear stale remote peer selections
        _selectedRemotePeer = null;
        // Both the selected object and its key are cleared, so the next sidebar rebuild leaves no
        // item checked.
        _selectedRemotePeerKey = null;
        _peerDiscovery.ClearPeers();

        // Notify the host agent immediately
        if (_usingSystemAgent)
        {
            // With the system agent, the reload command is sent over IPC on a thread pool thread,
            // so this method returns without waiting for it.
            _ = Task.Run(() => HostIpcClient.SendCommand("reload_settings", 0, 2500));
        }
        else
        {
            // Without the system agent, the in-process relay agent is restarted and a discovery
            // beacon is sent immediately. Either object may be null and is then skipped.
            _relayAgent?.Restart();
            _discovery?.TriggerImmediateBeacon();
        }

        // Refresh peer list instantly
        _peerDiscovery.TriggerImmediateRefresh();
    }
}
