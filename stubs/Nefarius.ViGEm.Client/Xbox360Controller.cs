// Stand-in for Nefarius.ViGEm.Client (not served here): the Xbox 360 target and its report values,
// kept in memory. Without the bus nothing is plugged in and no feedback ever arrives.
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IXbox360Controller
    {
        bool AutoSubmitReport { get; set; }
        event Xbox360FeedbackReceivedEventHandler FeedbackReceived;
        void Connect();
        void Disconnect();
        void SetButtonState(Xbox360Button button, bool pressed);
        void SetSliderValue(Xbox360Slider slider, byte value);
        void SetAxisValue(Xbox360Axis axis, short value);
        void SubmitReport();
    }

    internal sealed class Xbox360Controller : IXbox360Controller
    {
        private bool _connected;
        private ushort _buttons;
        private readonly byte[] _sliders = new byte[2];
        private readonly short[] _axes = new short[4];

        public bool AutoSubmitReport { get; set; } = true;
        public event Xbox360FeedbackReceivedEventHandler? FeedbackReceived { add { } remove { } }

        public void Connect() => _connected = true;
        public void Disconnect() => _connected = false;

        public void SetButtonState(Xbox360Button button, bool pressed)
        {
            _buttons = pressed ? (ushort)(_buttons | (ushort)button) : (ushort)(_buttons & ~(ushort)button);
            if (AutoSubmitReport) SubmitReport();
        }

        public void SetSliderValue(Xbox360Slider slider, byte value)
        {
            _sliders[(int)slider] = value;
            if (AutoSubmitReport) SubmitReport();
        }

        public void SetAxisValue(Xbox360Axis axis, short value)
        {
            _axes[(int)axis] = value;
            if (AutoSubmitReport) SubmitReport();
        }

        public void SubmitReport()
        {
            if (!_connected) throw new InvalidOperationException("Target not connected.");
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    /// <summary>XUSB report button bits.</summary>
    [Flags]
    public enum Xbox360Button : ushort
    {
        Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008,
        Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080,
        LeftShoulder = 0x0100, RightShoulder = 0x0200, Guide = 0x0400,
        A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000,
    }

    public enum Xbox360Slider { LeftTrigger, RightTrigger }

    public enum Xbox360Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }

    public delegate void Xbox360FeedbackReceivedEventHandler(object? sender, Xbox360FeedbackReceivedEventArgs e);

    public sealed class Xbox360FeedbackReceivedEventArgs : EventArgs
    {
        public Xbox360FeedbackReceivedEventArgs(byte largeMotor, byte smallMotor)
        {
            LargeMotor = largeMotor;
            SmallMotor = smallMotor;
        }

        public byte LargeMotor { get; }
        public byte SmallMotor { get; }
    }
}
