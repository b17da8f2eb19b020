namespace CyviVia.Core.Protocol;

/// <summary>Packet types carried in the PacketCodec header (one byte). Values are fixed once here; host, client and relay share them.</summary>
public enum PacketType : byte
{
    // 握手 / 控制
    Hello = 0x01,
    HelloAck = 0x02,
    AuthResponse = 0x03,
    Disconnect = 0x04,
    Ping = 0x05,
    Pong = 0x06,
    NetRttReport = 0x07,
    StreamConfig = 0x08,
    RequestKeyframe = 0x09,
    VideoFlowReset = 0x0A,
    AdaptiveBitrateReport = 0x0B,
    HostNotice = 0x0C,

    // 媒体
    VideoFrame = 0x10,
    AudioFrame = 0x11,
    CursorShape = 0x12,
    DisplayList = 0x13,
    DisplaysChanged = 0x14,
    WallpaperThumb = 0x15,
    GamepadRumble = 0x16,

    // 输入
    InputMouse = 0x20,
    InputKey = 0x21,
    InputShortcut = 0x22,
    InputEvent = 0x23,
    ClipboardSync = 0x24,

    // 文件
    FileListReq = 0x30,
    FileListResp = 0x31,
    FileOffer = 0x32,
    FileAccept = 0x33,
    FileChunk = 0x34,
    FileComplete = 0x35,
    FileControl = 0x36,
    FileExpandDirReq = 0x37,
    FileExpandDirResp = 0x38,

    // 拖放
    DragDropTargetReq = 0x40,
    DragDropTargetResp = 0x41,
    DragOutProbeReq = 0x42,
    DragOutProbeResp = 0x43,

    // 快捷操作（不建立完整会话）
    QuickPower = 0x50,
    QuickFilePush = 0x51,
    QuickFilePushResponse = 0x52,

    // 信令 / 中继服务器
    RelayDial = 0x60,
    RelayP2pInit = 0x61,
    /// <summary>主机在线登记与 8 秒心跳（同一包型，服务器以同型应答）。</summary>
    CloudHello = 0x62,
    /// <summary>账号下在线主机列表（请求与应答同型）。</summary>
    DeviceList = 0x63,
}
