/*
 * Runs the host agent: the constructor builds the capture engine, LAN discovery responder, host
 * server, relay client and IPC server around one shared settings object, and RunBlocking starts
 * them and then blocks until a stop_agent command sets the stop event. Telemetry and relay-status
 * callbacks write shared fields under _stateLock, and each IPC command reads those fields to build
 * a status snapshot. Assist approval requests from the server wait as a single pending entry. An
 * IPC decision, a newer request or cancellation completes that entry. A watchdog loop runs every
 * ten seconds and either reloads settings or triggers a relay reconnect.
 */
using System.Collections.Concurrent;
using System.Linq;
using CyviVia.Core.Capture;
using CyviVia.Core.Network;
using CyviVia.Core.SystemUtils;
using CyviVia.Core.Protocol;

namespace CyviVia.Host;

public sealed class BackgroundAgentRunner : IDisposable
{
    private readonly HostSettings _settings;
    private readonly ScreenCaptureEngine _capture;
    private readonly LanDiscoveryResponder _discovery;
    private readonly RemoteHostServer _server;
    private readonly RelayAgentClient _relay;
    private readonly HostIpcServer _ipc;

    /// <summary>
    /// Latest telemetry pushed by the server, stored by reference. It stays null until the first
    /// update, and the snapshot then reports idle defaults.
    /// </summary>
    private SessionTelemetry? _lastTelemetry;
    private bool _cloudOnline;
    /// <summary>
    /// Placeholder text shown until the relay first raises StatusChanged.
    /// </summary>
    private string _cloudStatusText = "正在同步在线状态...";
    private HostCapabilitiesDto _caps;
    /// <summary>
    /// RunBlocking waits on this event and the watchdog polls it. Only the stop_agent IPC command
    /// sets it.
    /// </summary>
    private readonly ManualResetEventSlim _stopEvent = new(false);
    /// <summary>
    /// AppendLog writes here from many callback threads without taking _stateLock, and it trims the
    /// queue to 120 lines.
    /// </summary>
    private readonly ConcurrentQueue<string> _recentLogs = new();
    /// <summary>
    /// Guards telemetry, cloud status, the pending assist request and the assist-code renewal done
    /// while a snapshot is built.
    /// </summary>
    private readonly object _stateLock = new();

    /// <summary>
    /// Id is the first 12 hex characters of a GUID, so an IPC client can target one specific
    /// request. The TCS runs continuations asynchronously, so completing it inside _stateLock never
    /// runs the server's awaiting code inline under that lock.
    /// </summary>
    private sealed class PendingAssistState
    {
        public string Id { get; init; } = "";
        public AssistRequest Request { get; init; } = null!;
        public TaskCompletionSource<AssistDecision> Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// At most one assist request is pending at a time. A newer request displaces the older one.
    /// </summary>
    private PendingAssistState? _pendingAssist;

    public BackgroundAgentRunner()
    {
        SystemPerformanceHelper.ApplyHostRealtimeOptimizations();
        _settings = HostSettings.LoadOrCreate();
        SystemPerformanceHelper.SetPreventSleep(_settings.PreventSleep, false);
        _capture = new ScreenCaptureEngine();
        var displays = _capture.RefreshDisplays();
        // Capabilities are probed once here. refresh_online refreshes displays but never re-probes
        // _caps.
        _caps = HardwareCapabilityProbe.Probe(displays);
        _discovery = new LanDiscoveryResponder(_settings, _capture, AppendLog);
        _server = new RemoteHostServer(_settings, _capture);
        _server.LogMessage += AppendLog;
        // The server awaits this handler for each assist request, so the request stays open until
        // the returned task completes.
        _server.AssistApprovalHandler = HandleAgentAssistApprovalAsync;
        _server.RemoteClientConnected += (cName, ep) =>
        {
            if (_settings.BringToForegroundOnRemoteConnect)
                TrySignalDesktopGuiWake();
        };
        _server.TelemetryUpdated += (t) =>
        {
            lock(_stateLock) { _lastTelemetry = t; }
        };
        _relay = new RelayAgentClient(_settings, _capture, _server, AppendLog);
        _relay.StatusChanged += (status) =>
        {
            lock (_stateLock)
            {
                _cloudOnline = status.Connected;
                _cloudStatusText = status.Message;
            }
        };
        // Every IPC command, including plain status polls, passes through HandleIpcCommand and
        // gets back a full snapshot.
        _ipc = new HostIpcServer(HandleIpcCommand, "CyviViaHost_Ipc_v1");
    }

