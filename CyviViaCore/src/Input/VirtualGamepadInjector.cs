/*
 * Turns gamepad packets into input on this machine, preferably through a ViGEmBus virtual Xbox 360
 * controller. HandleGamepadPacket decodes a big-endian packet and, under one lock, tries to create
 * the controller on the first packet. If that succeeds, buttons, triggers and sticks go into a
 * single submitted report; if it fails, key and mouse packets go to Win32InputInjector until
 * Dispose. Rumble reported by the driver passes through EmitRumbleFeedback, which throttles
 * repeats before raising RumbleFeedbackReceived. Dispose tears the controller down and clears the
 * attempt flag, so the next packet tries again.
 */
using System.Buffers.Binary;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace CyviVia.Core.Input
{
    /// <summary>
    /// 手柄注入 — 基于 Nefarius ViGEmBus 实现真实的 Xbox 360 虚拟手柄。本地计算机会将其识别为标准 Xbox 360 Controller 游戏手柄的完整输入输出。
    /// </summary>
    public sealed class VirtualGamepadInjector : IDisposable
    {
        /// <summary>
        /// Receives all key and mouse packets in fallback mode, and also the right-stick mouse
        /// movement while the virtual pad is active.
        /// </summary>
        private readonly Win32InputInjector _fallbackInput;
        private readonly Action<string> _log;

        private ViGEmClient? _client;
        private IXbox360Controller? _xbox;
        /// <summary>
        /// Makes controller creation a single attempt: after a failure every packet goes to the
        /// fallback until Dispose clears this flag.
        /// </summary>
        private bool _initAttempted;
        private bool _usingViGEm;
        /// <summary>
        /// Guards controller creation, teardown and the fallback key state; EmitRumbleFeedback and
        /// its rumble fields are not under it.
        /// </summary>
        private readonly object _sync = new();

        /// <summary>
        /// The last forwarded motor strengths, and the tick-count time they were forwarded, which
        /// EmitRumbleFeedback compares against.
        /// </summary>
        private byte _lastRumbleLarge;
        private byte _lastRumbleSmall;
        private long _lastRumbleSentMs;

        /// <summary>
        /// The last pressed state of each emulated key or mouse button, so down and up are sent
        /// only on transitions and never repeated per packet.
        /// </summary>
        private bool _fbW, _fbA, _fbS, _fbD, _fbSpace;
        private bool _fbLClick, _fbRClick;

        /// <summary>
        /// 是否成功连接到系统的 ViGEmBus 虚拟驱动。
        /// </summary>
        public bool IsVirtualControllerConnected => _usingViGEm && _xbox != null;

        public VirtualGamepadInjector(Win32InputInjector fallbackInput, Action<string> log)
        {
            _fallbackInput = fallbackInput;
            _log = log;
        }

        /// <summary>
        /// 探测系统是否已经安装了 ViGEmBus 虚拟手柄驱动（能否创建 ViGEmClient）。
        /// </summary>
        public static bool IsViGEmBusAvailable()
        {
            try
            {
                // Creates a client and disposes it at once; any exception counts as the driver
                // being unavailable.
                using var client = new ViGEmClient();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 处理手柄数据包并映射至虚拟 Xbox 手柄（驱动不可用时回退为键鼠映射）。
        /// </summary>
        public void HandleGamepadPacket(ReadOnlySpan<byte> payload)
        {
            // Packets shorter than 14 bytes are dropped. Bytes 0-1 hold a big-endian button mask,
            // bytes 2 and 3 the left and right triggers, bytes 4-11 four signed big-endian axes in
            // the order LX, LY, RX, RY, and byte 12 a flag byte.
            if (payload.Length < 14) return;

            ushort buttons = BinaryPrimitives.ReadUInt16BigEndian(payload[0..2]);
            byte l2 = payload[2];
            byte r2 = payload[3];
            short lx = BinaryPrimitives.ReadInt16BigEndian(payload[4..6]);
            short ly = BinaryPrimitives.ReadInt16BigEndian(payload[6..8]);
            short rx = BinaryPrimitives.ReadInt16BigEndian(payload[8..10]);
            short ry = BinaryPrimitives.ReadInt16BigEndian(payload[10..12]);
            byte flags = payload.Length >= 13 ? payload[12] : (byte)0;
            // Bit 0 of the flag byte takes the right stick off the virtual pad: its axes are sent
            // as zero and the stick drives the mouse instead.
            bool rightActive = (flags & 0x01) != 0;

            lock (_sync)
            {
                EnsureInitializedLocked();

                if (_usingViGEm && _xbox != null)
                {
                    // Mask bits map one-to-one, from 0x0001 for A to 0x4000 for d-pad Right; bit
                    // 0x8000 is not read.
                    _xbox.SetButtonState(Xbox360Button.A, (buttons & 0x0001) != 0);
                    _xbox.SetButtonState(Xbox360Button.B, (buttons & 0x0002) != 0);
                    _xbox.SetButtonState(Xbox360Button.X, (buttons & 0x0004) != 0);
                    _xbox.SetButtonState(Xbox360Button.Y, (buttons & 0x0008) != 0);
                    _xbox.SetButtonState(Xbox360Button.LeftShoulder, (buttons & 0x0010) != 0);
                    _xbox.SetButtonState(Xbox360Button.RightShoulder, (buttons & 0x0020) != 0);
                    _xbox.SetButtonState(Xbox360Button.Back, (buttons & 0x0040) != 0);
                    _xbox.SetButtonState(Xbox360Button.Start, (buttons & 0x0080) != 0);
                    _xbox.SetButtonState(Xbox360Button.Guide, (buttons & 0x0100) != 0);
                    _xbox.SetButtonState(Xbox360Button.LeftThumb, (buttons & 0x0200) != 0);
                    _xbox.SetButtonState(Xbox360Button.RightThumb, (buttons & 0x0400) != 0);
                    _xbox.SetButtonState(Xbox360Button.Up, (buttons & 0x0800) != 0);
                    _xbox.SetButtonState(Xbox360Button.Down, (buttons & 0x1000) != 0);
                    _xbox.SetButtonState(Xbox360Button.Left, (buttons & 0x2000) != 0);
                    _xbox.SetButtonState(Xbox360Button.Right, (buttons & 0x4000) != 0);

                    _xbox.SetSliderValue(Xbox360Slider.LeftTrigger, l2);
                    _xbox.SetSliderValue(Xbox360Slider.RightTrigger, r2);
                    _xbox.SetAxisValue(Xbox360Axis.LeftThumbX, lx);
                    _xbox.SetAxisValue(Xbox360Axis.LeftThumbY, ly);
                    _xbox.SetAxisValue(Xbox360Axis.RightThumbX, rightActive ? (short)0 : rx);
                    _xbox.SetAxisValue(Xbox360Axis.RightThumbY, rightActive ? (short)0 : ry);

                    // Because AutoSubmitReport is off, the setters above only stage values, and
                    // this one call sends the whole packet's state as a single report.
                    _xbox.SubmitReport();

                    // 手柄以右摇杆模拟鼠标查阅 (3D 视角拖动)
                    if (rightActive) InjectRightStickMouseLook(rx, ry);
                }
                else
                {
                    ApplyKeyboardFallback(buttons, l2, r2, lx, ly, rx, ry);
                }
            }
        }

        private void InjectRightStickMouseLook(short rx, short ry)
        {
            // Uses 1800 stick units per pixel with Y inverted, so rx 18000 and ry 9000 give dx 10
            // and dy -5; a stick near centre rounds to 0 on both axes and sends nothing.
            int dx = (int)Math.Round(rx / 1800.0);
            int dy = (int)Math.Round(-ry / 1800.0);
            if (dx != 0 || dy != 0)
            {
                // Builds a 16-byte mouse packet with the type byte at 0 and the deltas at bytes
                // 12-15, handed to the fallback injector with a fixed 1920x1080 display
                // description.
                var mouse = new byte[16];
                mouse[0] = (byte)Protocol.MouseAction.MouseMove;
                BinaryPrimitives.WriteInt16BigEndian(mouse.AsSpan(12, 2), (short)Math.Clamp(dx, -200, 200));
                BinaryPrimitives.WriteInt16BigEndian(mouse.AsSpan(14, 2), (short)Math.Clamp(dy, -200, 200));
                _fallbackInput.HandleMousePacket(mouse, new Protocol.DisplayInfoDto { Width = 1920, Height = 1080 });
            }
        }

        private void ApplyKeyboardFallback(ushort buttons, byte l2, byte r2, short lx, short ly, short rx, short ry)
        {
            // A left stick beyond ±10000 acts as WASD, with positive Y meaning W; values inside
            // that band release the keys.
            SendVkOnChange(ref _fbW, ly > 10000, 0x57);  // 'W'
            SendVkOnChange(ref _fbS, ly < -10000, 0x53); // 'S'
            SendVkOnChange(ref _fbA, lx < -10000, 0x41); // 'A'
            SendVkOnChange(ref _fbD, lx > 10000, 0x44);  // 'D'

            // 空格跳跃 (A 键)
            SendVkOnChange(ref _fbSpace, (buttons & 0x0001) != 0, 0x20); // VK_SPACE

            // 扳机开火瞄准模拟鼠标点击
            bool wantL = r2 > 80;
            // A right trigger above 80 holds the left mouse button and a left trigger above 80
            // holds the right one; byte 0 carries the press or release code and byte 1 names the
            // button.
            if (_fbLClick != wantL)
            {
                _fbLClick = wantL;
                var mouse = new byte[16];
                mouse[0] = (byte)(wantL ? Protocol.MouseAction.MouseDown : Protocol.MouseAction.MouseUp);
                mouse[1] = (byte)Protocol.MouseButtonCode.Left;
                BinaryPrimitives.WriteSingleBigEndian(mouse.AsSpan(4, 4), -1f); // 不定位，在当前指针处点击
                BinaryPrimitives.WriteSingleBigEndian(mouse.AsSpan(8, 4), -1f);
                _fallbackInput.HandleMousePacket(mouse, new Protocol.DisplayInfoDto { Width = 1920, Height = 1080 });
            }

            bool wantR = l2 > 80;
            if (_fbRClick != wantR)
            {
                _fbRClick = wantR;
                var mouse = new byte[16];
                mouse[0] = (byte)(wantR ? Protocol.MouseAction.MouseDown : Protocol.MouseAction.MouseUp);
                mouse[1] = (byte)Protocol.MouseButtonCode.Right;
                BinaryPrimitives.WriteSingleBigEndian(mouse.AsSpan(4, 4), -1f); // 不定位，在当前指针处点击
                BinaryPrimitives.WriteSingleBigEndian(mouse.AsSpan(8, 4), -1f);
                _fallbackInput.HandleMousePacket(mouse, new Protocol.DisplayInfoDto { Width = 1920, Height = 1080 });
            }

            // In fallback mode the right stick always moves the mouse, whatever the flag bit says.
            InjectRightStickMouseLook(rx, ry);
        }

        private void EnsureInitializedLocked()
        {
            if (_initAttempted) return;
            // Set before trying, so a failing driver is not retried on every packet.
            _initAttempted = true;

            try
            {
                _client = new ViGEmClient();
                _xbox = _client.CreateXbox360Controller();
                // Reports are sent by hand from HandleGamepadPacket, one per packet.
                _xbox.AutoSubmitReport = false;
                _xbox.FeedbackReceived += OnXboxFeedbackReceived;
                _xbox.Connect();
                _usingViGEm = true;
                _log($"[{DateTime.Now:HH:mm:ss}] 虚拟 Xbox 360 手柄已接入 Windows (ViGEmBus)，支持游戏操控与双马达震动回传！");
            }
            catch (Exception ex)
            {
                _usingViGEm = false;
                _log($"[{DateTime.Now:HH:mm:ss}] 未检测到 ViGEmBus 驱动，手柄自动切换为键鼠映射模式 ({ex.Message})");
                // Releases whatever was created before the failure and leaves _usingViGEm false,
                // so packets take the fallback path.
                CleanupViGEmLocked();
            }
        }

        private void OnXboxFeedbackReceived(object? sender, Xbox360FeedbackReceivedEventArgs e)
        {
            EmitRumbleFeedback(e.LargeMotor, e.SmallMotor);
        }

        /// <summary>
        /// Raised with the large and small motor strengths after EmitRumbleFeedback has filtered
        /// them; exceptions from handlers are swallowed.
        /// </summary>
        public event Action<byte, byte>? RumbleFeedbackReceived;

        /// <summary>
        /// 发射手柄震动反馈。重复的非零强度不再转发，重复的零值最多每 150ms 转发一次，30ms 内的微小变化被滤掉。
        /// </summary>
        public void EmitRumbleFeedback(byte largeMotor, byte smallMotor)
        {
            long now = Environment.TickCount64;
            bool isZero = (largeMotor == 0 && smallMotor == 0);

            // 1. 电机强度完全没有变化：非零直接不发；零值距离上一次发送不足 150ms 不发。
            if (largeMotor == _lastRumbleLarge && smallMotor == _lastRumbleSmall)
            {
                // With (100, 100) last sent at tick 1000, another (100, 100) is dropped at any
                // time; a repeated (0, 0) last sent at 1000 is dropped at tick 1100 but goes out
                // at 1160.
                if (!isZero || (now - _lastRumbleSentMs < 150))
                {
                    return;
                }
            }

            // 2. 防抖滤波：30ms 内的微小变化 (diff < 16) 不发。
            if (!isZero && (now - _lastRumbleSentMs < 30) &&
                Math.Abs(largeMotor - _lastRumbleLarge) < 16 &&
                Math.Abs(smallMotor - _lastRumbleSmall) < 16)
            {
                return;
            }

            // State is updated only when an event is actually raised, so every comparison is
            // against the last forwarded values; (110, 105) at tick 1020 after (100, 100) at 1000
            // differs by less than 16 within 30 ms and is dropped.
            _lastRumbleLarge = largeMotor;
            _lastRumbleSmall = smallMotor;
            _lastRumbleSentMs = now;

            try
            {
                RumbleFeedbackReceived?.Invoke(largeMotor, smallMotor);
            }
            catch { /* 防护非关键路径异常 */ }
        }

        private void CleanupViGEmLocked()
        {
            if (_xbox != null)
            {
                // The handler is detached before Disconnect, and each teardown step ignores its
                // own failure so the remaining steps still run.
                try { _xbox.FeedbackReceived -= OnXboxFeedbackReceived; } catch { /* 清理非关键异常 */ }
            }
            try { _xbox?.Disconnect(); } catch { /* 清理非关键异常 */ }
            _xbox = null;

            try { _client?.Dispose(); } catch { /* 清理非关键异常 */ }
            _client = null;

            // Makes IsVirtualControllerConnected read false and sends later packets down the
            // fallback path.
            _usingViGEm = false;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                CleanupViGEmLocked();
                _initAttempted = false; // 允许下次收到手柄数据时重新初始化
            }
        }

        private void SendVkOnChange(ref bool state, bool want, ushort vk)
        {
            // Edge-triggered: nothing is sent while the wanted state matches the stored one.
            if (state == want) return;
            state = want;

            var payload = new byte[8];
            payload[0] = (byte)(want ? Protocol.KeyAction.Down : Protocol.KeyAction.Up);
            // The virtual-key code goes big-endian into bytes 2-3 of the 8-byte key packet; byte 1
            // and bytes 4-7 stay zero.
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2, 2), vk);
            _fallbackInput.HandleKeyPacket(payload);
        }
    }
}
