/*
 * Runs the desktop window's startup steps and decides how the process starts. When the window
 * loads, it shows version text, restores account and visual state, and takes over a system agent's
 * snapshot if there is one. It then queues foreground and login work on the dispatcher and nudges
 * background connectivity off the UI thread. A helper class captures values for two callbacks: one
 * picks a status hint after a process check, the other rebuilds a capability panel. Program.Main
 * reads the command-line switches in a fixed order and runs a cursor restore, bridge, drag helper,
 * service, agent, XAML check or the normal UI, logging fatal startup errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyviVia.Core.Capture;
using CyviVia.Core.Client;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
namespace CyviVia.Host
{
    public partial class MainWindow : Window
    {
        private sealed class LoadedHandler
        {
            internal StartupValues startup;

            internal HostStatusSnapshot? probe;

            private Action? onlineNudge;

            /// <summary>
            /// Touches window elements directly, so it must run on startup.window's dispatcher
            /// thread. The badge, account, wallpaper and animation steps run before the agent
            /// snapshot, so all of them happen even when no probe exists.
            /// </summary>
            internal void OnLoaded(object _, RoutedEventArgs __)
            {
                string appVersion = OtaUpdateService.GetCurrentAppVersion();
                startup.window.TxtSideVersion.Text = "CyviVia Host v" + appVersion;
                string[] versionParts = appVersion.Split('.');
                // Keeps only the first two version parts: "1.2.3" splits into three parts and
                // shows "v1.2", while a version with no dot, such as "7", shows "v7".
                startup.window.TxtTopVerBadge.Text = ((versionParts.Length >= 2) ? ("v" + versionParts[0] + "." + versionParts[1]) : ("v" + appVersion));
                startup.window.UpdateAccountUi();
                startup.window.LoadRealDesktopWallpaper();
                startup.window.AnimateTabUnderline(startup.window.TabGeneral, false);
                AnimateEntrance(startup.window.PageDeviceContent, startup.window.PageDeviceSlide, 10.0);
                // Runs only when the agent flag is set and probe is non-null. Copying
                // probe.ClientSessionSeq first means _lastAlertedSessionSeq already equals the
                // snapshot's sequence when ApplyAgentSnapshot runs.
                if (startup.window._usingSystemAgent && probe != null)
                {
                    startup.window._lastAlertedSessionSeq = probe.ClientSessionSeq;
                    startup.window.ApplyAgentSnapshot(probe);
                }
                if (startup.window._forceForegroundOnStart)
                {
                    // startup.BringToFront is stored in startup.bringToFrontAction on first use, so
                    // later loads reuse the same delegate instance. ApplicationIdle priority lets it
                    // run only after pending higher-priority dispatcher work.
                    Action foregroundAction = startup.bringToFrontAction;
                    if (foregroundAction == null)
                    {
                        foregroundAction = (startup.bringToFrontAction = startup.BringToFront);
                    }
                    startup.window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, foregroundAction);
                }
                // The login prompt is queued only when the window did not start minimized, no
                // account is logged in and LAN-only mode is off. The logged-in branch below runs
                // whether or not the window started minimized.
                if (!startup.startMinimized && !startup.window._settings.IsAccountLoggedIn && !startup.window._settings.LanOnlyMode)
                {
                    Action loginAction = startup.loginGateAction;
                    if (loginAction == null)
                    {
                        loginAction = (startup.loginGateAction = startup.OpenLoginGate);
                    }
                    startup.window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, loginAction);
                }
                else if (startup.window._settings.IsAccountLoggedIn)
                {
                    // onlineNudge is built once and cached, like the delegates above.
                    Action action;
                    if ((action = onlineNudge) == null)
                    {
                        action = (onlineNudge = delegate
                        {
                            if (startup.window._usingSystemAgent)
                            {
                                HostIpcClient.SendCommand("reload_settings", 0, 2000, "CyviViaHost_Ipc_v1");
                                // The null-conditional test also sends refresh_online when probe
                                // is null, because null is not equal to true.
                                if (probe?.CloudOnline != true)
                                {
                                    HostIpcClient.SendCommand("refresh_online", 0, 2000, "CyviViaHost_Ipc_v1");
                                }
                            }
                            else
                            {
                                // Without the system agent, the in-process discovery and relay
                                // objects are used instead; the null-conditional calls skip
                                // whichever of them was never created.
                                startup.window._discovery?.TriggerImmediateBeacon();
                                if (startup.window._relayAgent?.IsConnected != true)
                                {
                                    startup.window._relayAgent?.ForceHeartbeatOrReconnect();
                                }
                            }
                        });
                    }
                    // Runs on the thread pool so the IPC and network calls cannot stall the UI
                    // thread. The task is not awaited.
                    Task.Run(action);
                }
                // Called on every load with false and not awaited, so load finishes before the
                // update check completes.
                startup.window.CheckOtaUpdateAsync(false);
            }
        }

        /// <summary>
        /// The constructor's captured values: the window, whether it started hidden in the tray,
        /// and the cached start-up actions (BringToFront brings the window to the front,
        /// OpenLoginGate opens the login gate).
        /// </summary>
        private sealed class StartupValues
        {
            public MainWindow window;

            public bool startMinimized;

            public Action? bringToFrontAction, loginGateAction;

            internal void BringToFront() => window.BringMainWindowToForeground();

            internal void OpenLoginGate() => window.PromptAccountLogin(isInitialGate: true);
        }

        /// <summary>
        /// Holds the values captured for ShowAmfStatusHint and FillBadgePanel: the window whose
        /// controls they update, and the facts used to pick label text.
        /// </summary>
        private sealed class CapabilityBadges
        {
            public MainWindow window;

            public bool hasAmf;

            public List<string> globalV6s;

            public HostCapabilitiesDto caps;

            /// <summary>
            /// Any exception from the process lookup counts as "not running". The text update is
            /// queued with BeginInvoke on window's dispatcher, so ShowAmfStatusHint may be called from
            /// a non-UI thread.
            /// </summary>
            internal void ShowAmfStatusHint()
            {
                bool amdrsRunning = false;
                try
                {
                    amdrsRunning = Process.GetProcessesByName("AMDRSServ").Length != 0;
                }
                catch
                {
                }
                window.Dispatcher.BeginInvoke(delegate
                {
                    window.TxtVcnStatusHint.Text = amdrsRunning ? "双线程异步管线与 WDDM 最高 GPU 优先级已启用（2K 稳定 120/144fps）。检测到 AMD 驱动录制服务 AMDRSServ 运行中，如需 4K 满帧建议关闭 Adrenalin 即时回放释放双 VCN 引擎" : "已启用 DXGI+AMF 采集/排水双线程解耦、WDDM 最高 GPU 优先级与 4K 双 VCN 编码，稳定满帧输出 120/144fps";
                });
            }

            /// <summary>
            /// Clearing first means repeated calls replace the panel's entries instead of adding to
            /// them. globalV6s and caps must be non-null before this runs. Each AddBadge call gets a
            /// label chosen from one capability, a bool, optional detail text and state by reference.
            /// </summary>
            internal void FillBadgePanel(WrapPanel target)
            {
                BadgeTarget state;
                state.target = target;
                state.target.Children.Clear();
                AddBadge(hasAmf ? "AMD Native AMF 双线程 120/144fps" : "GPU 硬件加速零拷贝", true, "DXGI 零拷贝着色器 + 双线程异步硬件编码管线", ref state);
                AddBadge((globalV6s.Count > 0) ? "5G 公网 IPv6 + P2P 满速直连" : "5G 异网 UDP P2P 打洞直连", true, "跨网优先尝试 IPv6 与 UDP NAT 打洞，无服务器带宽瓶颈", ref state);
                AddBadge("无黑屏隐私防窥", true, "开启后本机显示防窥遮罩，手机端画面不受影响", ref state);
                AddBadge(caps.HasVirtualAudioDevice ? "虚拟声卡无感静音" : "本地静音控制", true, null, ref state);
                // The bool passed here is true only when a MAC address is known, so it always
                // matches the label choice.
                AddBadge(!string.IsNullOrEmpty(caps.MacAddress) ? ("WOL 远程开机 (" + caps.MacAddress + ")") : "远程电源管理", !string.IsNullOrEmpty(caps.MacAddress), null, ref state);
                AddBadge(caps.HasVirtualGamepadDriver ? "ViGEm Xbox 360 手柄" : "键鼠映射手柄", caps.HasVirtualGamepadDriver, null, ref state);
                AddBadge(caps.HasVirtualDisplayDriver ? $"虚拟显示器 ({caps.VirtualDisplayDrivers.Count})" : "物理显示器", caps.HasVirtualDisplayDriver, null, ref state);
                // Without 4K the label is built from MaxMonitorWidth: a width of 2560 gives "2560p
                // 输出".
                AddBadge(caps.Supports4K ? "4K 超清输出" : $"{caps.MaxMonitorWidth}p 输出", caps.Supports4K, null, ref state);
                AddBadge("双向断点续传", true, null, ref state);
            }
        }

        /// <summary>
        /// Wraps the target panel so that AddBadge can receive it by reference.
        /// </summary>
        private struct BadgeTarget
        {
            public WrapPanel target;
        }
    }

    public static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [STAThread]
        public static int Main(string[] args)
        {
            // The switch checks run in order and the first match wins. Cursor restore and the
            // service switch can appear anywhere in args, but the bridge and drag helpers must be
            // args[0] with at least 7 and 5 arguments. All four return before the realtime
            // optimizations below.
            if (args.Any((string a) => string.Equals(a, "--restore-cursors", StringComparison.OrdinalIgnoreCase)))
            {
                HostCursorHider.RestoreSystemCursorsDirectInCurrentUserToken();
                return 0;
            }
            if (args.Length >= 7 && string.Equals(args[0], "--wgc-bridge", StringComparison.OrdinalIgnoreCase))
            {
                return WgcUserBridgeServer.RunMain(args);
            }
            if (args.Length >= 5 && string.Equals(args[0], "--shell-drag", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The drag helper sets its own DPI awareness because it returns before the
                    // general call below. Any exception is swallowed so the helper still runs.
                    SetProcessDpiAwarenessContext(new IntPtr(-4));
                }
                catch
                {
                }
                return ShellDropTargetResolver.RunHelperMain(args);
            }
            if (args.Any((string a) => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase)))
            {
                WindowsServiceHost.RunAsWindowsService();
                return 0;
            }
            try
            {
                SetProcessDpiAwarenessContext(new IntPtr(-4));
            }
            catch
            {
            }
            // Applies to the agent, XAML-check and UI modes only, because every earlier mode has
            // already returned.
            SystemPerformanceHelper.ApplyHostRealtimeOptimizations();
            if (args.Any((string a) => string.Equals(a, "--agent", StringComparison.OrdinalIgnoreCase)))
            {
                using Mutex mutex = new Mutex(initiallyOwned: true, "Global\\CyviViaHost_Agent_Mutex_v1", out bool createdNew);
                if (!createdNew)
                {
                    return 0;
                }
                using BackgroundAgentRunner backgroundAgentRunner = new BackgroundAgentRunner();
                backgroundAgentRunner.RunBlocking();
                return 0;
            }

            if (args.Any((string a) => string.Equals(a, "--verify-xaml", StringComparison.OrdinalIgnoreCase)))
            {
                // Builds each window without showing it, so every XAML file is loaded once. This
                // branch is outside the try below, so an exception here leaves Main instead of
                // being logged.
                App app = new App();
                app.InitializeComponent();
                new ManualConnectDialog();
                new UpdateDialog("6.10.0", new OtaManifestDto
                {
                    Version = "6.14.0",
                    ReleasedAt = "2026-12-14T09:40:00+08:00",
                    Changelog = "smoke latest",
                    History = new List<OtaReleaseNoteDto>
                    {
                        new OtaReleaseNoteDto { Version = "6.14.0", ReleasedAt = "2026-12-14T09:40:00+08:00", Changelog = "smoke 6.14.0" },
                        new OtaReleaseNoteDto { Version = "6.13.1", ReleasedAt = "2026-12-13T14:00:00+08:00", Changelog = "smoke 6.13.1" },
                        new OtaReleaseNoteDto { Version = "6.13.0", ReleasedAt = "2026-12-13T13:56:00+08:00", Changelog = "smoke 6.13.0" }
                    }
                });
                new AccountLoginWindow(new HostSettings(), false);
                new RemoteViewerWindow(new RemotePeerInfo { HostName = "SmokeHost", DeviceId = "123-456-789" }, new HostSettings(), new PcClientConnectOptions("hevc", 3840, 120, 100000, true, "quality", 60, false, null, true, "personal", null));
                return 0;
            }
            try
            {
                App app = new App();
                app.InitializeComponent();
                // Returns the application's exit code from Run.
                return app.Run();
            }
            catch (Exception ex)
            {
                try
                {
                    // The log write has its own try, so a failure while logging still leads to the
                    // message box and the -1 return.
                    string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyviVia");
                    Directory.CreateDirectory(logDir);
                    // Each crash is appended with a local timestamp, and the directory is created
                    // first so the first write succeeds.
                    File.AppendAllText(Path.Combine(logDir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Startup fatal error:\n{ex}\n\n");
                }
                catch
                {
                }
                System.Windows.Forms.MessageBox.Show("CyviVia 启动遇到异常：\n\n" + ex.Message + "\n\n详细日志已保存至 %LOCALAPPDATA%\\CyviVia\\crash.log", "CyviVia 启动失败", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return -1;
            }
        }
    }
}
