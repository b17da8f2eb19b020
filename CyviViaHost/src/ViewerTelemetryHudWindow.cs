/*
 * The viewer's statistics overlay: a small translucent card of text lines in the owner's top-right
 * corner, below the toolbar. Like ViewerDragGhostWindow it never takes focus and lets mouse input
 * pass through to the video underneath.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace CyviVia.Host;

public sealed class ViewerTelemetryHudWindow : Window
{
    private readonly TextBlock _text;

    public ViewerTelemetryHudWindow(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        _text = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Foreground = Brushes.White };
        Content = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(170, 15, 23, 42)),
            Padding = new Thickness(9, 6, 9, 6),
            Child = _text,
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ViewerDragGhostWindow.MakeClickThrough(this);
    }

    public void UpdateText(string text) => _text.Text = text;

    /// <summary>
    /// Does nothing while the HUD is hidden or the owner is minimized. The owner's corner comes
    /// back in device pixels and is turned into DIPs with the owner's DPI scale.
    /// </summary>
    public void RepositionOverOwner(Window owner)
    {
        if (!IsVisible || owner.WindowState == WindowState.Minimized)
            return;
        try
        {
            var topRight = owner.PointToScreen(new Point(owner.ActualWidth, 0));
            var source = PresentationSource.FromVisual(owner);
            var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            var hudW = ActualWidth > 20 ? ActualWidth : 120;
            Left = topRight.X / scaleX - hudW - 12;
            Top = topRight.Y / scaleY + 46;
        }
        catch { /* ignore */ }
    }
}
