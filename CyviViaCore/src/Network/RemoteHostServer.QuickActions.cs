using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyviVia.Core.Capture;
using CyviVia.Core.Input;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

public sealed partial class RemoteHostServer : IDisposable
{
    /// <summary>处理系统分享发起的快速传文件 / 剪贴板推送请求。</summary>
    private async Task HandleQuickFilePushAsync(PacketFrame firstPacket, IRemoteTransport transport, CancellationToken serverCt)
    {
        string? tempPath = null;
        try
        {
            try
            {
                var init = PacketCodec.DeserializeJson<QuickFilePushInitDto>(firstPacket.Payload);
                if (init == null)
                {
                    await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                        new QuickFilePushRespDto { Ok = false, ErrorCode = "INVALID_REQUEST", Message = "快速传文件请求格式无效" },
                        0u, serverCt).ConfigureAwait(false);
                    return;
                }

                var clientName = string.IsNullOrWhiteSpace(init.ClientName)
                    ? transport.RemoteEndpointDescription
                    : init.ClientName.Trim();
                var isLan = IsPrivateLanRemoteEndpoint(transport.TransportName, transport.RemoteEndpointDescription);
                var account = isLan ? "局域网免密" : init.AccountUsername ?? "-";

                if (!isLan)
                {
                    if (!_settings.IsAccountLoggedIn)
                    {
                        ConnectionAuditLogStore.RecordOneShot(clientName, "快传文件", transport.TransportName,
                            transport.RemoteEndpointDescription, account, "已拒绝(电脑未登录)", "", null);
                        await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                            new QuickFilePushRespDto { Ok = false, ErrorCode = "HOST_NOT_LOGGED_IN", Message = "电脑端尚未登录用户名，跨网快速传文件不可用" },
                            0u, serverCt).ConfigureAwait(false);
                        return;
                    }

                    if (!string.Equals((init.AccountUsername ?? "").Trim().ToLowerInvariant(), _settings.AccountKey, StringComparison.Ordinal))
                    {
                        ConnectionAuditLogStore.RecordOneShot(clientName, "快传文件", transport.TransportName,
                            transport.RemoteEndpointDescription, account, "已拒绝(用户名不一致)", "", null);
                        await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                            new QuickFilePushRespDto { Ok = false, ErrorCode = "ACCOUNT_MISMATCH", Message = "用户名不匹配，无权推送文件到此电脑" },
                            0u, serverCt).ConfigureAwait(false);
                        return;
                    }
                }

