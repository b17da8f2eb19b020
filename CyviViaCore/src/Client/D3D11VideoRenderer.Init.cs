/*
 * Start-up half of D3D11VideoRenderer: creates the device the decoder shares, the swap chain on
 * the panel window, the shaders and the sampler. Also reads compiled shader blobs.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CyviVia.Core.Client;

public sealed partial class D3D11VideoRenderer
{
    /// <summary>
    /// Binds the renderer to the window. The device has video support and multithread protection,
    /// because the decoder hands it to its MFT and decodes on another thread. Returns false (and
    /// leaves IsReady false) when any step fails.
    /// </summary>
    public bool Initialize(nint hwnd, int width, int height)
    {
        lock (_renderLock)
        {
            if (_disposed) return false;
            ReleaseAllLocked();
            _hwnd = hwnd;
            _surfaceW = Math.Max(64, width);
            _surfaceH = Math.Max(64, height);
            try
            {
                var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
                D3D11.D3D11CreateDevice(null, DriverType.Hardware,
                    DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                    levels, out _device, out _, out _context).CheckError();
                using (var mt = _device!.QueryInterface<ID3D11Multithread>())
                    mt.SetMultithreadProtected(true);

                // Tearing needs DXGI 1.5 and OS support; without it presents wait for vblank.
                try
                {
                    using IDXGIDevice1 dxgiDevice = _device.QueryInterface<IDXGIDevice1>();
                    using IDXGIAdapter adapter = dxgiDevice.GetAdapter();
                    using IDXGIFactory5 factory5 = adapter.GetParent<IDXGIFactory5>();
                    _allowTearing = factory5.PresentAllowTearing;
                }
                catch { _allowTearing = false; }

                _vs = _device.CreateVertexShader(CompileHlsl("VSMain", "vs_5_0"));
                _psNv12 = _device.CreatePixelShader(CompileHlsl("PSNv12", "ps_5_0"));
                _psBgra = _device.CreatePixelShader(CompileHlsl("PSBgra", "ps_5_0"));
                _sampler = _device.CreateSamplerState(new SamplerDescription
                {
                    Filter = Filter.MinMagMipLinear,
                    AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
                    ComparisonFunc = ComparisonFunction.Never, MinLOD = 0, MaxLOD = float.MaxValue,
                });

                RecreateSwapChainLocked();
                if (_swapChain == null) throw new InvalidOperationException("swap chain creation failed");
                ClearBlackLocked();
                return true;
            }
            catch (Exception ex)
            {
                PcClientDiagLogger.Error("Renderer", $"Initialize({width}x{height}) failed: {ex.Message}");
                ReleaseAllLocked();
                return false;
            }
        }
    }

    /// <summary>Copies an ID3DBlob's bytes; the converter's reader serves both classes.</summary>
    private static byte[] ReadBlobBytes(nint blob) => Capture.GpuNv12Converter.ReadBlobBytes(blob);
}