    public void RunBlocking()
    {
        AppendLog("CyviVia 后台系统服务代理已启动（锁屏前即在线 · 8s 活跃心跳保活 · 默认管理员级全窗口控制）");
        _discovery.Start();
        _server.Start();
        _relay.Restart();
        _ipc.Start();

        try
        {
            // The subscription is wrapped in a try, so if it fails the agent keeps running, just
            // without the resume handling.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }
        catch { }

        // Fire-and-forget: the loop ends on its own once _stopEvent is set.
        _ = Task.Run(OnlineWatchdogLoopAsync);

        // Keep process alive until a stop command arrives
        _stopEvent.Wait();
    }

    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
        {
            AppendLog("系统已从休眠/睡眠唤醒，立即重新注册在线状态并发送局域网广播...");
            _discovery.TriggerImmediateBeacon();
            _relay.ForceHeartbeatOrReconnect();
        }
    }

    private async Task OnlineWatchdogLoopAsync()
    {
        while (!_stopEvent.IsSet)
        {
            try
            {
                // The delay comes before any check, so the first pass happens ten seconds after
                // start. The stop check after it avoids acting after a stop.
                await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                if (_stopEvent.IsSet)
                    break;

                // While no account is logged in, settings are reloaded on every pass so a change
                // in login state reaches this running instance. Relay checks are skipped in that
                // state.
                if (!_settings.IsAccountLoggedIn)
                {
                    ReloadSettingsFromDisk(logUnchanged: false);
                    continue;
                }

                if (_settings.Relay.Enabled && !_relay.IsConnected)
                {
                    _relay.ForceHeartbeatOrReconnect();
                }
            }
            catch { }
        }
    }

    private async Task<AssistDecision> HandleAgentAssistApprovalAsync(AssistRequest request, CancellationToken ct)
    {
        var state = new PendingAssistState
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Request = request
        };

        lock (_stateLock)
        {
            // The displaced request is completed with the fixed decision (false, true, true,
            // true), the same one used on cancellation. Its awaiting server call therefore returns
            // instead of hanging.
            _pendingAssist?.Tcs.TrySetResult(new AssistDecision(false, true, true, true));
            _pendingAssist = state;
        }

        TrySignalDesktopGuiWake();

        // The registration is disposed when the method returns. TrySetResult means only the first
        // of cancellation, replacement or an IPC decision takes effect.
        using var _ = ct.Register(() => state.Tcs.TrySetResult(new AssistDecision(false, true, true, true)));
        try
        {
            return await state.Tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            lock (_stateLock)
            {
                // The identity check keeps this cleanup from clearing a newer request that has
                // already replaced this one.
                if (ReferenceEquals(_pendingAssist, state))
                    _pendingAssist = null;
            }
        }
    }

