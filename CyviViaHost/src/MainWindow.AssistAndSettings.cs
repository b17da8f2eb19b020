/*
 * Code-behind handlers for the main window's copy buttons, one-time assist code,
 * assist-another-computer dialog, audit log list and settings checkboxes. Work branches on
 * _usingSystemAgent: when it is true, assist-code refresh, audit reads and audit clearing go to
 * the agent through HostIpcClient.SendCommand, and otherwise they act on _settings and
 * ConnectionAuditLogStore in this process. Blocking calls run inside Task.Run, and their results
 * come back through Dispatcher.BeginInvoke, because WPF controls may only be touched on the UI
 * thread. Settings handlers return early while _isLoadingUi is set, save _settings, and then
 * usually call NotifyAgentSettingsReload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CyviVia.Core.Network;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Host
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the direct-connect address in bracketed IPv6 form, for example "[2001:db8::1]:"
        /// followed by _settings.TcpPort. Does nothing when no primary IPv6 address is known. The
        /// toast sits inside the try, so it is skipped when the clipboard write throws.
        /// </summary>
        private void BtnCopyIpv6List_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_primaryIpv6)) return;
            try
            {
                Clipboard.SetText($"[{_primaryIpv6}]:{_settings.TcpPort}");
                ShowToast("已复制本机公网 IPv6 直连地址");
            }
            catch { }
        }

        private void BtnCopyDeviceId_Click(object sender, RoutedEventArgs e)
        {
            // A clipboard failure is swallowed here, and then no log line or toast claims the copy.
            try
            {
                Clipboard.SetText(_settings.DeviceId);
                AppendLog($"[{DateTime.Now:HH:mm:ss}] 已复制本机设备识别码: {_settings.DeviceId}");
                ShowToast("已复制本机设备识别码：" + _settings.DeviceId);
            }
            catch { }
        }

        // -------- 一次性协助（临时分享码 / 6 位安全密码）-------- //
        private void UpdateAssistCodeUi()
        {
            // Returns early when any of the three text elements is missing, so nothing is read or
            // refreshed.
            if (TxtAssistDeviceId == null || TxtAssistCode == null || TxtAssistExpiry == null) return;

            // Only the local path renews an expired code, passing 10 to RefreshAssistCode. With
            // the system agent, the code and its expiry come from agent snapshots.
            if (!_usingSystemAgent && DateTime.UtcNow > _settings.AssistCodeExpiresUtc)
                _settings.RefreshAssistCode(10);

            TxtAssistDeviceId.Text = _settings.DeviceId;
            string code = _settings.AssistCode;
            // Splits a six-character code for readability: "123456" is shown as "123 456". A code
            // of any other length is shown unchanged.
            TxtAssistCode.Text = code.Length == 6 ? code.Substring(0, 3) + " " + code.Substring(3) : code;
            var remain = _settings.AssistCodeExpiresUtc - DateTime.UtcNow;
            // Rounds the remaining time up and never shows less than 1. For example, 4.2 minutes
            // left shows 5, and an already-negative remainder shows 1.
            int mins = Math.Max(1, (int)Math.Ceiling(remain.TotalMinutes));
            // When assist is disabled, the code stays visible but is dimmed by the opacity below,
            // and the expiry line is replaced with a disabled message.
            TxtAssistExpiry.Text = _settings.AllowAssist ? $"约 {mins} 分钟内有效 · 仅限本次" : "已关闭临时协助";
            TxtAssistCode.Opacity = _settings.AllowAssist ? 1.0 : 0.42;
        }

        private void ChkAllowAssist_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingUi) return;
            // A null IsChecked counts as enabled.
            _settings.AllowAssist = ChkAllowAssist.IsChecked ?? true;
            _settings.Save();
            UpdateAssistCodeUi();
            // The agent is told to reload settings, while the local relay agent is restarted only
            // when no system agent is in use.
            NotifyAgentSettingsReload();
            if (!_usingSystemAgent) _relayAgent?.Restart();
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 临时一次性协助已{(_settings.AllowAssist ? "开启" : "关闭")}");
            ShowToast(_settings.AllowAssist ? "已允许他人通过一次性协助码临时协助本机" : "已关闭临时一次性协助");
        }

        private void BtnCopyAssistInfo_Click(object sender, RoutedEventArgs e)
        {
            // Runs the UI update first, so an expired local code is renewed before it is copied.
            UpdateAssistCodeUi();
            string text = "CyviVia 临时协助\n设备码：" + _settings.DeviceId + "\n一次性协助码：" + _settings.AssistCode;
            try
            {
                Clipboard.SetText(text);
                ShowToast("已复制设备码与一次性协助码（" + _settings.AssistCode + "）");
            }
            catch { }
        }

        private void BtnRefreshAssistCode_Click(object sender, RoutedEventArgs e)
        {
            if (_usingSystemAgent)
            {
                // The IPC call runs off the UI thread. If it returns null, nothing is applied and
                // no toast appears. On success, the snapshot is applied on the UI thread before
                // the toast reads _settings.AssistCode.
                Task.Run(() =>
                {
                    var snap = HostIpcClient.SendCommand("refresh_assist_code");
                    if (snap != null)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            ApplyAgentSnapshot(snap);
                            ShowToast("已刷新 6 位一次性协助码：" + _settings.AssistCode);
                        });
                    }
                });
                return;
            }

            // The local path regenerates synchronously, so the toast shows the new code.
            _settings.RefreshAssistCode(10);
            UpdateAssistCodeUi();
            ShowToast("已刷新 6 位一次性协助码：" + _settings.AssistCode);
        }

        private void BtnLaunchAssistOther_Click(object sender, RoutedEventArgs e)
        {
            // Builds a modal input dialog in code, owned by this window. Nothing is connected
            // unless ShowDialog returns true.
            var dlg = new Window
            {
                Title = "协助他人电脑（临时一次性协助）",
                Width = 430, Height = 325, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize, Background = System.Windows.Media.Brushes.White, Owner = this
            };

            var sp = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            sp.Children.Add(new TextBlock { Text = "输入朋友/家人的电脑设备码与 6 位动态协助码", FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 24, 32)), Margin = new Thickness(0, 0, 0, 12) });

            sp.Children.Add(new TextBlock { Text = "对方 9 位设备码（如 123-456-789）", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 4) });
            var tbId = new TextBox { Height = 34, FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(tbId);

            sp.Children.Add(new TextBlock { Text = "对方 6 位一次性协助码", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 4) });
            var tbCode = new TextBox { Height = 34, FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(tbCode);

            sp.Children.Add(new TextBlock { Text = "局域网 IP（可选，异地/跨网协助留空即可）", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 4) });
            var tbIp = new TextBox { Height = 34, FontSize = 13, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 14) };
            sp.Children.Add(tbIp);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancel = new Button { Content = "取消", Width = 84, Height = 34, Margin = new Thickness(0, 0, 8, 0) };
            // Setting DialogResult closes the dialog, and ShowDialog then returns false.
            btnCancel.Click += (_, _) => dlg.DialogResult = false;
            var btnOk = new Button { Content = "发起协助", Width = 108, Height = 34, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold };
            btnOk.Click += (_, _) =>
            {
                // Dashes and spaces are stripped before the length check, so "123-456-789" counts
                // as 9 characters.
                var idRaw = tbId.Text.Trim().Replace("-", "").Replace(" ", "");
                var codeRaw = tbCode.Text.Trim().Replace(" ", "");
                // Rejects an ID shorter than 6 or a code shorter than 4 after stripping. The
                // message box is owned by the dialog, which stays open for correction.
                if (idRaw.Length < 6 || codeRaw.Length < 4)
                {
                    MessageBox.Show(dlg, "请输入有效的 9 位设备码与 6 位协助码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                dlg.DialogResult = true;
            };
            btnPanel.Children.Add(btnCancel);
            btnPanel.Children.Add(btnOk);
            sp.Children.Add(btnPanel);

            dlg.Content = sp;

            // The text boxes are read again after the dialog closes. The click handler's validated
            // values are not kept.
            if (dlg.ShowDialog() == true)
            {
                var idRaw = tbId.Text.Trim().Replace("-", "").Replace(" ", "");
                // Exactly nine stripped characters are reformatted with dashes, so "123456789"
                // becomes "123-456-789". Any other length is passed on as typed, only trimmed.
                string pinId = idRaw.Length == 9 ? $"{idRaw.Substring(0, 3)}-{idRaw.Substring(3, 3)}-{idRaw.Substring(6, 3)}" : tbId.Text.Trim();
                string codeRaw = tbCode.Text.Trim().Replace(" ", "");
                string ipRaw = tbIp.Text.Trim();

                var endpoints = new List<string>();
                if (!string.IsNullOrWhiteSpace(ipRaw))
                {
                    endpoints.Add(ipRaw.Contains(':') ? ipRaw : $"{ipRaw}:21118");
                }

                // The two visibility flags are always opposite: a typed LAN address marks the peer
                // as LAN-visible, and an empty field marks it as cloud-online.
                var peer = new CyviVia.Core.Client.RemotePeerInfo
                {
                    DeviceId = pinId,
                    HostName = $"临时协助 ({pinId})",
                    LanEndpoints = endpoints,
                    IsLanVisible = endpoints.Count > 0,
                    IsCloudOnline = endpoints.Count == 0
                };

                // Fixed viewer options for an assist session. The entered code travels in
                // AssistCode, and "assist" fills the positional parameter in that slot.
                var opts = new CyviVia.Core.Client.PcClientConnectOptions(
                    PreferredCodec: "hevc",
                    MaxWidth: 2560,
                    TargetFps: 60,
                    BitrateKbps: 20000,
                    AudioEnabled: true,
                    StreamPriority: "quality",
                    FpsPriorityFloor: 60,
                    ForceRelayOnly: false,
                    InitialPin: null,
                    HideRemoteCursor: true,
                    "assist",
                    AssistCode: codeRaw);

                LaunchRemoteViewer(peer, opts);
            }
        }

        // -------- 审计日志查询 / 清空交互（安全防护生命周期） -------- //
        private void RefreshAuditLogUi()
        {
            // Returns when the panel or the count text is absent, before any background work
            // starts.
            if (AuditLogListPanel == null || TxtAuditCount == null) return;

            Task.Run(() =>
            {
                List<ConnectionAuditEntry>? entries;
                if (_usingSystemAgent)
                {
                    // Asks the agent for at most 60 entries, the same limit the local store uses.
                    var snap = HostIpcClient.SendCommand("get_audit_log", intArg: 60);
                    // Falls back to the local store when the agent returns no snapshot or a
                    // snapshot without entries.
                    entries = snap?.RecentAuditEntries ?? ConnectionAuditLogStore.LoadRecent(60);
                }
                else
                {
                    entries = ConnectionAuditLogStore.LoadRecent(60);
                }

                // Rendering is queued on the dispatcher because the worker thread cannot touch the
                // panel.
                Dispatcher.BeginInvoke(() => RenderAuditLogEntries(entries));
            });
        }

        private void RenderAuditLogEntries(List<ConnectionAuditEntry>? entries)
        {
            if (AuditLogListPanel == null || TxtAuditCount == null) return;

            // The list is rebuilt from scratch on every render, so cards from earlier refreshes
            // never accumulate.
            AuditLogListPanel.Children.Clear();
            // A null list is counted as 0 and renders like an empty one.
            TxtAuditCount.Text = $"（共 {entries?.Count ?? 0} 条）";

            if (entries == null || entries.Count == 0)
            {
                AuditLogListPanel.Children.Add(new TextBlock
                {
                    Text = "暂无远程连接或文件快传审计记录",
                    FontSize = 12.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 22, 0, 22)
                });
                return;
            }

            foreach (var entry in entries)
            {
                // Sorts results by substring: rejected, failed or interrupted count as abnormal;
                // "connecting" is in progress; anything else is success. Abnormal is tested first,
                // so a result matching both uses the abnormal colours.
                bool isAbnormal = entry.Result.Contains("拒绝") || entry.Result.Contains("失败") || entry.Result.Contains("中断");
                bool isConnecting = entry.Result.Contains("连接中");

                var card = new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 236, 245)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 0, 6)
                };

                var outer = new StackPanel();

                // Row 1: time + client name + session type badge + result badge
                var row1 = new Grid();
                var statusPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                statusPanel.Children.Add(new TextBlock
                {
                    Text = entry.StartedAtLocal,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 11.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });

                statusPanel.Children.Add(new TextBlock
                {
                    Text = entry.ClientName,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 24, 32)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });

                // Chooses badge colours by session type: temporary assist, the two quick-transfer
                // kinds and quick power each get their own pair, and every other type falls to the
                // default pair.
                var (sessionBadgeBg, sessionBadgeFg) = entry.SessionType switch
                {
                    "临时协助" => (System.Windows.Media.Color.FromRgb(238, 242, 255), System.Windows.Media.Color.FromRgb(79, 70, 229)),
                    "快传文件" or "快传剪贴板" => (System.Windows.Media.Color.FromRgb(236, 254, 255), System.Windows.Media.Color.FromRgb(8, 145, 178)),
                    "快捷电源" => (System.Windows.Media.Color.FromRgb(255, 251, 235), System.Windows.Media.Color.FromRgb(217, 119, 6)),
                    _ => (System.Windows.Media.Color.FromRgb(239, 246, 255), System.Windows.Media.Color.FromRgb(37, 99, 235))
                };

                var sessionBadge = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(sessionBadgeBg),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1.5, 6, 1.5),
                    VerticalAlignment = VerticalAlignment.Center
                };
                sessionBadge.Child = new TextBlock
                {
                    Text = entry.SessionType,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new System.Windows.Media.SolidColorBrush(sessionBadgeFg)
                };
                statusPanel.Children.Add(sessionBadge);

                // The status panel and the result badge share the Grid's single cell. The badge is
                // right-aligned, so it sits at the far end of the same row.
                row1.Children.Add(statusPanel);

                var resultBadge = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 2, 7, 2),
                    Background = new System.Windows.Media.SolidColorBrush(isAbnormal ? System.Windows.Media.Color.FromRgb(254, 242, 242) :
                                                                        (isConnecting ? System.Windows.Media.Color.FromRgb(239, 246, 255) :
                                                                                        System.Windows.Media.Color.FromRgb(236, 253, 245)))
                };
                resultBadge.Child = new TextBlock
                {
                    Text = entry.Result,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new System.Windows.Media.SolidColorBrush(isAbnormal ? System.Windows.Media.Color.FromRgb(220, 38, 38) :
                                                                   (isConnecting ? System.Windows.Media.Color.FromRgb(37, 99, 235) : System.Windows.Media.Color.FromRgb(5, 150, 105)))
                };
                row1.Children.Add(resultBadge);

                outer.Children.Add(row1);

                // Row 2: details line
                var detailsList = new List<string> { entry.RouteMode };
                if (!string.IsNullOrWhiteSpace(entry.RemoteEndpoint)) detailsList.Add(entry.RemoteEndpoint);
                // An account label of "-" is treated as empty and left out.
                if (!string.IsNullOrWhiteSpace(entry.AccountLabel) && entry.AccountLabel != "-") detailsList.Add($"身份: {entry.AccountLabel}");
                // A zero or negative duration is omitted. Positive values are formatted by
                // ConnectionAuditLogStore.FormatDuration.
                if (entry.DurationSeconds > 0) detailsList.Add($"时长: {ConnectionAuditLogStore.FormatDuration(entry.DurationSeconds)}");
                if (!string.IsNullOrWhiteSpace(entry.Detail)) detailsList.Add(entry.Detail);

                outer.Children.Add(new TextBlock
                {
                    Text = string.Join("  ·  ", detailsList),
                    FontSize = 11.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    Margin = new Thickness(0, 4, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                card.Child = outer;
                AuditLogListPanel.Children.Add(card);
            }
        }

        private void BtnRefreshAuditLog_Click(object sender, RoutedEventArgs e)
        {
            // The toast appears at once, before the background reload in RefreshAuditLogUi has
            // finished.
            RefreshAuditLogUi();
            ShowToast("已刷新远程连接审计记录");
        }

        private void BtnClearAuditLog_Click(object sender, RoutedEventArgs e)
        {
            var confirmResult = MessageBox.Show(
                this,
                "确定要清空本机所有远程连接审计记录吗？",
                "清空审计记录",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes leaves the log untouched.
            if (confirmResult != MessageBoxResult.Yes) return;

            Task.Run(() =>
            {
                if (_usingSystemAgent)
                {
                    // Without a reply the agent's records were not cleared, so the list is kept
                    // and the user is told.
                    if (HostIpcClient.SendCommand("clear_audit_log") == null)
                    {
                        Dispatcher.BeginInvoke(() => ShowToast("清空审计记录失败：后台服务未响应"));
                        return;
                    }
                }
                else
                {
                    ConnectionAuditLogStore.Clear();
                }

                Dispatcher.BeginInvoke(() =>
                {
                    // Renders an empty list directly instead of reloading the log from the store
                    // or the agent.
                    RenderAuditLogEntries(new List<ConnectionAuditEntry>());
                    ShowToast("已清空远程连接审计记录");
                });
            });
        }

        // -------- 设置交互（安全防护生命周期） -------- //
        private void ChkNoPin_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingUi) return;
            // 两个复选框共享同一恒等状态。以当前点击源为准，绝不能先读“另一个无关复选框”的旧值
            // （那会让首次取消勾选读到 null→true，状态被互相覆盖变成无法关闭）。
            bool val = (sender == ChkHomeNoPin ? ChkHomeNoPin.IsChecked : ChkPageNoPin.IsChecked) ?? true;
            // Raising _isLoadingUi while mirroring the value makes the Checked/Unchecked events
            // fired by these assignments return early instead of re-entering this handler.
            _isLoadingUi = true;
            ChkHomeNoPin.IsChecked = val;
            ChkPageNoPin.IsChecked = val;
            _isLoadingUi = false;

            // RequirePin is the inverse of the no-PIN checkbox.
            _settings.RequirePin = !val;
            _settings.Save();
            UpdatePinDisplay(true);
            NotifyAgentSettingsReload();
            // Both calls are null-conditional and are skipped if discovery or the relay agent was
            // never created. Unlike the assist toggle, the relay restarts here even when the
            // system agent is in use.
            _discovery?.TriggerImmediateBeacon();
            _relayAgent?.Restart();
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 已切换连接验证: {(val ? "免密一键连接" : "6位安全密码保护")}");
            ShowToast(val ? "已开启个人免密一键直连" : "已开启 6 位安全密码验证");
        }

        private void ChkPreventSleep_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingUi) return;
            // Uses the same pattern as the no-PIN pair: read the clicked box, then mirror it to
            // its twin under the _isLoadingUi guard.
            bool val = (sender == ChkHomePreventSleep ? ChkHomePreventSleep.IsChecked : ChkPreventSleep.IsChecked) ?? true;
            _isLoadingUi = true;
            ChkHomePreventSleep.IsChecked = val;
            ChkPreventSleep.IsChecked = val;
            _isLoadingUi = false;

            _settings.PreventSleep = val;
            _settings.Save();
            // Applies sleep prevention in this process right away, in addition to saving it and
            // telling the agent.
            SystemPerformanceHelper.SetPreventSleep(val);
            NotifyAgentSettingsReload();
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 防止电脑休眠已{(val ? "开启" : "关闭")}");
            ShowToast(val ? "已开启防止电脑休眠" : "已关闭防止电脑休眠");
        }

        private void ChkSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingUi) return;
            // All four boxes are read on every change, so this one handler can serve each of them.
            // An unset box defaults to true, except the foreground option, which defaults to
            // false.
            _settings.EnableAudio = ChkAudio.IsChecked ?? true;
            _settings.PreferHardwareOrH264 = ChkH264.IsChecked ?? true;
            _settings.AllowClipboardSync = ChkClipboard.IsChecked ?? true;
            _settings.BringToForegroundOnRemoteConnect = ChkBringForegroundOnRemote.IsChecked ?? false;
            _settings.Save();
            NotifyAgentSettingsReload();
            AppendLog($"[{DateTime.Now:HH:mm:ss}] 设置已保存 (GPU硬编={_settings.PreferHardwareOrH264}, 声音={_settings.EnableAudio}, 剪贴板={_settings.AllowClipboardSync}, 被控弹窗提醒={_settings.BringToForegroundOnRemoteConnect})");
            ShowToast("配置已实时生效并保存");
        }

        private void CmbCloseAction_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingUi) return;
            // Only index 0 means minimize to tray. Any other index, including -1 when nothing is
            // selected, means exit. The agent is not notified of this setting.
            _settings.MinimizeToTrayOnClose = CmbCloseAction.SelectedIndex == 0;
            _settings.Save();
            ShowToast(_settings.MinimizeToTrayOnClose ? "关闭窗口时将隐藏至系统托盘" : "关闭窗口时将退出主界面");
        }

        private void ChkAutoStart_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingUi) return;
            // The checkbox is read on the UI thread before Task.Run, because the worker cannot
            // access WPF controls.
            var enable = ChkAutoStart.IsChecked ?? false;
            Task.Run(() =>
            {
                // The autostart change is neither stored in _settings nor reported to the agent.
                // StartupHelper is the only place it is recorded.
                StartupHelper.SetAutoStart(enable);
                Dispatcher.BeginInvoke(() =>
                {
                    // 重新计算徽章以反映实时状态
                    UpdatePrivilegeBadges();
                    AppendLog($"[{DateTime.Now:HH:mm:ss}] 开机自动启动（含锁屏前系统服务）已{(enable ? "开启" : "关闭")}");
                    ShowToast(enable ? "已开启开机自动启动" : "已关闭开机自动启动");
                });
            });
        }
    }
}
