// Stand-in for Nefarius.ViGEm.Client (not served here). The ViGEmBus virtual-gamepad bus is a device
// driver that this stand-in does not drive: like the real client on a machine without the bus, the
// constructor throws, so callers take their own fallback.
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client
{
    public sealed class ViGEmClient : IDisposable
    {
        public ViGEmClient()
        {
            throw new VigemBusNotFoundException();
        }

        public IXbox360Controller CreateXbox360Controller() => throw new VigemBusNotFoundException();

        public void Dispose() { }
    }
}

namespace Nefarius.ViGEm.Client.Exceptions
{
    public sealed class VigemBusNotFoundException : Exception
    {
        public VigemBusNotFoundException() : base("The ViGEm Bus Driver is not installed.") { }
    }
}
