/*
 * Builds a small status badge, which is a rounded, bordered pill holding a coloured dot and a text
 * label. It uses green tones when the status is good and slate-grey tones otherwise, then appends
 * the badge to the panel in the caller's state. Each call adds one badge at the end of that
 * panel's children, so badges appear in call order.
 */
using CyviVia.Core.SystemUtils;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WpfThickness = System.Windows.Thickness;
using WpfColor = System.Windows.Media.Color;
using WpfButton = System.Windows.Controls.Button;
using WpfBorder = System.Windows.Controls.Border;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfClipboard = System.Windows.Clipboard;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using NavRadioButton = System.Windows.Controls.RadioButton;

namespace CyviVia.Host
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A null tooltip gives the badge no tooltip. The state is passed by reference, and its
        /// target must expose a Children collection that accepts the new element.
        /// </summary>
        private static void AddBadge(string text, bool ok, string? tooltip, ref BadgeTarget state)
        {
            // Background and border both depend on ok, so the whole pill changes palette together.
            // The margin puts 8 to the right and 7 below, which spaces neighbouring badges without
            // indenting the first one.
            var pill = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                                    ok ? System.Windows.Media.Color.FromRgb(240, 253, 249) : System.Windows.Media.Color.FromRgb(246, 248, 252)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                                    ok ? System.Windows.Media.Color.FromRgb(167, 243, 208) : System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Margin = new System.Windows.Thickness(0, 0, 8, 7),
                Padding = new System.Windows.Thickness(9, 4.5, 10, 4.5),
                ToolTip = tooltip
            };
            // The horizontal stack puts the dot and label side by side, and centring keeps the
            // 6-pixel dot level with the text.
            var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The dot's fill follows the same ok choice, giving a stronger green or grey than the
            // pill background.
            stack.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new System.Windows.Media.SolidColorBrush(
                                        ok ? System.Windows.Media.Color.FromRgb(16, 185, 129) : System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // The label colour is a darker shade of the same palette so it stays readable on the
            // pale fill.
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.Medium,
                Foreground = new System.Windows.Media.SolidColorBrush(
                                        ok ? System.Windows.Media.Color.FromRgb(4, 120, 87) : System.Windows.Media.Color.FromRgb(100, 116, 139))
            });
            pill.Child = stack;
            // The badge is added only after it is fully built, so the panel never shows a
            // half-made badge.
            state.target.Children.Add(pill);
        }
    }
}