    private HostStatusSnapshot HandleIpcCommand(IpcCommandRequest req)
    {
        List<ConnectionAuditEntry>? auditRows = null;
        // A null action is treated as "status". Unknown actions match no case and simply return
        // the snapshot.
        var action = (req.Action ?? "status").ToLowerInvariant();

        switch (action)
        {
            case "disconnect":
                _server.DisconnectCurrentClient();
                break;
            case "refresh_online":
                _capture.RefreshDisplays();
                _discovery.TriggerImmediateBeacon();
                _relay.Restart();
                AppendLog("已触发重新同步在线状态与显示器列表");
                break;
            case "select_display":
                // IntArg is passed straight through as the display selection.
                _capture.SetActiveDisplay(req.IntArg);
                break;
            case "toggle_privacy":
                _server.SetPrivacyScreen(!_server.IsPrivacyScreenActive);
                break;
            case "refresh_assist_code":
                // Generates a new assist code valid for 10 minutes.
                _settings.RefreshAssistCode(10);
                AppendLog("已刷新临时一次性协助码（10 分钟内有效）");
                break;
            case "assist_decision":
                lock (_stateLock)
                {
                    // An empty StrArg resolves whatever request is pending. Otherwise the Id must
                    // match exactly, so a decision for a stale Id (say one that was already
                    // replaced) is ignored.
                    if (_pendingAssist is { } pa &&
                        (string.IsNullOrWhiteSpace(req.StrArg) || string.Equals(pa.Id, req.StrArg, StringComparison.Ordinal)))
                    {
                        pa.Tcs.TrySetResult(
                            new AssistDecision(req.BoolArg1, req.BoolArg2, req.BoolArg3, req.BoolArg4));
                        _pendingAssist = null;
                    }
                }
                break;
            case "get_audit_log":
                // An IntArg of zero or below falls back to 50 rows.
                auditRows = ConnectionAuditLogStore.LoadRecent(req.IntArg > 0 ? req.IntArg : 50);
                break;
            case "clear_audit_log":
                ConnectionAuditLogStore.Clear();
                // An empty list rather than null, so the snapshot carries an explicit empty audit
                // set after clearing.
                auditRows = new List<ConnectionAuditEntry>();
                AppendLog("已清空远程连接审计记录");
                break;
            case "reload_settings":
                ReloadSettingsFromDisk();
                break;
            case "stop_agent":
                // Setting the event releases RunBlocking. A snapshot is still built and returned
                // for this call.
                _stopEvent.Set();
                break;
        }

        lock (_stateLock)
        {
            // The code is renewed lazily: any IPC call after expiry rotates it before the snapshot
            // reports it.
            if (DateTime.UtcNow > _settings.AssistCodeExpiresUtc)
                _settings.RefreshAssistCode(10);

            var tel = _lastTelemetry;
            // The session counts as active only when the server has a client and the last
            // telemetry also says connected. Otherwise every video field shows the standby
            // defaults below.
            var isActive = _server.HasActiveClient && (tel?.Connected ?? false);
            var ps = _pendingAssist;
            return new HostStatusSnapshot
            {
                AgentRunning = true,
                IsSystemService = DesktopSwitchHelper.IsRunningAsLocalSystem(),
                IsElevated = FirewallHelper.IsAdministrator(),
                CloudOnline = _cloudOnline,
                CloudStatusText = _cloudStatusText,
                HasActiveClient = isActive,
                ClientName = isActive ? tel?.ClientName ?? "" : "",
                Endpoint = isActive ? tel?.ClientEndpoint ?? "" : "",
                ClientSessionSeq = _server.ActiveSessionSeq,
                CodecName = isActive ? tel?.CodecName ?? "GPU 硬件待机" : "GPU 硬件待机",
                CaptureBackend = isActive ? tel?.CaptureBackend ?? "DXGI 零拷贝" : "DXGI 零拷贝",
                Width = isActive ? tel?.VideoWidth ?? 0 : 0,
                Height = isActive ? tel?.VideoHeight ?? 0 : 0,
                Fps = isActive ? tel?.Fps ?? 0 : 0,
                Mbps = isActive ? tel?.BitrateMbps ?? 0 : 0,
                AudioEnabled = isActive ? tel?.AudioActive ?? false : false,
                PrivacyScreenActive = _server.IsPrivacyScreenActive,
                HostAudioMuted = _server.IsHostAudioMuted,
                DisplayModeMatched = _server.IsDisplayModeMatched,
                GpuName = _caps.GpuName,
                MaxRefreshHz = _caps.MaxRefreshHz,
                HasVirtualGamepad = _caps.HasVirtualGamepadDriver,
                HasVirtualDisplay = _caps.HasVirtualDisplayDriver,
                AssistCode = _settings.AssistCode,
                AssistCodeExpiresUtcIso = _settings.AssistCodeExpiresUtc.ToString("O"),
                PendingAssistId = ps?.Id ?? "",
                PendingAssistClient = ps?.Request.ClientName ?? "",
                PendingAssistEndpoint = ps?.Request.ClientEndpoint ?? "",
                RecentAuditEntries = auditRows,
                RecentLogs = _recentLogs.ToList()
            };
        }
    }

