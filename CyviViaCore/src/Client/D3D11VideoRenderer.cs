/*
 * Draws decoded remote-screen frames into a window with Direct3D 11. Each of the three public
 * Present methods takes one kind of frame: a GPU NV12 texture, CPU NV12 planes or a CPU BGRA
 * buffer. It copies the frame into a renderer-owned texture sized to the frame, then passes the
 * matching shader views to DrawShaderQuadLocked, which clears the back buffer, sets a letterboxed
 * viewport and draws one triangle before presenting. All device work runs under _renderLock, and
 * every helper ending in Locked assumes the caller holds it. Each Present first repairs a missing
 * back-buffer view or swap chain.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace CyviVia.Core.Client;

/// <summary>
/// D3D11 rendering engine.
///
/// Binds a flip-model DXGI swap chain directly to the panel HWND and uses a single vertex shader plus
/// one of two pixel shaders to render:
///   - NV12 textures (decoder GPU output or CPU readback) with a BT.709 studio-range matrix.
///   - Already-CPU-converted BGRA frames (legacy software path).
///
/// HLSL is compiled at runtime via <c>D3DCompiler_47.dll</c> P/Invoke so no .cso bytecode must be
/// checked into the repo and no <c>fxc.exe</c> build dependency is introduced.
/// </summary>
public sealed partial class D3D11VideoRenderer : IDisposable
{
    // ---------- HLSL ----------
    // NV12 studio-range under BT.709; BGRA is passed through unchanged.
    private const string HlslSource = @"
Texture2D<float>  TexY    : register(t0);
Texture2D<float2> TexUV   : register(t1);
Texture2D<float4> TexBgra : register(t2);
SamplerState LinearSamp   : register(s0);

struct VSOut {
    float4 Pos : SV_POSITION;
    float2 UV  : TEXCOORD0;
};

VSOut VSMain(uint id : SV_VertexID) {
    VSOut o;
    float2 uv = float2((id << 1) & 2, id & 2);
    o.UV = uv;
    o.Pos = float4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0.0, 1.0);
    return o;
}

float4 PSNv12(VSOut inp) : SV_TARGET {
    // BT.709 Studio Range (Y: 16..235, CbCr: 16..240) -> Full RGB (matches GpuNv12Converter.cs exactly!)
    float y = (TexY.Sample(LinearSamp, inp.UV) - 0.0627451) * 1.1643836;
    float2 uv = TexUV.Sample(LinearSamp, inp.UV) - 0.5019608;
    float r = y + 1.792741 * uv.y;
    float g = y - 0.213249 * uv.x - 0.532909 * uv.y;
    float b = y + 2.112402 * uv.x;
    return float4(saturate(float3(r, g, b)), 1.0);
}

float4 PSBgra(VSOut inp) : SV_TARGET {
    return float4(TexBgra.Sample(LinearSamp, inp.UV).rgb, 1.0);
}
";

    // ---------- D3D ----------
    private readonly object _renderLock = new();

    /// <summary>
    /// Device and immediate context are released by ReleaseAllLocked; every Present method returns
    /// false while either is null.
    /// </summary>
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    /// <summary>
    /// Flip-model swap chain on _hwnd with three B8G8R8A8 buffers; RecreateSwapChainLocked replaces
    /// it whole when resizing and view repair both fail.
    /// </summary>
    private IDXGISwapChain1? _swapChain;
    /// <summary>
    /// View of back buffer 0; null means it must be rebuilt before drawing, which
    /// EnsureBackBufferReadyLocked does at the start of every Present.
    /// </summary>
    private ID3D11RenderTargetView? _backBufferRtv;

    /// <summary>
    /// One shared vertex shader for all paths; the pixel shader chosen per call decides whether
    /// NV12 or BGRA is sampled.
    /// </summary>
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _psNv12;
    private ID3D11PixelShader? _psBgra;
    /// <summary>
    /// Bound to slot s0 for both pixel shaders, so the video is filtered through it when scaled to
    /// the viewport.
    /// </summary>
    private ID3D11SamplerState? _sampler;

    // GPU path copies decoder NV12 into a renderer-owned texture (bind SRV only).
    private ID3D11Texture2D? _gpuNv12Copy;
    /// <summary>
    /// Two views over the same NV12 copy: the R8 view reads the full-size luma plane and the R8G8
    /// view the half-size interleaved chroma plane, matching t0 and t1 in the shader.
    /// </summary>
    private ID3D11ShaderResourceView? _gpuNv12SrvY;
    private ID3D11ShaderResourceView? _gpuNv12SrvUv;
    /// <summary>
    /// Size of the current copy texture; any change rebuilds the texture and both views.
    /// </summary>
    private int _gpuNv12W, _gpuNv12H;

    // CPU path (legacy NV12 from generic decoder readback).
    private ID3D11Texture2D? _cpuYTex;
    private ID3D11ShaderResourceView? _cpuYSrv;
    private ID3D11Texture2D? _cpuUvTex;
    private ID3D11ShaderResourceView? _cpuUvSrv;
    /// <summary>
    /// Luma size of the CPU NV12 pair; the chroma texture is half of it in each direction.
    /// </summary>
    private int _cpuNv12W, _cpuNv12H;

    // CPU path (BGRA already converted by software decoder).
    private ID3D11Texture2D? _bgraTex;
    private ID3D11ShaderResourceView? _bgraSrv;
    /// <summary>
    /// Size of the BGRA texture, compared on every frame to decide whether it must be rebuilt.
    /// </summary>
    private int _bgraW, _bgraH;

    /// <summary>
    /// Window the swap chain is bound to; RecreateSwapChainLocked does nothing while it is zero.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Back-buffer size in pixels, at least 64x64 once Resize has run.
    /// </summary>
    private int _surfaceW, _surfaceH;
    /// <summary>
    /// Size of the last presented frame, written by every Present call and used to compute the
    /// letterboxed viewport.
    /// </summary>
    private int _videoW, _videoH;
    /// <summary>
    /// Starts as a 1x1 rectangle until the first viewport update.
    /// </summary>
    private VideoViewportRect _lastViewport = new(0, 0, 1, 1);
    /// <summary>
    /// Drives both the swap-chain creation flags and the present flags; PresentSwapChainLocked
    /// turns it off for good after a rejected tearing present. Resize keeps the flags the swap
    /// chain was created with.
    /// </summary>
    private bool _allowTearing;
    /// <summary>
    /// Volatile because Dispose reads and sets it before taking the lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// A decoder texture passed to PresentGpuNv12 is copied with this device's context, so it has
    /// to belong to this device.
    /// </summary>
    public ID3D11Device? Device => _device;

    /// <summary>True once device + swap-chain + primary shaders are bound (lifecycle only).</summary>
    public bool IsReady =>
        _device != null &&
        _swapChain != null &&
        _vs != null &&
        !_disposed;

    /// <summary>
    /// Rectangle the video was placed in by the last draw or resize, in back-buffer pixels.
    /// </summary>
    public VideoViewportRect CurrentViewport => _lastViewport;

    public int SurfaceWidth => _surfaceW;

    public int SurfaceHeight => _surfaceH;

    /// <summary>Off-UI resize; safe when called while WM_SIZE races in the WinForms message pump.</summary>
    public void Resize(int width, int height)
    {
        // Sizes under 64 are raised to 64, so a minimized or zero-size window still gets valid
        // buffers.
        int w = Math.Max(64, width);
        int h = Math.Max(64, height);
        lock (_renderLock)
        {
            if (_disposed || _swapChain == null || _context == null) return;
            // Skips redundant work when the size is unchanged and the view exists; a missing view
            // forces a full resize even at the same size.
            if (w == _surfaceW && h == _surfaceH && _backBufferRtv != null) return;
            _surfaceW = w;
            _surfaceH = h;
            try
            {
                // ResizeBuffers fails while any reference to a back buffer is alive, so targets
                // are unbound, state cleared, the context flushed and the view released first.
                _context.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>(), null);
                _context.ClearState();
                _context.Flush();
                _backBufferRtv?.Dispose();
                _backBufferRtv = null;
                // Keeps three buffers, the same format and the flags the swap chain was created
                // with: DXGI refuses a resize that changes the tearing flag, and a chain made with
                // tearing may still present without it after a rejected tearing present.
                SwapChainFlags flags = _swapChain.Description1.Flags;
                _swapChain.ResizeBuffers(3u, (uint)_surfaceW, (uint)_surfaceH, Format.B8G8R8A8_UNorm, flags);
                CreateBackBufferRtvLocked();
                UpdateViewportRectLocked();
                // Presents one cleared frame so the new size shows no stale content before the
                // next video frame arrives.
                ClearBlackLocked();
            }
            catch (Exception ex)
            {
                PcClientDiagLogger.Warn("Renderer", $"ResizeBuffers({w}x{h}) failed: {ex.Message} — attempting self-heal");
                // Self-heal path: try to recreate just the render target view first (cheaper than swap
                // chain rebuild). If that fails too, recreate the entire swap chain.
                try
                {
                    // The view was released before ResizeBuffers, so it is usually null here; if
                    // creating it throws, the whole swap chain is rebuilt.
                    if (_backBufferRtv == null && _swapChain != null)
                    {
                        CreateBackBufferRtvLocked();
                        UpdateViewportRectLocked();
                    }
                }
                catch (Exception ex2)
                {
                    PcClientDiagLogger.Error("Renderer", $"Resize self-heal failed ({ex2.Message}), recreating SwapChain");
                    RecreateSwapChainLocked();
                }
            }
        }
    }

    /// <summary>
    /// Lazily recreate the back buffer RTV after a swap-chain resize/recreate if needed; never throws.
    /// Called from every public render entry point so a single corrupted state doesn't kill the whole
    /// pipeline until the user closes the viewer.
    /// </summary>
    private void EnsureBackBufferReadyLocked()
    {
        // Normal case: the view exists. It is missing only after a failed resize or recreate.
        if (_backBufferRtv != null) return;
        if (_swapChain != null && _device != null)
        {
            try { CreateBackBufferRtvLocked(); return; }
            catch { /* fall through to full recreate */ }
        }
        // Reached when the swap chain or device is null or view creation threw; if recreation also
        // fails the view stays null and the caller returns false.
        RecreateSwapChainLocked();
    }

    private void RecreateSwapChainLocked()
    {
        // Without a device, context and window there is nothing to rebuild on.
        if (_disposed || _device == null || _context == null || _hwnd == IntPtr.Zero) return;
        try
        {
            // Same teardown as Resize: no reference to the old swap chain's buffers may remain
            // when it is released.
            _context.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>(), null);
            _context.ClearState();
            _context.Flush();
            _backBufferRtv?.Dispose();
            _backBufferRtv = null;
            _swapChain?.Dispose();
            _swapChain = null;

            using IDXGIDevice1 dxgiDevice = _device.QueryInterface<IDXGIDevice1>();
            using IDXGIAdapter adapter = dxgiDevice.GetAdapter();
            using IDXGIFactory2 factory = adapter.GetParent<IDXGIFactory2>();
            SwapChainFlags flags = _allowTearing ? SwapChainFlags.AllowTearing : 0;
            // Same three-buffer B8G8R8A8 flip-discard layout that Resize keeps, with stretch
            // scaling and alpha ignored, sized to the last known surface.
            var scDesc = new SwapChainDescription1
            {
                Width = (uint)Math.Max(64, _surfaceW),
                Height = (uint)Math.Max(64, _surfaceH),
                Format = Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 3,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore,
                Flags = flags
            };
            // The factory comes from the device's own adapter, so the new swap chain is made on
            // the adapter the device uses.
            _swapChain = factory.CreateSwapChainForHwnd(_device, _hwnd, scDesc);
            // IgnoreAll stops DXGI from acting on this window's messages, such as Alt+Enter; a
            // failure here is ignored.
            try { factory.MakeWindowAssociation(_hwnd, WindowAssociationFlags.IgnoreAll); } catch { /* best-effort */ }
            CreateBackBufferRtvLocked();
            UpdateViewportRectLocked();
            PcClientDiagLogger.Info("Renderer", $"SwapChain self-healed ({_surfaceW}x{_surfaceH})");
        }
        catch (Exception ex)
        {
            // Failure leaves _swapChain null, so IsReady turns false and both Resize and every
            // Present return early from then on.
            PcClientDiagLogger.Error("Renderer", $"SwapChain recreate failed: {ex.Message}");
        }
    }

    private void PresentSwapChainLocked()
    {
        if (_swapChain == null) return;
        // Sync interval 0 below presents without waiting for vertical blank.
        PresentFlags flags = _allowTearing ? PresentFlags.AllowTearing : PresentFlags.None;
        // On a failed tearing present, tearing is switched off and the same frame is presented
        // once more without it.
        if (_swapChain.Present(0, flags).Failure && _allowTearing)
        {
            // Tearing may be rejected while maximized or on some drivers — fall back once, stay flip-model.
            _allowTearing = false;
            _ = _swapChain.Present(0, PresentFlags.None);
        }
    }

    /// <summary>
    /// Copies decoder NV12 GPU output into renderer-owned textures, then draws sample+swap-chain.
    /// </summary>
    public bool PresentGpuNv12(ID3D11Texture2D decoderTexture, uint subresourceIndex, int videoW, int videoH)
    {
        lock (_renderLock)
        {
            // Checked before repair so a disposed or uninitialised renderer returns false at once.
            if (!IsReady || _context == null || _device == null || _swapChain == null) return false;
            EnsureBackBufferReadyLocked();
            // Rechecked because repair can fail and leave the view or swap chain null.
            if (_backBufferRtv == null || _swapChain == null) return false;
            try
            {
                // Clamped to 2 so the viewport math never divides by zero.
                _videoW = Math.Max(2, videoW);
                _videoH = Math.Max(2, videoH);

                var decDesc = decoderTexture.Description;
                // The copied region is the smaller of the decoder texture and the video: a
                // 1920x1088 texture carrying 1920x1080 video gives 1920x1080.
                int sw = Math.Min((int)decDesc.Width, _videoW);
                int sh = Math.Min((int)decDesc.Height, _videoH);
                // NV12 needs even dimensions, so the low bit is cleared: 1366x767 becomes
                // 1366x766.
                sw = Math.Max(2, sw & ~1);
                sh = Math.Max(2, sh & ~1);
                EnsureGpuNv12CopyLocked(sw, sh);
                var box = new Box(0, 0, 0, sw, sh, 1);
                // Copies the top-left sw x sh region of the given subresource into the renderer's
                // texture, so drawing never reads the decoder's texture directly.
                _context.CopySubresourceRegion(_gpuNv12Copy, 0, 0, 0, 0, decoderTexture, subresourceIndex, box);

                // Slot t2 is set to null so nothing from an earlier BGRA frame stays bound there.
                DrawShaderQuadLocked(_psNv12!, new[] { _gpuNv12SrvY, _gpuNv12SrvUv, null });
                PresentSwapChainLocked();
                return true;
            }
            catch
            {
                // Any device error ends the frame with false instead of throwing into the caller.
                return false;
            }
        }
    }

    /// <summary>Update CPU NV12 textures and draw through the shader quad (legacy NV12 + D3D11VA readback).</summary>
    public unsafe bool PresentCpuNv12(IntPtr yPtr, int yStride, IntPtr uvPtr, int uvStride, int videoW, int videoH)
    {
        lock (_renderLock)
        {
            if (!IsReady || _context == null || _device == null || _swapChain == null) return false;
            EnsureBackBufferReadyLocked();
            if (_backBufferRtv == null || _swapChain == null) return false;
            try
            {
                // Rounded down to even for NV12, with a floor of 2; the rounded size also becomes
                // the video size used for the viewport.
                int w = Math.Max(2, videoW & ~1);
                int h = Math.Max(2, videoH & ~1);
                _videoW = w; _videoH = h;

                // Rebuilds both plane textures only when the frame size changes.
                EnsureCpuNv12Locked(w, h);

                // Map CPU NV12 textures.
                MappedSubresource yMap = _context.Map(_cpuYTex!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // The texture's row pitch can be wider than the visible width, so rows may
                    // need separate copies.
                    int yTexPitch = (int)yMap.RowPitch;
                    byte* src = (byte*)yPtr;
                    byte* dst = (byte*)yMap.DataPointer;
                    // When source stride, texture pitch and width all match, the plane is one
                    // contiguous block and a single copy suffices.
                    if (yTexPitch == yStride && yStride == w)
                    {
                        Buffer.MemoryCopy(src, dst, (long)w * h, (long)w * h);
                    }
                    else
                    {
                        for (int y = 0; y < h; y++)
                        {
                            // Each row copies exactly w bytes; the destination limit is the
                            // texture pitch.
                            Buffer.MemoryCopy(src + (long)y * yStride, dst + (long)y * yTexPitch,
                                yTexPitch, w);
                        }
                    }
                }
                finally { _context.Unmap(_cpuYTex!, 0); }

                MappedSubresource uvMap = _context.Map(_cpuUvTex!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    int uvTexPitch = (int)uvMap.RowPitch;
                    byte* src = (byte*)uvPtr;
                    byte* dst = (byte*)uvMap.DataPointer;
                    // Half as many rows as luma; each row still holds w bytes, since w/2 texels
                    // take two bytes each, e.g. 1920 bytes for a 1920-wide frame.
                    int uvRows = h / 2;
                    if (uvTexPitch == uvStride && uvStride == w)
                    {
                        Buffer.MemoryCopy(src, dst, (long)w * uvRows, (long)w * uvRows);
                    }
                    else
                    {
                        for (int y = 0; y < uvRows; y++)
                            Buffer.MemoryCopy(src + (long)y * uvStride, dst + (long)y * uvTexPitch,
                                uvTexPitch, w);
                    }
                }
                finally { _context.Unmap(_cpuUvTex!, 0); }

                // Same NV12 shader as the GPU path, here fed by the two separate plane textures.
                DrawShaderQuadLocked(_psNv12!, new[] { _cpuYSrv, _cpuUvSrv, null });
                PresentSwapChainLocked();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Update BGRA CPU texture (Software decoder / fallback branches).</summary>
    public unsafe bool PresentBgra(byte[] bgraBytes, int stride, int videoW, int videoH)
    {
        lock (_renderLock)
        {
            if (!IsReady || _context == null || _device == null || _swapChain == null) return false;
            EnsureBackBufferReadyLocked();
            if (_backBufferRtv == null || _swapChain == null) return false;
            try
            {
                // No even rounding here, since BGRA has no subsampled plane.
                _videoW = Math.Max(2, videoW);
                _videoH = Math.Max(2, videoH);

                // Rebuilds the texture only when the frame size changes.
                EnsureBgraLocked(_videoW, _videoH);

                // WriteDiscard hands back fresh memory, so the GPU can keep reading the previous
                // frame's contents.
                MappedSubresource map = _context.Map(_bgraTex!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    int dstPitch = (int)map.RowPitch;
                    // Only the visible width times 4 bytes of each row are copied; stride lets
                    // source rows carry padding.
                    int srcRow = _videoW * 4;
                    fixed (byte* srcBase = bgraBytes)
                    {
                        byte* dst = (byte*)map.DataPointer;
                        for (int y = 0; y < _videoH; y++)
                            Buffer.MemoryCopy(srcBase + (long)y * stride, dst + (long)y * dstPitch,
                                dstPitch, srcRow);
                    }
                }
                finally { _context.Unmap(_bgraTex!, 0); }

                // Only slot t2 is filled; the BGRA shader reads nothing from t0 or t1.
                DrawShaderQuadLocked(_psBgra!, new[] { null, null, _bgraSrv });
                PresentSwapChainLocked();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    // ---------- shared draw plumbing ----------
    private void DrawShaderQuadLocked(ID3D11PixelShader ps, ID3D11ShaderResourceView?[] srvs)
    {
        // Recomputed on each draw because the video size may have changed since the last resize.
        UpdateViewportRectLocked();
        VideoViewportRect vp = _lastViewport;
        _context!.OMSetRenderTargets(_backBufferRtv!, null);
        // Clear full back buffer (letterbox bars) each present.
        _context.ClearRenderTargetView(_backBufferRtv!, new Vortice.Mathematics.Color4(0.035f, 0.045f, 0.07f, 1f));
        // Width and height are kept at one pixel or more so the viewport stays valid.
        _context.RSSetViewport(new Vortice.Mathematics.Viewport(
            vp.Left, vp.Top, Math.Max(1f, vp.Width), Math.Max(1f, vp.Height), 0f, 1f));
        // No input layout or vertex buffer: the vertex shader builds the triangle from SV_VertexID
        // alone; ids 0, 1, 2 give UVs (0,0), (2,0), (0,2), which covers the viewport with UV 0..1
        // inside it.
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vs!);
        _context.PSSetShader(ps);
        _context.PSSetSampler(0, _sampler!);
        _context.PSSetShaderResources(0, srvs);
        // Null restores default blending and rasterizer state, which ClearState in Resize or
        // recreate may have left in place.
        _context.OMSetBlendState(null);
        _context.RSSetState(null);
        // Three vertices from the one triangle; the viewport alone places it inside the letterbox.
        _context.Draw(3, 0);
        // Release SRV references so decoder textures can be re-used next frame.
        _context.PSSetShaderResources(0, new ID3D11ShaderResourceView[3]);
    }

    private void UpdateViewportRectLocked()
    {
        // Guarded by Max so a zero surface size still yields a usable rectangle.
        float dw = Math.Max(1, _surfaceW);
        float dh = Math.Max(1, _surfaceH);
        // Before any frame has set a size, the whole surface is used.
        if (_videoW <= 0 || _videoH <= 0)
        {
            _lastViewport = new VideoViewportRect(0, 0, dw, dh);
            return;
        }

        // The smaller ratio fits the video inside the surface: 1920x1200 surface and 1920x1080
        // video give scale 1, a 1920x1080 rectangle and 60-pixel bars above and below.
        float scale = Math.Min(dw / _videoW, dh / _videoH);
        float vw = _videoW * scale;
        float vh = _videoH * scale;
        _lastViewport = new VideoViewportRect((dw - vw) * 0.5f, (dh - vh) * 0.5f, vw, vh);
    }

    private void ClearBlackLocked()
    {
        // Nothing to clear while the view or swap chain is missing.
        if (_context == null || _backBufferRtv == null || _swapChain == null) return;
        _context.OMSetRenderTargets(_backBufferRtv!, null);
        _context.ClearRenderTargetView(_backBufferRtv!, new Vortice.Mathematics.Color4(0.035f, 0.045f, 0.07f, 1f));
        // Presents right away without tearing flags, showing the cleared frame.
        _swapChain.Present(0, PresentFlags.None);
    }

    private void CreateBackBufferRtvLocked()
    {
        using ID3D11Texture2D backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        // Only buffer 0 gets a view; under the flip model buffer 0 always refers to the current
        // back buffer.
        _backBufferRtv = _device!.CreateRenderTargetView(backBuffer);
    }

    private void EnsureGpuNv12CopyLocked(int w, int h)
    {
        // Reused as long as the size matches; views are released before the texture they point
        // into.
        if (_gpuNv12Copy != null && _gpuNv12W == w && _gpuNv12H == h) return;
        _gpuNv12SrvY?.Dispose();
        _gpuNv12SrvUv?.Dispose();
        _gpuNv12Copy?.Dispose();
        // Default usage with only shader-resource binding: the GPU fills it by copy and the shader
        // reads it, while the CPU never maps it.
        _gpuNv12Copy = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        });
        _gpuNv12SrvY = _device.CreateShaderResourceView(_gpuNv12Copy, new ShaderResourceViewDescription
        {
            Format = Format.R8_UNorm,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
        });
        _gpuNv12SrvUv = _device.CreateShaderResourceView(_gpuNv12Copy, new ShaderResourceViewDescription
        {
            Format = Format.R8G8_UNorm,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 }
        });
        _gpuNv12W = w; _gpuNv12H = h;
    }

    private void EnsureCpuNv12Locked(int w, int h)
    {
        // Rebuilt only on a size change; both plane textures are rebuilt together.
        if (_cpuYTex != null && _cpuNv12W == w && _cpuNv12H == h) return;
        _cpuYSrv?.Dispose();
        _cpuYTex?.Dispose();
        _cpuUvSrv?.Dispose();
        _cpuUvTex?.Dispose();
        // Dynamic with CPU write access, so Map with WriteDiscard can fill it every frame.
        _cpuYTex = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h,
            MipLevels = 1, ArraySize = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _cpuYSrv = _device.CreateShaderResourceView(_cpuYTex);
        // Half width and half height with two channels holds the interleaved chroma pairs.
        _cpuUvTex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)(w / 2), Height = (uint)(h / 2),
            MipLevels = 1, ArraySize = 1,
            Format = Format.R8G8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _cpuUvSrv = _device.CreateShaderResourceView(_cpuUvTex);
        _cpuNv12W = w; _cpuNv12H = h;
    }

    private void EnsureBgraLocked(int w, int h)
    {
        // Rebuilt only on a size change.
        if (_bgraTex != null && _bgraW == w && _bgraH == h) return;
        _bgraSrv?.Dispose();
        _bgraTex?.Dispose();
        // Dynamic with CPU write access for the per-frame WriteDiscard upload.
        _bgraTex = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h,
            MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        });
        _bgraSrv = _device.CreateShaderResourceView(_bgraTex);
        _bgraW = w; _bgraH = h;
    }

    // ---------- shader compilation ----------
    private const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1u << 15;

    private static byte[] CompileHlsl(string entryPoint, string target)
    {
        // The source is passed to D3DCompile as a UTF-8 byte array with an explicit length.
        byte[] srcBytes = System.Text.Encoding.UTF8.GetBytes(HlslSource);
        // No defines and no include handler, so the HLSL source must be self-contained; the entry
        // point and target pick which shader in the source is compiled.
        int hr = D3DCompile(srcBytes, (nuint)srcBytes.Length,
            "PcViewer.hlsl", IntPtr.Zero, IntPtr.Zero, entryPoint, target,
            D3DCOMPILE_OPTIMIZATION_LEVEL3,
            0, out nint pCode, out nint pErr);
        try
        {
            // A failed result or missing bytecode throws with the HRESULT.
            if (hr != 0 || pCode == IntPtr.Zero)
            {
                throw new InvalidOperationException($"HLSL {entryPoint} failed: 0x{hr:X8}");
            }
            // ReadBlobBytes runs before the finally block, so it reads the blob while the
            // reference is still held.
            return ReadBlobBytes(pCode);
        }
        finally
        {
            // Both returned blobs are COM references owned by this caller and are released on
            // every path; the error text is not read.
            if (pCode != IntPtr.Zero) Marshal.Release(pCode);
            if (pErr != IntPtr.Zero) Marshal.Release(pErr);
        }
    }

    /// <summary>
    /// Ansi marshals the name, entry point and target as single-byte strings, as D3DCompile takes
    /// plain char pointers.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
    private static extern int D3DCompile(
        [In] byte[] pSrcData,
        nuint srcDataSize,
        string pSourceName,
        nint pDefines,
        nint pInclude,
        string pEntrypoint,
        string pTarget,
        uint flags1,
        uint flags2,
        out nint ppCode,
        out nint ppErrorMsgs);

    /// <summary>
    /// Each Dispose is wrapped so one failure does not stop the rest; views go before their
    /// textures and the device goes last.
    /// </summary>
    private void ReleaseAllLocked()
    {
        try { _bgraSrv?.Dispose(); } catch { }
        try { _bgraTex?.Dispose(); } catch { }
        try { _cpuYSrv?.Dispose(); } catch { }
        try { _cpuYTex?.Dispose(); } catch { }
        try { _cpuUvSrv?.Dispose(); } catch { }
        try { _cpuUvTex?.Dispose(); } catch { }
        try { _gpuNv12SrvY?.Dispose(); } catch { }
        try { _gpuNv12SrvUv?.Dispose(); } catch { }
        try { _gpuNv12Copy?.Dispose(); } catch { }
        try { _sampler?.Dispose(); } catch { }
        try { _psBgra?.Dispose(); } catch { }
        try { _psNv12?.Dispose(); } catch { }
        try { _vs?.Dispose(); } catch { }
        try { _backBufferRtv?.Dispose(); } catch { }
        try { _swapChain?.Dispose(); } catch { }
        try { _context?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        _bgraSrv = null; _bgraTex = null;
        _cpuYSrv = null; _cpuYTex = null; _cpuUvSrv = null; _cpuUvTex = null;
        _gpuNv12SrvY = null; _gpuNv12SrvUv = null; _gpuNv12Copy = null;
        _sampler = null; _psBgra = null; _psNv12 = null; _vs = null;
        _backBufferRtv = null; _swapChain = null;
        _context = null; _device = null;
        // Zeroed sizes make the Ensure helpers rebuild if they run again.
        _gpuNv12W = _gpuNv12H = _cpuNv12W = _cpuNv12H = _bgraW = _bgraH = 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag before taking the lock makes IsReady false at once, so a Present
        // waiting on the lock returns false when it gets in.
        _disposed = true;
        lock (_renderLock)
        {
            ReleaseAllLocked();
        }
    }
}