                if (_settings.RequirePin
                    && !string.IsNullOrWhiteSpace(_settings.Pin)
                    && !string.Equals((init.Pin ?? "").Trim(), _settings.Pin.Trim(), StringComparison.Ordinal))
                {
                    ConnectionAuditLogStore.RecordOneShot(clientName, "快传文件", transport.TransportName,
                        transport.RemoteEndpointDescription, account, "已拒绝(安全密码错误)", "", null);
                    await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                        new QuickFilePushRespDto { Ok = false, ErrorCode = "PIN_REQUIRED", Message = "该电脑开启了连接安全密码验证，请输入 6 位安全密码" },
                        0u, serverCt).ConfigureAwait(false);
                    return;
                }

                if ((init.Action ?? "file").Trim().ToLowerInvariant() == "clipboard")
                {
                    if (!_settings.AllowClipboardSync)
                    {
                        await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                            new QuickFilePushRespDto { Ok = false, ErrorCode = "CLIPBOARD_DISABLED", Message = "电脑端已关闭剪贴板同步权限" },
                            0u, serverCt).ConfigureAwait(false);
                        return;
                    }

                    var text = init.TextContent ?? string.Empty;
                    if (text.Length > 262144)
                        text = text.Substring(0, 262144);

                    SetWindowsClipboardText(text);
                    EmitLog($"已通过系统分享接收剪贴板文本 ({clientName}, {text.Length} 字)");
                    ConnectionAuditLogStore.RecordOneShot(clientName, "快传剪贴板", transport.TransportName,
                        transport.RemoteEndpointDescription, account, "已完成", $"{text.Length} 字", null);
                    await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                        new QuickFilePushRespDto { Ok = true, Message = $"已复制到电脑剪贴板 ({text.Length} 字)" },
                        0u, serverCt).ConfigureAwait(false);
                    return;
                }

                if (init.FileSize < 0L || init.FileSize > 2L * 1024 * 1024 * 1024)
                {
                    await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                        new QuickFilePushRespDto { Ok = false, ErrorCode = "INVALID_SIZE", Message = "文件大小超出单次秒传限制 (最大 2GB)" },
                        0u, serverCt).ConfigureAwait(false);
                    return;
                }

                var rawName = Path.GetFileName((init.FileName ?? string.Empty).Replace('\\', '/').Trim());
                var invalidChars = Path.GetInvalidFileNameChars();
                var sb = new StringBuilder(rawName.Length);
                foreach (var ch in rawName)
                    sb.Append(Array.IndexOf(invalidChars, ch) >= 0 ? '_' : ch);

                var fileName = sb.ToString().Trim();
                if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                    fileName = $"shared_{DateTime.Now:yyyyMMdd_HHmmss}.bin";

                var folder = !string.IsNullOrWhiteSpace(_settings.FileTransferDirectory)
                    ? _settings.FileTransferDirectory.Trim()
                    : FileTransferEngine.DefaultReceiveFolder;
                Directory.CreateDirectory(folder);

                var savePath = Path.Combine(folder, fileName);
                if (File.Exists(savePath))
                {
                    var baseName = Path.GetFileNameWithoutExtension(fileName);
                    var ext = Path.GetExtension(fileName);
                    var n = 1;
                    while (File.Exists(savePath) && n < 10000)
                        savePath = Path.Combine(folder, $"{baseName} ({n++}){ext}");
                }

                tempPath = savePath + $".cyvivia.{Guid.NewGuid():N}.part";

                await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                    new QuickFilePushRespDto { Ok = true, Message = "READY", SavedPath = savePath },
                    0u, serverCt).ConfigureAwait(false);

                long received = 0L;
                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    while (received < init.FileSize)
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                        cts.CancelAfter(TimeSpan.FromSeconds(30));

                        var packet = await PacketCodec.ReadPacketAsync(transport.Stream, cts.Token).ConfigureAwait(false);
                        if (!packet.HasValue || packet.Value.Type != PacketType.QuickFilePush)
                            throw new IOException("客户端中断了文件推送");

                        if (packet.Value.Payload.Length == 0)
                            break;

                        var take = (int)Math.Min(init.FileSize - received, packet.Value.Payload.Length);
                        await fs.WriteAsync(packet.Value.Payload.AsMemory(0, take), serverCt).ConfigureAwait(false);
                        received += take;
                    }

                    await fs.FlushAsync(serverCt).ConfigureAwait(false);
                }

                if (received != init.FileSize)
                {
                    try
                    {
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch { }

                    ConnectionAuditLogStore.RecordOneShot(clientName, "快传文件", transport.TransportName,
                        transport.RemoteEndpointDescription, account, "传输中断", fileName, null);
                    await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                        new QuickFilePushRespDto { Ok = false, ErrorCode = "INCOMPLETE", Message = $"文件接收不完整 ({received}/{init.FileSize} 字节)" },
                        0u, serverCt).ConfigureAwait(false);
                    return;
                }

                File.Move(tempPath, savePath, true);
                tempPath = null;

                var sizeText = received < 1048576L
                    ? $"{Math.Max(1L, received / 1024L)} KB"
                    : $"{received / 1048576.0:F1} MB";

                EmitLog($"收到系统分享秒传文件 ({clientName}): {Path.GetFileName(savePath)} ({sizeText}) -> {savePath}");
                ConnectionAuditLogStore.RecordOneShot(clientName, "快传文件", transport.TransportName,
                    transport.RemoteEndpointDescription, account, "已完成", Path.GetFileName(savePath) + " (" + sizeText + ")", null);
                await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                    new QuickFilePushRespDto { Ok = true, Message = "已保存至 " + savePath, SavedPath = savePath },
                    0u, serverCt).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                EmitLog("快速传文件异常: " + ex.Message);
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempPath) && File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch { }

                try
                {
                    await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickFilePushResponse,
                        new QuickFilePushRespDto { Ok = false, ErrorCode = "TRANSFER_FAILED", Message = "保存文件失败: " + ex.Message },
                        0u, serverCt).ConfigureAwait(false);
                }
                catch { }
            }
        }
        finally
        {
            await transport.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 远程电源操作（不建立会话）：与快速传文件同样的准入（跨网须已登录且用户名一致，开启安全密码时须带对密码）；
    /// SHUTDOWN_PC 按 DelaySeconds (0-60) 延时关机。应答为 QuickPower 包里的 QuickPowerResponseDto。
    /// </summary>
    private async Task HandleQuickPowerPacketAsync(IRemoteTransport transport, PacketFrame firstPacket, CancellationToken serverCt)
    {
        try
        {
            QuickPowerResponseDto resp;
            var req = PacketCodec.DeserializeJson<QuickPowerRequestDto>(firstPacket.Payload);
            if (req == null)
            {
                resp = new QuickPowerResponseDto { Ok = false, ErrorCode = "INVALID_REQUEST", Message = "远程电源请求格式无效" };
            }
            else
            {
                var clientName = string.IsNullOrWhiteSpace(req.ClientName) ? transport.RemoteEndpointDescription : req.ClientName.Trim();
                var isLan = IsPrivateLanRemoteEndpoint(transport.TransportName, transport.RemoteEndpointDescription);
                var account = isLan ? "局域网免密" : req.AccountUsername ?? "-";
                string? refusal =
                    !isLan && !_settings.IsAccountLoggedIn ? "HOST_NOT_LOGGED_IN"
                    : !isLan && !string.Equals((req.AccountUsername ?? "").Trim().ToLowerInvariant(), _settings.AccountKey, StringComparison.Ordinal) ? "ACCOUNT_MISMATCH"
                    : _settings.RequirePin && !string.IsNullOrWhiteSpace(_settings.Pin)
                      && !string.Equals((req.Pin ?? "").Trim(), _settings.Pin.Trim(), StringComparison.Ordinal) ? "PIN_REQUIRED"
                    : !string.Equals(req.Action, "SHUTDOWN_PC", StringComparison.OrdinalIgnoreCase) ? "UNSUPPORTED_ACTION"
                    : null;

                if (refusal != null)
                {
                    resp = new QuickPowerResponseDto
                    {
                        Ok = false,
                        ErrorCode = refusal,
                        Message = refusal switch
                        {
                            "HOST_NOT_LOGGED_IN" => "电脑端尚未登录用户名，跨网远程关机不可用",
                            "ACCOUNT_MISMATCH" => "用户名不匹配，无权操作此电脑",
                            "PIN_REQUIRED" => "该电脑开启了连接安全密码验证，请输入 6 位安全密码",
                            _ => "不支持的电源操作: " + req.Action
                        }
                    };
                }
                else
                {
                    int delay = Math.Clamp(req.DelaySeconds, 0, 60);
                    bool ok = PowerControlHelper.ScheduleShutdown(delay, out var message);
                    resp = new QuickPowerResponseDto { Ok = ok, ErrorCode = ok ? null : "SHUTDOWN_FAILED", Message = message };
                }
                ConnectionAuditLogStore.RecordOneShot(clientName, "远程关机", transport.TransportName,
                    transport.RemoteEndpointDescription, account, resp.Ok ? "已执行" : $"已拒绝({resp.ErrorCode})", resp.Message ?? "", null);
                EmitLog($"远程电源请求 ({clientName}, {req.Action}): {(resp.Ok ? "已执行" : resp.ErrorCode)}");
            }

            await PacketCodec.WriteJsonAsync(transport.Stream, PacketType.QuickPower, resp, 0u, serverCt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            EmitLog("远程电源请求异常: " + ex.Message);
        }
        finally
        {
            await transport.DisposeAsync().ConfigureAwait(false);
        }
    }
}
