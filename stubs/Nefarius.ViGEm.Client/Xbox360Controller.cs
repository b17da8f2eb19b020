// Stand-in for Nefarius.ViGEm.Client (not served here): the Xbox 360 target interface and its report
// values. Without the bus no client, and so no target, can be made.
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

    /// <summary>
    /// Carries only the two motor levels; the library's event arguments also carry an LED number.
    /// </summary>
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
