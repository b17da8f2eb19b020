/*
 * The host's frame source. Displays come from the DXGI outputs attached to the desktop, with ids
 * 0..n-1 in enumeration order; when none can be listed (no device, this is not Windows) one
 * default 1920x1080 primary display stands in, so a session still negotiates. Frames of the active
 * display come from DXGI desktop duplication on a D3D11 device created on that display's adapter;
 * the same device is shared with the hardware encoders. A process running as LocalSystem (the
 * agent under the service) instead starts the --wgc-bridge helper in the active user's session
 * and asks it for frames over a named pipe (see WgcUserBridgeServer), and falls back to
 * duplication while the bridge is starting or on the secure desktop. Each frame is scaled to the
 * requested size: on the GPU into an NV12 texture through GpuNv12Converter, with the cursor drawn
 * in when it is not hidden, or on the CPU into BGRA bytes. Every failure is caught and kept as the
 * last failure code; the broken part is dropped and rebuilt on the next call.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CyviVia.Core.Capture;

public sealed class ScreenCaptureEngine : IDisposable
{
    private const int DxgiErrorWaitTimeout = unchecked((int)0x887A0027);
    private const int DxgiErrorAccessLost = unchecked((int)0x887A0026);
    private const int DxgiErrorNotFound = unchecked((int)0x887A0002);

    /// <summary>
    /// Guards all capture state. AcquireFrame holds it for up to its timeout, so display and
    /// cursor changes from other threads wait at most that long.
    /// </summary>
    private readonly object _gate = new();
    private List<DisplayInfoDto> _displays = new() { DefaultDisplay() };
    /// <summary>Display id → (adapter index, output index) of the DXGI output behind it.</summary>
    private Dictionary<int, (int Adapter, int Output)> _outputs = new();
    private int _activeId;
    private bool _hideCursor;
    private bool? _isLocalSystem;
    private bool _disposed;

    private volatile bool _failed;
    private volatile int _failCode;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private int _deviceAdapter = -1;
    private IDXGIOutputDuplication? _dup;
    /// <summary>Own copy of the desktop image, the source of the NV12 conversion.</summary>
    private ID3D11Texture2D? _frameTex;
    private ID3D11Texture2D? _staging;
    private GpuNv12Converter? _nv12;
    private CursorShapeCapturer? _cursor;

    private NamedPipeClientStream? _bridge;
    private Task? _bridgeConnect;
    private Task<bool>? _bridgeLaunch;
    private long _bridgeRetryTick;
    private byte[] _bridgeBuf = Array.Empty<byte>();

    /// <summary>The display list or the active display changed: (list, active id).</summary>
    public event Action<List<DisplayInfoDto>, int>? DisplaysChanged;

    /// <summary>"DXGI" (desktop duplication) or "WGC" (the user-session bridge).</summary>
    public string ActiveCaptureBackend { get; private set; } = "DXGI";
    public ID3D11Device? SharedD3DDevice => _device;
    public uint ActiveGpuVendorId { get; private set; }

    /// <summary>
    /// When true the cursor is left out of the video. The bridge takes this at start, so a change
    /// restarts it.
    /// </summary>
    public bool HideCursorInVideo
    {
        get => _hideCursor;
        set
        {
            lock (_gate)
            {
                if (_hideCursor == value) return;
                _hideCursor = value;
                StopBridge();
                _bridgeRetryTick = 0;
            }
        }
    }

    private static DisplayInfoDto DefaultDisplay() =>
        new() { Id = 0, Name = @"\\.\DISPLAY1", Left = 0, Top = 0, Width = 1920, Height = 1080, IsPrimary = true };

    public List<DisplayInfoDto> GetDisplays()
    {
        lock (_gate) return _displays;
    }

    public DisplayInfoDto GetActiveDisplay()
    {
        lock (_gate) return ActiveDisplayLocked();
    }

    private DisplayInfoDto ActiveDisplayLocked() => _displays.Find(d => d.Id == _activeId) ?? _displays[0];

    /// <summary>
    /// Lists the desktop outputs again. A changed list drops the current capture and raises
    /// DisplaysChanged; an active id that is gone falls back to the primary display.
    /// </summary>
    public List<DisplayInfoDto> RefreshDisplays()
    {
        var list = new List<DisplayInfoDto>();
        var outputs = new Dictionary<int, (int, int)>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            {
                using (adapter)
                {
                    for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    {
                        using (output)
                        {
                            var desc = output.Description;
                            if (!desc.AttachedToDesktop) continue;
                            var r = desc.DesktopCoordinates;
                            outputs[list.Count] = ((int)a, (int)o);
                            list.Add(new DisplayInfoDto
                            {
                                Id = list.Count, Name = desc.DeviceName, Left = r.Left, Top = r.Top,
                                Width = r.Right - r.Left, Height = r.Bottom - r.Top, IsPrimary = r.Left == 0 && r.Top == 0
                            });
                        }
                    }
                }
            }
        }
        catch (Exception ex) { Fail(ex.HResult); }
        if (list.Count == 0) list.Add(DefaultDisplay());

        bool changed;
        int activeId;
        lock (_gate)
        {
            changed = Signature(list) != Signature(_displays);
            _displays = list;
            _outputs = outputs;
            if (!list.Exists(d => d.Id == _activeId)) _activeId = (list.Find(d => d.IsPrimary) ?? list[0]).Id;
            activeId = _activeId;
            if (changed) ResetCapture();
        }
        if (changed) DisplaysChanged?.Invoke(list, activeId);
        return list;
    }

    private static string Signature(List<DisplayInfoDto> list) =>
        string.Join(";", list.Select(d => $"{d.Id},{d.Name},{d.Left},{d.Top},{d.Width},{d.Height},{d.IsPrimary}"));

    /// <summary>Switches capture to another listed display; unknown ids are ignored.</summary>
    public void SetActiveDisplay(int displayId)
    {
        List<DisplayInfoDto> list;
        lock (_gate)
        {
            if (displayId == _activeId || !_displays.Exists(d => d.Id == displayId)) return;
            _activeId = displayId;
            ResetCapture();
            list = _displays;
        }
        DisplaysChanged?.Invoke(list, displayId);
    }

    /// <summary>
    /// Output size for a source, keeping its aspect: the width is capped at maxWidth and both sides
    /// are even, as NV12 and the H.264/HEVC encoders need.
    /// </summary>
    public (int, int) ComputeOutputSize(int srcW, int srcH, int maxWidth)
    {
        int w = Math.Max(2, Math.Min(srcW, maxWidth) & ~1);
        int h = srcW > 0 ? (int)Math.Round((double)srcH * w / srcW) : srcH;
        return (w, Math.Max(2, h & ~1));
    }

    /// <summary>
    /// Makes sure the shared D3D11 device exists on the active display's adapter, with video
    /// support and multithread protection for the encoders. A device replaced for another adapter
    /// is not disposed here, since an encoder may still hold it.
    /// </summary>
    public bool EnsureDxgiDeviceReady()
    {
        lock (_gate)
        {
            int adapterIndex = _outputs.TryGetValue(_activeId, out var ix) ? ix.Adapter : 0;
            if (_device != null && _deviceAdapter == adapterIndex) return true;
            ReleaseDeviceResources();
            _nv12?.Dispose();
            _nv12 = null;
            _device = null;
            _context = null;
            try
            {
                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                factory.EnumAdapters1((uint)adapterIndex, out var adapter).CheckError();
                using (adapter)
                {
                    D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                        new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
                    using (var mt = device!.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
                    _device = device;
                    _context = context;
                    ActiveGpuVendorId = adapter.Description1.VendorId;
                }
                _deviceAdapter = adapterIndex;
                return true;
            }
            catch (Exception ex)
            {
                Fail(ex.HResult);
                return false;
            }
        }
    }

    /// <summary>
    /// The next frame of the active display scaled to outWidth x outHeight: an NV12 texture on
    /// SharedD3DDevice when wantGpuNv12 and the GPU path works, else BGRA bytes. Null when no new
    /// frame came within timeoutMs or capture failed; a failure is kept for HadGetResultFail and
    /// capture is rebuilt on the next call.
    /// </summary>
    public CapturedFrame? AcquireFrame(int outWidth, int outHeight, bool wantGpuNv12, int timeoutMs)
    {
        CapturedFrame? frame = null;
        bool lost = false;
        lock (_gate)
        {
            if (_disposed) return null;
            try
            {
                _isLocalSystem ??= DesktopSwitchHelper.IsRunningAsLocalSystem();
                if (!(_isLocalSystem == true && !DesktopSwitchHelper.IsCurrentlyOnSecureDesktop()
                      && TryAcquireFromBridge(outWidth, outHeight, wantGpuNv12, timeoutMs, out frame)))
                    frame = AcquireFromDuplication(outWidth, outHeight, wantGpuNv12, timeoutMs);
            }
            catch (Exception ex)
            {
                Fail(ex.HResult);
                // Lost or gone output: a mode change, a display plugged in or out, or a desktop switch.
                lost = ex.HResult is DxgiErrorAccessLost or DxgiErrorNotFound;
                ReleaseDeviceResources();
                // A removed or reset device can't be used again: the next call builds a new one (not disposed here, an encoder may hold it).
                try { if (_device?.DeviceRemovedReason.Failure == true) _device = null; } catch { }
                if (ex is IOException) StopBridge();
            }
        }
        // Outside _gate, as DisplaysChanged handlers may call back in; only a changed list raises it.
        if (lost) RefreshDisplays();
        // A failure returns at once; waiting out the timeout keeps the caller's loop from spinning.
        if (frame == null && _failed) Thread.Sleep(Math.Clamp(timeoutMs, 0, 1000));
        return frame;
    }

    /// <summary>True when the last capture attempt failed, with its HRESULT or error code.</summary>
    public bool HadGetResultFail(out int hresult)
    {
        hresult = _failCode;
        return _failed;
    }

    private void Fail(int code)
    {
        _failCode = code;
        _failed = true;
    }

    private CapturedFrame? AcquireFromDuplication(int outW, int outH, bool wantNv12, int timeoutMs)
    {
        if (!EnsureDxgiDeviceReady()) return null;
        ActiveCaptureBackend = "DXGI";
        var display = ActiveDisplayLocked();
        if (_dup == null)
        {
            // The lock, login and UAC screens live on the Winlogon desktop; duplication follows the input desktop.
            DesktopSwitchHelper.SwitchThreadToInputDesktop();
            var (a, o) = _outputs.TryGetValue(display.Id, out var ix) ? ix : (0, 0);
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            factory.EnumAdapters1((uint)a, out var adapter).CheckError();
            using (adapter)
            {
                adapter.EnumOutputs((uint)o, out var output).CheckError();
                using (output)
                using (var output1 = output.QueryInterface<IDXGIOutput1>())
                    _dup = output1.DuplicateOutput(_device);
            }
        }

        var hr = _dup.AcquireNextFrame((uint)Math.Max(0, timeoutMs), out _, out var resource);
        if (hr.Code == DxgiErrorWaitTimeout)
        {
            _failed = false;
            return null;
        }
        hr.CheckError();
        try
        {
            using (resource)
            using (var desktop = resource.QueryInterface<ID3D11Texture2D>())
            {
                var desc = desktop.Description;
                int srcW = (int)desc.Width, srcH = (int)desc.Height;
                EnsureTexture(ref _frameTex, desc, ResourceUsage.Default, BindFlags.ShaderResource, CpuAccessFlags.None);
                _context!.CopyResource(_frameTex!, desktop);
                _failed = false;
                return (wantNv12 ? ConvertToNv12(srcW, srcH, outW, outH, !_hideCursor, display) : null)
                    ?? ReadBgra(_frameTex!, desc, outW, outH);
            }
        }
        finally { _dup.ReleaseFrame(); }
    }

    /// <summary>
    /// Asks the user-session bridge for a frame. Returns false when the bridge is not usable yet
    /// (starting, or waiting to retry after a failure), so the caller falls back to duplication.
    /// </summary>
    private bool TryAcquireFromBridge(int outW, int outH, bool wantNv12, int timeoutMs, out CapturedFrame? frame)
    {
        frame = null;
        if (_bridge == null)
        {
            var exe = Environment.ProcessPath;
            if (Environment.TickCount64 < _bridgeRetryTick || string.IsNullOrEmpty(exe)) return false;
            var d = ActiveDisplayLocked();
            string pipeName = "CyviVia_Wgc_" + Guid.NewGuid().ToString("N");
            string args = $"--wgc-bridge {pipeName} {d.Left} {d.Top} {d.Width} {d.Height} {(_hideCursor ? 0 : 1)}";
            _bridge = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _bridgeConnect = _bridge.ConnectAsync(10000);
            // The helper runs until its pipe closes; TryRunInActiveUserProcess waits for it.
            _bridgeLaunch = Task.Factory.StartNew(() => DesktopSwitchHelper.TryRunInActiveUserProcess(exe, args, int.MaxValue),
                TaskCreationOptions.LongRunning);
        }
        if (!_bridgeConnect!.IsCompletedSuccessfully)
        {
            if (!_bridgeConnect.IsCompleted && !_bridgeLaunch!.IsCompleted) return false;
            Fail(_bridgeConnect.Exception?.InnerException?.HResult ?? unchecked((int)0x80004005));
            StopBridge();
            return false;
        }

        // Request: the wait in ms. Reply: width and height (0 = no new frame), then BGRA rows.
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, timeoutMs);
        _bridge.Write(header[..4]);
        _bridge.ReadExactly(header);
        int w = BinaryPrimitives.ReadInt32LittleEndian(header), h = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        ActiveCaptureBackend = "WGC";
        _failed = false;
        if (w <= 0 || h <= 0) return true;
        if (_bridgeBuf.Length != w * h * 4) _bridgeBuf = new byte[w * h * 4];
        _bridge.ReadExactly(_bridgeBuf);

        if (wantNv12 && EnsureDxgiDeviceReady())
        {
            var desc = new Texture2DDescription { Width = (uint)w, Height = (uint)h, Format = Format.B8G8R8A8_UNorm };
            EnsureTexture(ref _frameTex, desc, ResourceUsage.Default, BindFlags.ShaderResource, CpuAccessFlags.None);
            _context!.UpdateSubresource(_bridgeBuf, _frameTex!, 0, (uint)(w * 4), 0);
            // WGC already drew (or left out) the cursor as asked at the bridge's start.
            frame = ConvertToNv12(w, h, outW, outH, false, ActiveDisplayLocked());
        }
        frame ??= new CapturedFrame { Width = outW, Height = outH, BgraData = ScaleBgra(_bridgeBuf, w * 4, w, h, outW, outH) };
        return true;
    }

    /// <summary>_frameTex → NV12 ring texture, with the live cursor blended in when asked; null if the converter fails.</summary>
    private CapturedFrame? ConvertToNv12(int srcW, int srcH, int outW, int outH, bool drawCursor, DisplayInfoDto display)
    {
        _nv12 ??= new GpuNv12Converter(_device!, _context!);
        if (!_nv12.IsReady) return null;
        bool draw = false;
        int cx = 0, cy = 0, cw = 0, ch = 0;
        if (drawCursor)
        {
            _cursor ??= new CursorShapeCapturer();
            if (_cursor.TryGetLiveCursorBgra(out var c) && c.Visible && c.BgraPixels != null)
            {
                _nv12.UploadCursorBgra(c.BgraPixels, c.Width, c.Height, c.Hash);
                (draw, cx, cy, cw, ch) = (true, c.ScreenX - c.HotX - display.Left, c.ScreenY - c.HotY - display.Top, c.Width, c.Height);
            }
        }
        var nv12 = _nv12.Convert(_frameTex!, srcW, srcH, outW, outH, draw, cx, cy, cw, ch);
        return nv12 == null ? null : new CapturedFrame { Width = outW, Height = outH, GpuNv12Texture = nv12 };
    }

    private CapturedFrame ReadBgra(ID3D11Texture2D source, Texture2DDescription desc, int outW, int outH)
    {
        EnsureTexture(ref _staging, desc, ResourceUsage.Staging, BindFlags.None, CpuAccessFlags.Read);
        _context!.CopyResource(_staging!, source);
        var map = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            return new CapturedFrame
            {
                Width = outW, Height = outH,
                BgraData = ScaleBgra(map.DataPointer, (int)map.RowPitch, (int)desc.Width, (int)desc.Height, outW, outH)
            };
        }
        finally { _context.Unmap(_staging!, 0); }
    }

    private static unsafe byte[] ScaleBgra(byte[] src, int pitch, int srcW, int srcH, int outW, int outH)
    {
        fixed (byte* p = src) return ScaleBgra((IntPtr)p, pitch, srcW, srcH, outW, outH);
    }

    /// <summary>Nearest-neighbour scale of BGRA rows into a tightly packed outW x outH buffer.</summary>
    private static unsafe byte[] ScaleBgra(IntPtr src, int pitch, int srcW, int srcH, int outW, int outH)
    {
        var dst = new byte[outW * outH * 4];
        fixed (byte* d = dst)
        {
            for (int y = 0; y < outH; y++)
            {
                uint* srow = (uint*)((byte*)src + (y * (long)srcH / outH) * pitch);
                uint* drow = (uint*)(d + (long)y * outW * 4);
                for (int x = 0; x < outW; x++) drow[x] = srow[x * (long)srcW / outW];
            }
        }
        return dst;
    }

    private void EnsureTexture(ref ID3D11Texture2D? tex, Texture2DDescription like, ResourceUsage usage, BindFlags bind, CpuAccessFlags cpu)
    {
        if (tex != null)
        {
            var cur = tex.Description;
            if (cur.Width == like.Width && cur.Height == like.Height && cur.Format == like.Format) return;
            tex.Dispose();
        }
        tex = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = like.Width, Height = like.Height, MipLevels = 1, ArraySize = 1, Format = like.Format,
            SampleDescription = new SampleDescription(1, 0), Usage = usage, BindFlags = bind, CPUAccessFlags = cpu,
        });
    }

    private void StopBridge()
    {
        try { _bridge?.Dispose(); } catch { }
        _bridge = null;
        _bridgeConnect = null;
        _bridgeLaunch = null;
        _bridgeRetryTick = Environment.TickCount64 + 2000;
    }

    /// <summary>Drops the duplication, the bridge and the per-size textures; the next frame rebuilds them.</summary>
    private void ResetCapture()
    {
        StopBridge();
        ReleaseDeviceResources();
    }

    private void ReleaseDeviceResources()
    {
        try { _dup?.Dispose(); } catch { }
        _dup = null;
        _frameTex?.Dispose();
        _frameTex = null;
        _staging?.Dispose();
        _staging = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            ResetCapture();
            _nv12?.Dispose();
            _cursor?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
            _nv12 = null;
            _cursor = null;
            _context = null;
            _device = null;
        }
    }
}
