namespace CyviVia.Core.Protocol;

/// <summary>Byte 0 of the 16-byte InputMouse payload.</summary>
public enum MouseAction : byte
{
    MouseMove = 0x02,
    MouseDown = 0x03,
    MouseUp = 0x04,
    MouseWheel = 0x05,
    MouseHWheel = 0x06,
    MouseMoveRelative = 0x07,
}

/// <summary>Byte 1 of the InputMouse payload.</summary>
public enum MouseButtonCode : byte
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 3,
}

/// <summary>Byte 0 of the 8-byte InputKey payload (Tap = down then up).</summary>
public enum KeyAction : byte
{
    Down = 1,
    Up = 2,
    Tap = 3,
}

/// <summary>Byte 0 of an InputEvent payload sent by mobile peers.</summary>
public enum InputEventType : byte
{
    // 其后为同布局的 8 字节键盘包 / 16 字节鼠标包 / 14 字节手柄包
    Key = 0x01,
    Mouse = 0x02,
    Gamepad = 0x03,
    SessionEnded = 0xFE,
}
