/*
 * Builds a small topmost card with an icon, a bold title and an optional subtitle. It places the
 * card either centred near the top of its owner or just below and to the right of a screen point.
 * The window never takes focus and lets mouse input pass through it. Properties set in the
 * constructor handle this on the WPF side, and OnSourceInitialized adds matching Win32 extended
 * styles once a native handle exists. Both show methods refresh the text, show the window if
 * needed, then convert device pixels to WPF units with the owner's DPI scale before setting Left
 * and Top.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace CyviVia.Host;

/// <summary>跨屏拖动传文件时显示的悬浮胶囊，不抢窗口焦点。</summary>
public sealed class ViewerDragGhostWindow : Window
{
    /// <summary>
    /// Win32 extended-style index and flags, ORed into the window's existing extended style in
    /// OnSourceInitialized.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    private readonly TextBlock _txtTitle;
    private readonly TextBlock _txtSub;
    private readonly Border _card;

    /// <summary>Counts the show calls, so a timed hide can tell whether its card was replaced.</summary>
    public int ShowCount { get; private set; }

    /// <summary>
    /// The owner passed here only sets the window relationship; each positioning method takes its
    /// own owner argument. SizeToContent lets the text decide the window size, which
    /// ShowTopBannerOverOwner reads back for centring.
    /// </summary>
    public ViewerDragGhostWindow(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        // Together with WS_EX_TRANSPARENT added later, input over the card reaches whatever lies
        // beneath it.
        IsHitTestVisible = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;

        _txtTitle = new TextBlock
        {
            FontFamily = new global::System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
        };
        _txtSub = new TextBlock
        {
            FontFamily = new global::System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI"),
            FontSize = 11.5,
            Foreground = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(191, 219, 254)),
            Margin = new Thickness(0, 2, 0, 0),
        };

        var icon = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(global::System.Windows.Media.Color.FromArgb(64, 59, 130, 246)),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new System.Windows.Shapes.Path
            {
                Data = global::System.Windows.Media.Geometry.Parse(
                    "M5,2 H11 L15,6 V16 H5 Z M11,2 V6 H15 M10,13.5 V8.5 M8,10.5 L10,8.5 L12,10.5"),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.45,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 15,
                Height = 15,
                Stretch = global::System.Windows.Media.Stretch.Uniform,
            },
        };

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(_txtTitle);
        textStack.Children.Add(_txtSub);

        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(icon);
        row.Children.Add(textStack);

        // The outer margin leaves room inside the transparent window for the drop shadow to render
        // without being clipped.
        _card = new Border
        {
            Background = new SolidColorBrush(global::System.Windows.Media.Color.FromArgb(232, 15, 23, 42)),
            BorderBrush = new SolidColorBrush(global::System.Windows.Media.Color.FromArgb(190, 59, 130, 246)),
            BorderThickness = new Thickness(1.25),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(13, 9, 15, 9),
            Margin = new Thickness(8),
            Effect = new DropShadowEffect
            {
                Color = global::System.Windows.Media.Color.FromRgb(15, 23, 42),
                BlurRadius = 16,
                ShadowDepth = 3,
                Opacity = 0.38,
            },
            Child = row,
        };

        Content = _card;
    }

    /// <summary>
    /// The native handle exists only from this point, so the extended styles cannot be set in the
    /// constructor. The current bits are read first and ORed so the styles WPF set are kept.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        MakeClickThrough(this);
    }

    /// <summary>
    /// Also used by ViewerTelemetryHudWindow, the same kind of click-through overlay.
    /// </summary>
    internal static void MakeClickThrough(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            var ex = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        }
    }

    public void ShowTopBannerOverOwner(Window owner, string title, string subtitle)
    {
        ShowCount++;
        _txtTitle.Text = title;
        _txtSub.Text = subtitle;
        // A blank subtitle is collapsed rather than left empty, so the card shrinks to the title
        // line.
        _txtSub.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;

        if (!IsVisible)
            Show();

        // Forces a layout pass right after Show so ActualWidth reflects the new text before
        // centring. Until layout it may be near 0, which is why 280 is used when it is 20 or less.
        UpdateLayout();

        try
        {
            var wp = owner.PointToScreen(new Point(0, 0));
            var source = PresentationSource.FromVisual(owner);
            // PointToScreen returns device pixels while Left and Top are in DIPs, so both are
            // divided by the owner's DPI scale; the scale is 1 when there is no composition
            // target.
            var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            var leftDip = wp.X / scaleX;
            var topDip = wp.Y / scaleY;
            var ghostW = ActualWidth > 20 ? ActualWidth : 280;
            // Example: owner origin at device (300, 200) with scale 1.5 gives DIP (200, 133.3).
            // With an 800-wide owner and a 280-wide card, Left = 200 + 260 = 460 and Top = 183.3.
            Left = leftDip + (owner.ActualWidth - ghostW) / 2;
            Top = topDip + 50;
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Places the card 18 DIPs right of and below a device-pixel point; at scale 1.5, (960, 540)
    /// gives Left 658 and Top 378. No layout pass is needed because the card's size plays no part.
    /// </summary>
    public void ShowFollowingScreenCursor(Window owner, int screenX, int screenY, string title, string subtitle)
    {
        ShowCount++;
        _txtTitle.Text = title;
        _txtSub.Text = subtitle;
        _txtSub.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;

        if (!IsVisible)
            Show();

        try
        {
            var source = PresentationSource.FromVisual(owner);
            var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            Left = screenX / scaleX + 18;
            Top = screenY / scaleY + 18;
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Hides at once if shown and does nothing otherwise; either show method can display the same
    /// instance again.
    /// </summary>
    public void HideSmooth()
    {
        if (IsVisible)
            Hide();
    }
}
