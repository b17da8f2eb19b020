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
            string input = TxtTarget.Text.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                System.Windows.MessageBox.Show(this, "请输入目标电脑的局域网 IP 地址或 9 位设备识别码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                TxtTarget.Focus();
                return;
            }
            RemotePeerInfo remotePeerInfo = new RemotePeerInfo
            {
                HostName = input,
                Port = 21118,
                LastSeenTickMs = Environment.TickCount64
            };
            // Spaces and dashes are removed before the digit test: "123 456-789" becomes
            // "123456789" and is stored as "123-456-789".
            string stripped = Regex.Replace(input, "[\\s\\-]", "");
            if (stripped.Length == 9 && stripped.All(char.IsDigit))
            {
                string deviceId = $"{stripped.Substring(0, 3)}-{stripped.Substring(3, 3)}-{stripped.Substring(6)}";
                remotePeerInfo.DeviceId = deviceId;
                remotePeerInfo.HostName = "电脑 " + deviceId;
                remotePeerInfo.IsCloudOnline = true;
                remotePeerInfo.P2pCapable = true;
            }
            else if (input.StartsWith('[') || input.Count((char c) => c == ':') >= 2)
            {
                string endpoint = ((!input.StartsWith('[') || !input.Contains("]:")) ? ((!input.StartsWith('[')) ? ("[" + input + "]:21118") : (input + ":21118")) : input);
                remotePeerInfo.Ipv6Endpoints.Add(endpoint);
                remotePeerInfo.HostName = endpoint;
            }
            else
            {
                int colon = input.LastIndexOf(':');
                if (colon > 0 && int.TryParse(input.Substring(colon + 1), out var port) && port > 0 && port <= 65535)
                {
                    remotePeerInfo.Port = port;
                    remotePeerInfo.LanEndpoints.Add(input);
                    remotePeerInfo.HostName = input.Substring(0, colon);
                }
                else if (IPAddress.TryParse(input, out var _))
                {
                    remotePeerInfo.LanEndpoints.Add($"{input}:21118");
                    remotePeerInfo.HostName = input;
                }
                else
                {
                    // Any other text, such as "mypc", is used as the device id, the host name and
                    // a LAN endpoint on the default port.
                    remotePeerInfo.DeviceId = input;
                    remotePeerInfo.LanEndpoints.Add($"{input}:21118");
                    remotePeerInfo.HostName = input;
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
