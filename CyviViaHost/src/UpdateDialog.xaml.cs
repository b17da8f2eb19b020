/*
 * Shows an update prompt built from a manifest and lists the pending release notes as cards. When
 * the user confirms, it downloads the PC installer with live progress, then launches the installer
 * and closes. The constructor fills the version labels, the size badge and the changelog once.
 * BtnUpdateNow_Click runs the async download, and Progress<T> carries each progress report back to
 * the controls. The _downloading flag and _downloadCts are shared by the update click, the Later
 * button and OnClosed: during a download the Later button cancels instead of closing, and closing
 * the window cancels and disposes the token source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Host;

/// <summary>主机端：阿里云 OTA 更新提示 / 下载 / 安装</summary>
public partial class UpdateDialog : Window
{
    /// <summary>
    /// Fixed for the dialog's lifetime; its Pc entry decides whether a download can start at all.
    /// </summary>
    private readonly OtaManifestDto _manifest;
    /// <summary>
    /// A new source is created for each download attempt and disposed only in OnClosed.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Blocks a second concurrent download and turns the Later button into a cancel button.
    /// </summary>
    private bool _downloading;

    /// <summary>用户已启动安装器（将重启）</summary>
    public bool UpdateLaunched { get; private set; }

    public UpdateDialog(string currentVersion, OtaManifestDto manifest)
    {
        InitializeComponent();
        _manifest = manifest;
        TxtCurVer.Text = "当前 v" + currentVersion;
        TxtNewVer.Text = "最新 v" + manifest.Version;

        // The badge stays empty when Pc is missing or its size is zero or negative. Example:
        // 52428800 bytes / 1048576 gives "50.0 MB".
        if (manifest.Pc != null && manifest.Pc.Size > 0)
        {
            TxtSizeBadge.Text = $"{manifest.Pc.Size / 1048576.0:0.0} MB";
        }

        // The header uses the cumulative wording, with a count, only when more than one version's
        // notes are pending; zero or one note gets the plain header.
        var notes = OtaUpdateService.GetPendingReleaseNotes(currentVersion, manifest);
        TxtChangelogHeader.Text = notes.Count > 1
            ? $"累计更新内容（跨越 {notes.Count} 个版本）"
            : "更新内容";

        PopulateChangelogSections(notes);
    }

    /// <summary>
    /// 把多版本 release_notes 渲染为"按版本倒序分段卡片"——最新版本在顶部高光，
    /// 老版本依次向下排列，版号 + 发布日期作为段头。
    /// 若 release_notes 为空，退化为一段通用的更新说明。
    /// </summary>
    private void PopulateChangelogSections(List<OtaReleaseNoteDto> notes)
    {
        // Clears first so that calling this again does not stack duplicate cards.
        ChangelogSectionsPanel.Children.Clear();

        // An empty list gets one generic paragraph instead of cards.
        if (notes.Count == 0)
        {
            // 没有分版本说明：显示通用更新说明
            ChangelogSectionsPanel.Children.Add(new TextBlock
            {
                Text = "包含最新画质/帧率优化与功能改进，建议立即更新。",
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x65)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
            });
            return;
        }

        var accent = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));         // 主题蓝
        var accentSoft = new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF));    // 蓝微底
        var accentBorder = new SolidColorBrush(Color.FromRgb(0xBF, 0xDB, 0xFE));  // 蓝浅框
        var cardBg = Brushes.White;
        var cardBorder = new SolidColorBrush(Color.FromRgb(0xE4, 0xE9, 0xF2));
        var textMain = new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51));
        var textMuted = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));

        // Cards follow list order and the first one gets the latest tag, so the order returned by
        // GetPendingReleaseNotes decides which card is marked newest.
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            var card = new StackPanel();

            // 段头：vx.y.z · 发布日期
            var head = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
            };
            if (!string.IsNullOrWhiteSpace(note.Version))
            {
                head.Children.Add(new Border
                {
                    Background = accentSoft,
                    BorderBrush = accentBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(7, 2, 7, 2),
                    Child = new TextBlock
                    {
                        Text = "v" + note.Version,
                        FontSize = 11.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = accent
                    }
                });
            }
            // The latest tag appears only on the first card and only when there are several, so a
            // single-version update shows no tag.
            if (i == 0 && notes.Count > 1)
            {
                head.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xFD, 0xF5)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xA7, 0xF3, 0xD0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = "最新",
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69))
                    }
                });
            }
            var shortDate = OtaUpdateService.FormatShortDate(note.ReleasedAt);
            // The date is left out when the formatter returns null or empty.
            if (!string.IsNullOrEmpty(shortDate))
            {
                head.Children.Add(new TextBlock
                {
                    Text = shortDate,
                    FontSize = 11,
                    Foreground = textMuted,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                });
            }

            // A note with neither a version nor a date gets no header row, only its body text.
            if (head.Children.Count > 0)
            {
                card.Children.Add(head);
            }

            // 本段正文
            card.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(note.Changelog)
                    ? "性能优化与体验升级。"
                    : note.Changelog,
                FontSize = 12.3,
                Foreground = textMain,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19.5,
            });

            // 整段卡片容器
            ChangelogSectionsPanel.Children.Add(new Border
            {
                Background = cardBg,
                BorderBrush = cardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(11, 9, 11, 10),
                Margin = new Thickness(0, 0, 0, i == notes.Count - 1 ? 0 : 8),
                Child = card
            });
        }
    }

    private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Ignores repeat clicks during a download; with no PC package in the manifest the button
        // does nothing.
        if (_downloading || _manifest.Pc == null)
            return;

        _downloading = true;
        BtnUpdateNow.IsEnabled = false;
        BtnUpdateNow.Content = "正在下载安装包...";
        BtnLater.Content = "取消下载";
        TxtError.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressFill.Width = 0;
        TxtProgressPct.Text = "0%";

        // Each attempt gets a new token source so an earlier cancelled attempt cannot cancel this
        // one.
        _downloadCts = new CancellationTokenSource();
        var ct = _downloadCts.Token;

        try
        {
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
            // handler can set controls directly.
            var progress = new Progress<OtaDownloadProgress>(p =>
            {
                var pct = p.Percent;
                // Scales the fill to the panel width, with a floor of 100 in case layout has not
                // measured the panel yet. Example: 45% of a 420-wide panel gives a fill of 189.
                var trackWidth = Math.Max(100, ProgressPanel.ActualWidth);
                ProgressFill.Width = trackWidth * (pct / 100.0);
                TxtProgressPct.Text = $"{pct:0}%";
                // Speed switches units at 1 MiB/s; for example, 524288 B/s shows "512 KB/s".
                var speedText = p.BytesPerSecond >= 1048576
                    ? $"{p.BytesPerSecond / 1048576.0:0.0} MB/s"
                    : $"{p.BytesPerSecond / 1024.0:0} KB/s";
                var bytesText = $"{p.BytesDownloaded / 1048576.0:0.0}";
                // When the total size is unknown (0 or less), only the downloaded megabytes are
                // shown.
                var totalText = p.TotalBytes > 0 ? $"/{p.TotalBytes / 1048576.0:0.0} MB" : " MB";
                TxtProgressStatus.Text = $"阿里云高速下载中 · {bytesText}{totalText} ({speedText})";
            });

            var path = await OtaUpdateService.DownloadPcInstallerAsync(_manifest.Pc, progress, ct);
            TxtProgressStatus.Text = "校验通过，正在启动自动升级安装...";
            TxtProgressPct.Text = "100%";
            // Forces the bar full whatever the last reported percent was.
            ProgressFill.Width = Math.Max(100, ProgressPanel.ActualWidth);

            OtaUpdateService.LaunchInstaller(path);
            // Set only after LaunchInstaller returns; if it throws, the general catch shows the
            // error and offers a retry.
            UpdateLaunched = true;
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancelled download returns to the idle state and hides the progress panel without
            // showing an error.
            _downloading = false;
            BtnUpdateNow.IsEnabled = true;
            BtnUpdateNow.Content = "立即从阿里云更新";
            BtnLater.Content = "暂不更新";
            ProgressPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The progress panel stays visible after a failure, so the last reported values sit
            // next to the error text.
            _downloading = false;
            BtnUpdateNow.IsEnabled = true;
            BtnUpdateNow.Content = "重试下载更新";
            BtnLater.Content = "暂不更新";
            TxtError.Text = "下载更新失败：" + ex.Message;
            TxtError.Visibility = Visibility.Visible;
        }
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        // During a download this button only cancels; when the download stops with
        // OperationCanceledException, the click handler's cancel branch restores the buttons.
        if (_downloading)
        {
            // Any exception from Cancel, such as on an already disposed source, is swallowed.
            try { _downloadCts?.Cancel(); } catch { }
            return;
        }

        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Closing mid-download cancels the token so the download is told to stop, and disposal follows
    /// the cancellation.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try { _downloadCts?.Cancel(); } catch { }
        try { _downloadCts?.Dispose(); } catch { }
        base.OnClosed(e);
    }
}
