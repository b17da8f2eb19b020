using System.Buffers.Binary;
using CyviVia.Core.Input;
using Xunit;

namespace CyviVia.Tests;

public class VirtualGamepadInjectorTests
{
    private static byte[] Pad(ushort buttons = 0, short lx = 0, short ly = 0)
    {
        var p = new byte[14];
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(0, 2), buttons);
        BinaryPrimitives.WriteInt16BigEndian(p.AsSpan(4, 2), lx);
        BinaryPrimitives.WriteInt16BigEndian(p.AsSpan(6, 2), ly);
        return p;
    }

    [Fact]
    public void Rumble_DropsRepeatsAndSmallQuickChanges_ForwardsZeroAgainAfter150Ms()
    {
        using var pad = new VirtualGamepadInjector(new Win32InputInjector(), _ => { });
        var got = new List<(byte, byte)>();
        pad.RumbleFeedbackReceived += (l, s) => got.Add((l, s));

        pad.EmitRumbleFeedback(100, 100);
        pad.EmitRumbleFeedback(100, 100);   // same non-zero strength: never again
        pad.EmitRumbleFeedback(110, 105);   // < 16 apart within 30 ms
        pad.EmitRumbleFeedback(200, 0);     // a real change
        pad.EmitRumbleFeedback(0, 0);
        pad.EmitRumbleFeedback(0, 0);       // repeated stop within 150 ms
        Thread.Sleep(170);
        pad.EmitRumbleFeedback(0, 0);       // repeated stop after 150 ms

        Assert.Equal(new[] { ((byte)100, (byte)100), ((byte)200, (byte)0), ((byte)0, (byte)0), ((byte)0, (byte)0) }, got);
    }

    [Fact]
    public void WithoutBus_PacketsFallBackToKeysAndMouse_AndDisposeRetriesTheBus()
    {
        var input = new Win32InputInjector();
        var warnings = new List<string>();
        input.InputWarning += warnings.Add;
        var log = new List<string>();
        var pad = new VirtualGamepadInjector(input, log.Add);

        pad.HandleGamepadPacket(new byte[13]);   // too short: ignored before any bus attempt
        Assert.Empty(log);

        pad.HandleGamepadPacket(Pad());           // bus absent -> fallback; centred stick sends nothing
        Assert.False(pad.IsVirtualControllerConnected);
        Assert.Single(log);
        Assert.Empty(warnings);

        // Stick forward = W down reaches the Win32 injector, whose SendInput is refused here.
        pad.HandleGamepadPacket(Pad(ly: 20000));
        Assert.Single(warnings);

        pad.Dispose();
        pad.HandleGamepadPacket(Pad());
        Assert.Equal(2, log.Count);
    }
}