    /// <summary>
    /// The watchdog's quiet reload passes logUnchanged false, so an unchanged pass every ten
    /// seconds adds no line to the recent log.
    /// </summary>
    private void ReloadSettingsFromDisk(bool logUnchanged = true)
    {
        try
        {
            // Only the fields listed below are copied into the running instance, which the other
            // components keep referencing. Any other fields, such as the assist code, keep their
            // in-memory values.
            var fresh = HostSettings.LoadOrCreate();
            // Selective update of the running settings instance
            _settings.RequirePin = fresh.RequirePin;
            _settings.Pin = fresh.Pin;
            _settings.EnableAudio = fresh.EnableAudio;
            _settings.PreferHardwareOrH264 = fresh.PreferHardwareOrH264;
            _settings.DefaultMaxWidth = fresh.DefaultMaxWidth;
            _settings.DefaultFps = fresh.DefaultFps;
            _settings.DefaultBitrateKbps = fresh.DefaultBitrateKbps;
            _settings.MinimizeToTrayOnClose = fresh.MinimizeToTrayOnClose;
            _settings.PreventSleep = fresh.PreventSleep;
            _settings.AllowClipboardSync = fresh.AllowClipboardSync;
            _settings.AllowAssist = fresh.AllowAssist;
            _settings.BringToForegroundOnRemoteConnect = fresh.BringToForegroundOnRemoteConnect;
            _settings.AutoUnlockEnabled = fresh.AutoUnlockEnabled;
            _settings.AutoUnlockPasswordProtected = fresh.AutoUnlockPasswordProtected;

            // The old credentials are captured before being overwritten so the comparison below
            // can detect an account switch.
            var oldUser = _settings.AccountUsername;
            var oldPass = _settings.AccountPassword;

            _settings.FileTransferDirectory = fresh.FileTransferDirectory;
            _settings.AccountUsername = fresh.AccountUsername;
            _settings.AccountPassword = fresh.AccountPassword;
            _settings.LanOnlyMode = fresh.LanOnlyMode;

            // The relay settings object is replaced as a whole rather than field by field.
            _settings.Relay = fresh.Relay;
            SystemPerformanceHelper.SetPreventSleep(_settings.PreventSleep, false);

            // A changed username or password restarts the relay and re-beacons. With unchanged
            // credentials, a logged-in account with a disconnected relay gets only a reconnect
            // attempt.
            if (!string.Equals(oldUser, _settings.AccountUsername, StringComparison.Ordinal) ||
                !string.Equals(oldPass, _settings.AccountPassword, StringComparison.Ordinal))
            {
                _relay.Restart();
                _discovery.TriggerImmediateBeacon();
                AppendLog(_settings.IsAccountLoggedIn
                    ? $"已切换账号 [{_settings.AccountUsername}] 并重新同步在线设备"
                    : "已切换为局域网免登录直连模式（已暂停云端跨网同步）");
            }
            else if (_settings.IsAccountLoggedIn && !_relay.IsConnected)
            {
                _relay.ForceHeartbeatOrReconnect();
                _discovery.TriggerImmediateBeacon();
                AppendLog("检测到后台长连接未就绪，已强制触发重连上线");
            }
            else if (logUnchanged)
            {
                AppendLog("已同步最新设置配置");
            }
        }
        catch { }
    }

    private void AppendLog(string msg)
    {
        // Messages that already start with '[' are kept as they are. Others get a local HH:mm:ss
        // stamp, e.g. "[09:05:12] text".
        var line = msg.StartsWith('[') ? msg : $"[{DateTime.Now:HH:mm:ss}] {msg}";
        _recentLogs.Enqueue(line);
        // This is a loop rather than a single dequeue because concurrent appends can push the
        // count past 120 by more than one.
        while (_recentLogs.Count > 120)
            _recentLogs.TryDequeue(out _);
    }

    /// <summary>
    /// Tries the Global\ event name first and then the session-local name. If neither handle
    /// exists, the wake signal is silently dropped.
    /// </summary>
    private static void TrySignalDesktopGuiWake()
    {
        try
        {
            using var ev = EventWaitHandle.OpenExisting("Global\\CyviViaHost_WakeForeground_v1");
            ev.Set();
        }
        catch
        {
            try
            {
                using var ev2 = EventWaitHandle.OpenExisting("CyviViaHost_WakeForeground_v1");
                ev2.Set();
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // The power event is unsubscribed first so a resume callback cannot reach the relay or
        // discovery components after they are disposed. The stop event is disposed last.
        try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        try { _ipc.Dispose(); } catch { }
        try { _relay.Dispose(); } catch { }
        try { _server.Dispose(); } catch { }
        try { _discovery.Dispose(); } catch { }
        try { _capture.Dispose(); } catch { }
        _stopEvent.Dispose();
    }
}
