/*
 * Turns what the user types into a RemotePeerInfo for an outgoing connection, along with an
 * optional PIN and a relay-only choice. Enter or the connect button runs one parser that accepts a
 * 9-digit device code, an IPv6 address, host:port, a plain IP or any other name. The results are
 * published through properties, and DialogResult is set to true only after all three are filled
 * in.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyviVia.Core.Client;

namespace CyviVia.Host
{
    public partial class ManualConnectDialog : Window
    {
        /// <summary>
        /// Set only on a successful confirm, so it stays null when the dialog is cancelled or
        /// closed.
        /// </summary>
        public RemotePeerInfo ResolvedPeer { get; private set; }

        public string? EnteredPin { get; private set; }

        public bool ForceRelayOnly { get; private set; }

        public ManualConnectDialog()
        {
            InitializeComponent();
            base.Loaded += delegate
            {
                TxtTarget.Focus();
            };
        }

        /// <summary>
        /// Escape closes without setting DialogResult, unlike the cancel button, which sets it to
        /// false first.
        /// </summary>
        private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TryConfirm();
            }
            else if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            base.DialogResult = false;
            Close();
        }

        private void BtnConnect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TryConfirm();
        }

        /// <summary>
        /// Input is checked in a fixed order: device code, then IPv6, then host:port, plain IP, and
        /// finally any other text. 21118 is the port used when the input gives none.
        /// </summary>
        private void TryConfirm()
        {
            string text = TxtTarget.Text.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                System.Windows.MessageBox.Show(this, "请输入目标电脑的局域网 IP 地址或 9 位设备识别码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                TxtTarget.Focus();
                return;
            }
            RemotePeerInfo remotePeerInfo = new RemotePeerInfo
            {
                HostName = text,
                Port = 21118,
                LastSeenTickMs = Environment.TickCount64
            };
            // Spaces and dashes are removed before the digit test: "123 456-789" becomes
            // "123456789" and is stored as "123-456-789".
            string text2 = Regex.Replace(text, "[\\s\\-]", "");
            if (text2.Length == 9 && text2.All(char.IsDigit))
            {
                string text3 = $"{text2.Substring(0, 3)}-{text2.Substring(3, 3)}-{text2.Substring(6, text2.Length - 6)}";
                remotePeerInfo.DeviceId = text3;
                remotePeerInfo.HostName = "电脑 " + text3;
                remotePeerInfo.IsCloudOnline = true;
                remotePeerInfo.P2pCapable = true;
            }
            else if (text.StartsWith('[') || text.Count((char c) => c == ':') >= 2)
            {
                string text4 = ((!text.StartsWith('[') || !text.Contains("]:")) ? ((!text.StartsWith('[')) ? ("[" + text + "]:21118") : (text + ":21118")) : text);
                remotePeerInfo.Ipv6Endpoints.Add(text4);
                remotePeerInfo.HostName = text4;
            }
            else
            {
                int num = text.LastIndexOf(':');
                if (num > 0 && int.TryParse(text.Substring(num + 1, text.Length - num - 1), out var result) && result > 0 && result <= 65535)
                {
                    remotePeerInfo.Port = result;
                    remotePeerInfo.LanEndpoints.Add(text);
                    remotePeerInfo.HostName = text.Substring(0, num);
                }
                else if (IPAddress.TryParse(text, out var _))
                {
                    remotePeerInfo.LanEndpoints.Add($"{text}:21118");
                    remotePeerInfo.HostName = text;
                }
                else
                {
                    // Any other text, such as "mypc", is used as the device id, the host name and
                    // a LAN endpoint on the default port.
                    remotePeerInfo.DeviceId = text;
                    remotePeerInfo.LanEndpoints.Add($"{text}:21118");
                    remotePeerInfo.HostName = text;
                }
                // Only the three non-IPv6 address forms are marked LAN-visible; the device-code
                // path sets the cloud and P2P flags instead.
                remotePeerInfo.IsLanVisible = true;
            }
            ResolvedPeer = remotePeerInfo;
            // A blank or whitespace-only PIN becomes null; any other PIN is trimmed.
            EnteredPin = (string.IsNullOrWhiteSpace(PwdPin.Password) ? null : PwdPin.Password.Trim());
            ForceRelayOnly = ChkForceRelay.IsChecked == true;
            base.DialogResult = true;
            Close();
        }
    }
}
