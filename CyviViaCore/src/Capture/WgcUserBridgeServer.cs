/*
 * The --wgc-bridge helper: ScreenCaptureEngine, running as LocalSystem, starts this executable in
 * the active user's session, where Windows.Graphics.Capture works. Arguments:
 *   --wgc-bridge <pipe name> <display left> <top> <width> <height> <cursor 1|0>
 * It serves one named pipe that the engine connects to. Per request (a little-endian int32 wait
 * in ms) it answers with the newest captured frame: int32 width, int32 height, then tightly packed
 * BGRA rows, or 0,0 when no frame came within the wait. It exits when the pipe closes.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace CyviVia.Core.Capture;

/// <summary>
/// Runs as a one-connection pipe server that captures one monitor with Windows.Graphics.Capture and
/// answers each wait request with the newest frame, copied from the GPU into a tightly packed BGRA
/// array.
/// </summary>
public static class WgcUserBridgeServer
{
    /// <summary>
    /// Wraps a DXGI device as the WinRT IDirect3DDevice that the capture frame pool needs.
    /// </summary>
    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Interface IDs handed to QueryInterface and CreateForMonitor in the helpers below.
    /// </summary>
    private static readonly Guid IidCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IidGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IidDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>
    /// Returns 2 when no client connects within 10 s, 0 when the pipe ends, and 1 for any other
    /// failure, including missing or non-numeric arguments.
    /// </summary>
    public static int RunMain(string[] args)
    {
        try
        {
            // args[0] is the mode switch, so the values start at index 1.
            string pipeName = args[1];
            int left = int.Parse(args[2]), top = int.Parse(args[3]), width = int.Parse(args[4]), height = int.Parse(args[5]);
            bool showCursor = args[6] == "1";
            // The engine's rectangle is in physical pixels; Main returns here before it sets DPI awareness.
            SetProcessDpiAwarenessContext(new IntPtr(-4));

            // At most one server instance, so only one engine connection is ever served.
            using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
            // The connection wait is capped at 10 s so an orphaned helper does not linger.
            if (!pipe.WaitForConnectionAsync().Wait(10000)) return 2;

            using var device = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport, FeatureLevel.Level_11_0);
            var context = device.ImmediateContext;
            var winrtDevice = CreateWinRtDevice(device);
            // The monitor is chosen by the rectangle's centre, falling back to the nearest monitor
            // when that point is off-screen; for example, left 1920, top 0 and 2560x1440 probe the
            // point (3200, 720).
            var item = CreateItemForMonitor(MonitorFromPoint(new POINT { X = left + width / 2, Y = top + height / 2 }, MONITOR_DEFAULTTONEAREST));
            // Starting size of the pool; it is replaced once a frame reports a different content
            // size.
            var size = item.Size;
            // Free-threaded, so FrameArrived fires on a worker thread; two buffers let one frame
            // be held while the next arrives.
            using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            using var session = pool.CreateCaptureSession(item);
            session.IsCursorCaptureEnabled = showCursor;
            using var arrived = new AutoResetEvent(false);
            // The handler only signals; frames are pulled on the request loop below.
            pool.FrameArrived += (_, _) => arrived.Set();
            session.StartCapture();

            // Created on the first frame and rebuilt only when the texture size changes; the
            // pixels array is resized with it.
            ID3D11Texture2D? staging = null;
            byte[] pixels = Array.Empty<byte>();
            var request = new byte[4];
            var header = new byte[8];
            while (true)
            {
                // Blocks until the next 4-byte request; EndOfStreamException here ends the helper
                // with 0 when the engine closes the pipe.
                pipe.ReadExactly(request);
                // A wait of 50 puts the deadline 50 ms ahead; 0 or a negative wait never blocks
                // and returns only what is already queued.
                long deadline = Environment.TickCount64 + BinaryPrimitives.ReadInt32LittleEndian(request);
                // Keep only the newest frame that arrives before the deadline.
                Direct3D11CaptureFrame? frame = null;
                while (true)
                {
                    var next = pool.TryGetNextFrame();
                    // Drains the queue, disposing each older frame, so only the latest is sent.
                    if (next != null) { frame?.Dispose(); frame = next; continue; }
                    int wait = (int)(deadline - Environment.TickCount64);
                    // Leaves as soon as a frame is held and the queue is empty; otherwise it
                    // sleeps on the event until the deadline. A stale signal only causes one more
                    // empty pass.
                    if (frame != null || wait <= 0 || !arrived.WaitOne(wait)) break;
                }
                if (frame == null)
                {
                    // An all-zero header tells the engine that no frame came within the wait.
                    Array.Clear(header);
                    pipe.Write(header);
                    continue;
                }

                using (frame)
                {
                    // The pool is rebuilt for later frames, while this frame is still copied at
                    // its own texture size.
                    if (frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height)
                    {
                        size = frame.ContentSize;
                        pool.Recreate(winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                    }
                    using var tex = GetTexture(frame.Surface);
                    var desc = tex.Description;
                    int w = (int)desc.Width, h = (int)desc.Height;
                    // A staging texture with CPU read access is needed because the capture texture
                    // cannot be mapped directly.
                    if (staging == null || staging.Description.Width != desc.Width || staging.Description.Height != desc.Height)
                    {
                        staging?.Dispose();
                        staging = device.CreateTexture2D(new Texture2DDescription
                        {
                            Width = desc.Width, Height = desc.Height, MipLevels = 1, ArraySize = 1, Format = desc.Format,
                            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
                        });
                        // Four bytes per pixel with no padding, matching the packed layout sent on
                        // the pipe.
                        pixels = new byte[w * h * 4];
                    }
                    context.CopyResource(staging, tex);
                    // Mapping waits for CopyResource to finish, so the bytes read below are
                    // complete.
                    var map = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                    try
                    {
                        // Copies row by row because RowPitch may exceed w*4; the padding at the
                        // end of each GPU row is skipped.
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(map.DataPointer + y * (nint)map.RowPitch, pixels, y * w * 4, w * 4);
                    }
                    finally { context.Unmap(staging, 0); }
                    // Header is width then height, little-endian, followed by exactly w*h*4 bytes.
                    BinaryPrimitives.WriteInt32LittleEndian(header, w);
                    BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), h);
                    pipe.Write(header);
                    pipe.Write(pixels);
                }
            }
        }
        catch (EndOfStreamException) { return 0; }
        catch (IOException) { return 0; }
        catch { return 1; }
    }

    private static IDirect3DDevice CreateWinRtDevice(ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var raw));
        // The finally releases the reference the native call returned, whether or not wrapping
        // succeeds.
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(raw); }
        finally { Marshal.Release(raw); }
    }

    /// <summary>IGraphicsCaptureItemInterop::CreateForMonitor (vtable slot 4) on the item's activation factory.</summary>
    private static unsafe GraphicsCaptureItem CreateItemForMonitor(IntPtr monitor)
    {
        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        Guid iidInterop = IidCaptureItemInterop, iidItem = IidGraphicsCaptureItem;
        // The activation factory is queried for the capture-item interop interface; its reference
        // is released in the outer finally.
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, ref iidInterop, out var interop));
        try
        {
            IntPtr result;
            // Reads the function pointer from the interop object's vtable and calls it with the
            // interop pointer as this, the monitor handle, the item IID and an out pointer.
            var createForMonitor = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, Guid*, IntPtr*, int>)(*(IntPtr**)interop)[4];
            Marshal.ThrowExceptionForHR(createForMonitor(interop, monitor, &iidItem, &result));
            try { return GraphicsCaptureItem.FromAbi(result); }
            finally { Marshal.Release(result); }
        }
        finally { Marshal.Release(interop); }
    }

    /// <summary>IDirect3DDxgiInterfaceAccess::GetInterface (vtable slot 3) for the frame's texture.</summary>
    private static unsafe ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        // The surface is turned into a native pointer so the DXGI access interface can be queried
        // from it.
        IntPtr abi = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            Guid iidAccess = IidDxgiInterfaceAccess, iidTex = typeof(ID3D11Texture2D).GUID;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(abi, ref iidAccess, out var access));
            try
            {
                IntPtr tex;
                var getInterface = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)(*(IntPtr**)access)[3];
                Marshal.ThrowExceptionForHR(getInterface(access, &iidTex, &tex));
                // The returned wrapper owns the reference GetInterface produced; the caller
                // disposes it with using.
                return new ID3D11Texture2D(tex);
            }
            finally { Marshal.Release(access); }
        }
        finally { MarshalInterface<IDirect3DSurface>.DisposeAbi(abi); }
    }
}
