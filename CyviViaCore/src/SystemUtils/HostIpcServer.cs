/*
 * Sends one request and gets one reply over a local named pipe between a service process and user
 * processes. The server loop makes one pipe instance at a time and waits for a client. It reads a
 * single JSON line into IpcCommandRequest, passes it to the handler, writes the returned
 * HostStatusSnapshot as one JSON line, and then disposes the instance and starts over.
 * HostIpcClient mirrors that exchange. Both sides use PacketCodec.JsonOptions, so the field shapes
 * on each side must match.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using CyviVia.Core.Protocol;

namespace CyviVia.Core.SystemUtils
{
    /// <summary>
    /// Every reply has this shape. Fields the handler leaves unset reach the client with the
    /// defaults shown here.
    /// </summary>
    public sealed class HostStatusSnapshot
    {
        public bool AgentRunning { get; set; }
        public bool IsSystemService { get; set; }
        public bool IsElevated { get; set; }
        public string CloudStatusText { get; set; } = "已就绪";
        public bool CloudOnline { get; set; }
        public bool HasActiveClient { get; set; }
        public int ClientSessionSeq { get; set; }
        public string ClientName { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public string CodecName { get; set; } = "GPU 硬件待机";
        public string CaptureBackend { get; set; } = "DXGI 零拷贝";
        public string GpuName { get; set; } = "";
        public double Fps { get; set; }
        public double Mbps { get; set; }
        public bool AudioEnabled { get; set; }
        public bool PrivacyScreenActive { get; set; }
        public bool HostAudioMuted { get; set; }
        public int MaxRefreshHz { get; set; } = 60;
        public bool DisplayModeMatched { get; set; }
        public bool HasVirtualGamepad { get; set; }
        public bool HasVirtualDisplay { get; set; }
        public string AssistCode { get; set; } = "";
        public string AssistCodeExpiresUtcIso { get; set; } = "";
        public string PendingAssistId { get; set; } = "";
        public string PendingAssistClient { get; set; } = "";
        public string PendingAssistEndpoint { get; set; } = "";
        public System.Collections.Generic.List<string> RecentLogs { get; set; } = new();
        public System.Collections.Generic.List<ConnectionAuditEntry>? RecentAuditEntries { get; set; }
    }

    /// <summary>
    /// Action defaults to "status", so a blank line or a JSON null request reaches the handler as a
    /// status request.
    /// </summary>
    public sealed class IpcCommandRequest
    {
        public string Action { get; set; } = "status";
        public string? StrArg { get; set; }
        public int IntArg { get; set; }
        public bool BoolArg1 { get; set; }
        public bool BoolArg2 { get; set; }
        public bool BoolArg3 { get; set; }
        public bool BoolArg4 { get; set; }
    }

    /// <summary>
    /// 跨会话管理通道：
    /// - SYSTEM 服务创建命名管道并设置 ACL 允许所有认证用户读写。
    /// - 用户态 UI 通过 HostIpcClient 访问管道，获取状态快照 / 发送指令。
    /// </summary>
    public sealed class HostIpcServer : IDisposable
    {
        /// <summary>
        /// The server and client overloads both default to this name, so they meet unless a caller
        /// passes another name to both.
        /// </summary>
        public const string PipeName = "CyviViaHost_Ipc_v1";

        private readonly string _pipeName;
        private readonly Func<IpcCommandRequest, HostStatusSnapshot> _handler;
        private CancellationTokenSource? _cts;
        private Task? _loopTask;

        public HostIpcServer(Func<IpcCommandRequest, HostStatusSnapshot> handler, string pipeName = PipeName)
        {
            _handler = handler;
            _pipeName = pipeName;
        }

        /// <summary>
        /// Start must run before clients can connect. Dispose cancels the token created here.
        /// </summary>
        public void Start()
        {
            _cts = new CancellationTokenSource();
            _loopTask = Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Clients are served one after another. A client arriving while a previous one is still
        /// being handled waits in Connect until its timeout.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    // Any authenticated user may read and write, and SYSTEM gets full control.
                    // This ACL is what lets a user-session client reach a pipe created by a SYSTEM
                    // service.
                    var pipeSecurity = new PipeSecurity();
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                        PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        PipeAccessRights.FullControl, AccessControlType.Allow));

                    server = NamedPipeServerStreamAcl.Create(
                        _pipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                        transmissionMode: PipeTransmissionMode.Byte,
                        options: PipeOptions.Asynchronous,
                        inBufferSize: 4096,
                        outBufferSize: 16384,
                        pipeSecurity: pipeSecurity);

                    // Cancelling while waiting throws OperationCanceledException, which ends the
                    // loop.
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                    // leaveOpen keeps disposing the reader and writer from closing the pipe. The
                    // finally block disposes the pipe itself.
                    using var reader = new StreamReader(server, System.Text.Encoding.UTF8, leaveOpen: true);
                    using var writer = new StreamWriter(server, System.Text.Encoding.UTF8, leaveOpen: true) { AutoFlush = true };

                    // If the client disconnects without sending anything, the read returns null,
                    // and the handler still runs with a default request.
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    IpcCommandRequest request;
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Malformed JSON throws here. It falls into the general catch, so that
                        // client gets no reply.
                        request = JsonSerializer.Deserialize<IpcCommandRequest>(line, PacketCodec.JsonOptions)
                                  ?? new IpcCommandRequest();
                    }
                    else
                    {
                        request = new IpcCommandRequest();
                    }

                    // The handler runs on the loop thread, so a slow handler delays every waiting
                    // client. A handler exception also leaves the client with no reply.
                    var snapshot = _handler(request);
                    var json = JsonSerializer.Serialize(snapshot, PacketCodec.JsonOptions);
                    await writer.WriteLineAsync(json).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // 单次异常不影响后续监听，稍作等待后重试
                    try { await Task.Delay(120, ct).ConfigureAwait(false); } catch { break; }
                }
                finally
                {
                    // Every pipe instance is disposed on every exit path before the next one is
                    // created.
                    try { server?.Dispose(); } catch { }
                }
            }
        }

        public void Dispose()
        {
            try { _cts?.Cancel(); } catch { }
            // This waits at most 500 ms for the loop to exit, then disposes the token source
            // whether or not the loop has finished.
            try { _loopTask?.Wait(500); } catch { }
            _cts?.Dispose();
        }
    }

    public static class HostIpcClient
    {
        /// <summary>
        /// This overload covers requests that need only an action and an integer. All other fields
        /// keep their defaults.
        /// </summary>
        public static HostStatusSnapshot? SendCommand(string action, int intArg = 0, int timeoutMs = 450, string pipeName = HostIpcServer.PipeName)
            => SendCommand(new IpcCommandRequest { Action = action, IntArg = intArg }, timeoutMs, pipeName);

        /// <summary>
        /// 发送任意形状的 IPC 请求；所有字段一次传输，服务端按需解读。
        /// </summary>
        public static HostStatusSnapshot? SendCommand(
            IpcCommandRequest request,
            int timeoutMs = 450,
            string pipeName = HostIpcServer.PipeName)
        {
            try
            {
                // "." is the local machine, and the synchronous options match the blocking
                // Connect, WriteLine and ReadLine calls below.
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
                // If no pipe instance is free within timeoutMs (450 ms by default), Connect throws
                // and the method returns null.
                pipe.Connect(timeoutMs);
                using var writer = new StreamWriter(pipe, System.Text.Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, leaveOpen: true);

                var json = JsonSerializer.Serialize(request, PacketCodec.JsonOptions);
                writer.WriteLine(json);

                var respJson = reader.ReadLine();
                // An empty reply means the server failed partway through, and it is reported the
                // same way as a connection failure.
                if (string.IsNullOrWhiteSpace(respJson)) return null;
                return JsonSerializer.Deserialize<HostStatusSnapshot>(respJson, PacketCodec.JsonOptions);
            }
            catch
            {
                // Any failure in connecting, writing, reading or parsing becomes null, so callers
                // cannot tell these causes apart.
                return null;
            }
        }
    }
}
