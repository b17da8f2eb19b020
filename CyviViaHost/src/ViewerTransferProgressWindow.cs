/*
 * Shows a fixed-width card anchored to the bottom-left of the viewer window that reports one
 * transfer at a time: header, current item, progress bar, stats line and Cancel, Open-folder and
 * Close buttons. Callers push each PcTransferProgress snapshot into UpdateProgress, which rewrites
 * every element for that state, shows the window when the owner is visible, and repositions it.
 * Cancel only raises CancelRequested, and the card changes only when a Cancelled snapshot arrives.
 * Terminal states start a DispatcherTimer that hides the card; any later update, or the Close
 * button, stops that timer first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Cursors = System.Windows.Input.Cursors;
using CyviVia.Core.Client;

namespace CyviVia.Host;

/// <summary>Viewer 视窗底部传输进度条（取消 / 完成后打开目录）。</summary>
public sealed class ViewerTransferProgressWindow : Window
{
    /// <summary>
    /// No WS_EX_TRANSPARENT here, because the card must receive clicks for its buttons; NOACTIVATE
    /// keeps those clicks from pulling focus off the viewer.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    /// <summary>
    /// Raised from the Cancel button's Click handler; the window's own state is not changed here.
    /// </summary>
    public event Action? CancelRequested;

    private readonly TextBlock _txtHeader;
    private readonly TextBlock _txtFile;
    private readonly TextBlock _txtStats;
    private readonly Border _barTrack;
    private readonly Border _barFill;
    private readonly Button _btnCancel;
    private readonly Button _btnOpenFolder;
    private readonly Button _btnClose;
    private readonly DispatcherTimer _autoHideTimer;
    /// <summary>
    /// Target folder of the latest receive, set to empty for sends so Open-folder has nothing to
    /// open.
    /// </summary>
    private string _lastLocalDir = "";

    public ViewerTransferProgressWindow(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        // The fixed width of 348 sets the bar's full length. Subtracting a 10 margin, 14 padding
        // and 1 border on each side leaves 298, the figure UpdateProgress scales by.
        Width = 348;

        _txtHeader = new TextBlock
        {
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(17, 24, 39)),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _txtFile = new TextBlock
        {
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
            FontSize = 11.5,
            Foreground = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(75, 85, 99)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 3, 0, 7),
        };
        // Left-aligned inside the track so that setting Width grows the fill from the left edge.
        _barFill = new Border
        {
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
            Background = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(37, 99, 235)),
        };
        _barTrack = new Border
        {
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            Background = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(226, 232, 240)),
            Child = _barFill,
        };
        _txtStats = new TextBlock
        {
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
            FontSize = 11,
            Foreground = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 6, 0, 0),
        };

        _btnCancel = BuildMiniActionButton("取消", "#FEE2E2", "#DC2626");
        _btnCancel.Click += (_, _) => CancelRequested?.Invoke();

        _btnOpenFolder = BuildMiniActionButton("打开目录", "#EFF6FF", "#2563EB");
        _btnOpenFolder.Visibility = Visibility.Collapsed;
        // Checks again at click time that the folder exists, and swallows any failure to start
        // explorer so a click never throws.
        _btnOpenFolder.Click += (_, _) =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_lastLocalDir) && Directory.Exists(_lastLocalDir))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_lastLocalDir}\"")
                    { UseShellExecute = true });
            }
            catch { /* ignore */ }
        };

        _btnClose = BuildMiniActionButton("关闭", "#F1F5F9", "#475569");
        _btnClose.Visibility = Visibility.Collapsed;
        // Stops the timer first so a pending auto-hide does not fire after a manual close.
        _btnClose.Click += (_, _) =>
        {
            _autoHideTimer.Stop();
            Hide();
        };

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_txtHeader, 0);
        var actionStack = new StackPanel { Orientation = Orientation.Horizontal };
        actionStack.Children.Add(_btnCancel);
        actionStack.Children.Add(_btnOpenFolder);
        actionStack.Children.Add(_btnClose);
        Grid.SetColumn(actionStack, 1);
        headerGrid.Children.Add(_txtHeader);
        headerGrid.Children.Add(actionStack);

        var inner = new StackPanel();
        inner.Children.Add(headerGrid);
        inner.Children.Add(_txtFile);
        inner.Children.Add(_barTrack);
        inner.Children.Add(_txtStats);

        var card = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect
            {
                Color = global::System.Windows.Media.Color.FromRgb(15, 23, 42),
                BlurRadius = 18,
                ShadowDepth = 4,
                Opacity = 0.22,
            },
            Child = inner,
        };

        Content = card;

        // Shared by all terminal states, and each of them sets its own Interval before calling
        // Start.
        _autoHideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4.5),
        };
        _autoHideTimer.Tick += (_, _) =>
        {
            _autoHideTimer.Stop();
            Hide();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            var ex = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        }
    }

    /// <summary>
    /// Every update first stops any pending auto-hide, so a new transfer shown on this card is not
    /// hidden by the previous transfer's timer.
    /// </summary>
    public void UpdateProgress(Window owner, PcTransferProgress p, string peerName)
    {
        _autoHideTimer.Stop();
        var isSend = p.Direction == PcTransferDirection.UploadToRemote;
        var headerBase = isSend ? $"发送到 {peerName} · {p.TargetLabel}" : $"保存到本机 · {p.TargetLabel}";
        _lastLocalDir = isSend ? "" : p.TargetDir;

        // The fraction done comes from bytes when a byte total is known, else from file counts,
        // else 0, and is clamped to 0..1. Example: TotalBytes 0 with 1 of 4 files done gives 0.25.
        var pct = p.TotalBytes > 0
            ? Math.Clamp(p.TransferredBytes / (double)p.TotalBytes, 0, 1)
            : p.TotalFiles > 0 ? Math.Clamp(p.CompletedFiles / (double)p.TotalFiles, 0, 1) : 0;

        switch (p.State)
        {
            case PcTransferState.Preparing:
            case PcTransferState.Transferring:
            {
                _txtHeader.Text = headerBase;
                _txtFile.Text = p.TotalFiles > 1
                    ? $"({p.CompletedFiles}/{p.TotalFiles}) {p.CurrentItemName}"
                    : p.CurrentItemName;
                _barFill.Background = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(37, 99, 235));
                // Kept at least 4 wide so a transfer that has just started still shows a sliver.
                // At 0.25 the fill is 74.5 of 298.
                _barFill.Width = Math.Max(4, 298 * pct);
                // Without a byte total only item counts are shown, since there are no byte figures
                // to format.
                _txtStats.Text = p.TotalBytes > 0
                    ? $"{FormatBytes(p.TransferredBytes)} / {FormatBytes(p.TotalBytes)} · {FormatSpeed(p.SpeedBytesPerSec)} · {pct * 100:0}%"
                    : $"正在传输 {p.CompletedFiles}/{p.TotalFiles} 项...";
                _btnCancel.Visibility = Visibility.Visible;
                _btnOpenFolder.Visibility = Visibility.Collapsed;
                _btnClose.Visibility = Visibility.Collapsed;
                break;
            }
            case PcTransferState.Completed:
            {
                _txtHeader.Text = isSend ? $"已传输到 {peerName} · {p.TargetLabel}" : $"已保存到本机 · {p.TargetLabel}";
                _txtFile.Text = p.CurrentItemName;
                _barFill.Background = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(16, 185, 129));
                _barFill.Width = 298;
                _txtStats.Text = p.TotalBytes > 0
                    ? $"完成 {p.CompletedFiles} 项 · {FormatBytes(p.TotalBytes)} · 平均 {FormatSpeed(p.SpeedBytesPerSec)}"
                    : $"完成 {p.CompletedFiles} 项";
                _btnCancel.Visibility = Visibility.Collapsed;
                // Open-folder appears only for completed receives that recorded a target folder.
                _btnOpenFolder.Visibility = !isSend && !string.IsNullOrWhiteSpace(_lastLocalDir) ? Visibility.Visible : Visibility.Collapsed;
                _btnClose.Visibility = Visibility.Visible;
                _autoHideTimer.Interval = TimeSpan.FromSeconds(5);
                _autoHideTimer.Start();
                break;
            }
            // The bar keeps the width from the last progress update and only changes colour.
            case PcTransferState.Cancelled:
            {
                _txtHeader.Text = "文件传输已取消";
                _txtFile.Text = headerBase;
                _barFill.Background = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(148, 163, 184));
                _txtStats.Text = "未完成的临时文件已自动清理";
                _btnCancel.Visibility = Visibility.Collapsed;
                _btnOpenFolder.Visibility = Visibility.Collapsed;
                _btnClose.Visibility = Visibility.Visible;
                _autoHideTimer.Interval = TimeSpan.FromSeconds(2.5);
                _autoHideTimer.Start();
                break;
            }
            case PcTransferState.Failed:
            {
                _txtHeader.Text = "跨屏文件传输失败";
                // Falls back to the item name when no error message was given.
                _txtFile.Text = p.ErrorMessage ?? p.CurrentItemName;
                _barFill.Background = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(239, 68, 68));
                _txtStats.Text = headerBase;
                _btnCancel.Visibility = Visibility.Collapsed;
                _btnOpenFolder.Visibility = Visibility.Collapsed;
                _btnClose.Visibility = Visibility.Visible;
                _autoHideTimer.Interval = TimeSpan.FromSeconds(6);
                _autoHideTimer.Start();
                break;
            }
        }

        // The card is not shown over a hidden or minimized viewer, but its text is still updated.
        if (!IsVisible && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            Show();

        RepositionOverOwner(owner);
    }

    /// <summary>
    /// Returns early while the card is hidden or the owner is minimized, so calling it at those
    /// times has no effect.
    /// </summary>
    public void RepositionOverOwner(Window owner)
    {
        if (!IsVisible || owner.WindowState == WindowState.Minimized)
            return;
        try
        {
            var bottomLeft = owner.PointToScreen(new Point(0, owner.ActualHeight));
            var source = PresentationSource.FromVisual(owner);
            var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            var leftDip = (bottomLeft.X / scaleX);
            var topDip = (bottomLeft.Y / scaleY);
            // Before first layout ActualHeight can be near 0, so 112 is used instead. Example:
            // owner bottom-left at device (150, 1200) with scale 1.25 gives DIP (120, 960), so
            // Left is 132 and Top is 960 − 112 − 14 = 834.
            var popupH = ActualHeight > 20 ? ActualHeight : 112;
            Left = leftDip + 12;
            Top = topDip - popupH - 14;
        }
        catch { /* ignore */ }
    }

    private static Button BuildMiniActionButton(string text, string bgHex, string fgHex)
    {
        var bg = (global::System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex);
        var fg = (global::System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fgHex);
        var btn = new Button
        {
            Content = text,
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(fg),
            Background = new SolidColorBrush(bg),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand,
            Focusable = false,
        };
        // The replacement template draws only a rounded Border, carrying the button's Background
        // and Padding, around centred content, and drops the default button chrome.
        var template = new ControlTemplate(typeof(Button));
        var borderFe = new FrameworkElementFactory(typeof(Border));
        borderFe.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        borderFe.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        borderFe.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var cpFe = new FrameworkElementFactory(typeof(ContentPresenter));
        cpFe.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cpFe.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFe.AppendChild(cpFe);
        template.VisualTree = borderFe;
        btn.Template = template;
        return btn;
    }

    /// <summary>
    /// Uses 1024-based units with one decimal below a gigabyte and two from a gigabyte up; 1536
    /// gives 1.5 KB and 3,221,225,472 gives 3.00 GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
    }

    /// <summary>
    /// Rates below 1024 bytes per second show as 0 KB/s instead of bytes; 1,572,864 gives 1.5 MB/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec < 1024) return "0 KB/s";
        if (bytesPerSec < 1024 * 1024) return $"{bytesPerSec / 1024:0.0} KB/s";
        return $"{bytesPerSec / (1024.0 * 1024):0.0} MB/s";
    }
}
