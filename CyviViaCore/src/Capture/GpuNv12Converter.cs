/*
 * Compiles three shaders from the embedded HLSL at construction. Each frame, it then draws the
 * desktop texture twice with a full-screen triangle: once into the luma plane and once, at half
 * size, into the chroma plane of an NV12 texture taken from a twelve-slot ring. Cursor pixels come
 * from a separately uploaded BGRA texture and are blended in the pixel shader over a rectangle
 * given in desktop pixels. The device context comes from the caller, so Convert sets every
 * pipeline stage it uses and unbinds its targets and inputs before returning. Failures surface as
 * IsReady being false or Convert returning null, with the message in LastError.
 */
using System;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace CyviVia.Core.Capture
{
    /// <summary>
    /// GPU BGRA → NV12 컨버터. d3dcompiler_47 D3DCompile로 셰이더 빌드 후 ring NV12 texture에 draw pass 2회 (Y, UV).
    /// 실패하면 IsReady=false로 남기고 호출자가 CPU 경로로 폴백.
    /// </summary>
    public sealed partial class GpuNv12Converter : IDisposable
    {
        /// <summary>
        /// Passed as flags1 on every compile; flags2 is always 0.
        /// </summary>
        private const uint D3DCompileOptimizationLevel3 = 1u << 15;

        /// <summary>
        /// Returns an HRESULT and hands back COM blobs for the bytecode and error text; CompileHlsl
        /// releases both in its finally block.
        /// </summary>
        [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", CharSet = CharSet.Ansi)]
        private static extern int D3DCompile(byte[] pSrcData, nuint srcDataSize, string pSourceName, IntPtr pDefines, IntPtr pInclude,
            string pEntrypoint, string pTarget, uint flags1, uint flags2, out IntPtr ppCode, out IntPtr ppErrorMsgs);

        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;

        private ID3D11VertexShader? _vs;
        private ID3D11PixelShader? _psY;
        private ID3D11PixelShader? _psUv;
        private ID3D11SamplerState? _sampler;
        private ID3D11Buffer? _cbParams;

        /// <summary>NV12 출력 ring 12장 — 같은 출력 포인터가 재사용되면 NVENC가 input mapping 중인 프레임을 덮어쓰는 데이터 레이스가 발생,
        /// 수신측 디코드 실패로 "짧은 화면 → 정지" 증상 유발. GPU VRAM 12×(w*h*1.5)는 4K에서 ~150MB로 허용.</summary>
        private readonly ID3D11Texture2D?[] _nv12Ring = new ID3D11Texture2D?[12];
        private readonly ID3D11RenderTargetView?[] _rtvY = new ID3D11RenderTargetView?[12];
        private readonly ID3D11RenderTargetView?[] _rtvUv = new ID3D11RenderTargetView?[12];
        /// <summary>
        /// Next ring slot to hand out; it wraps from 11 back to 0.
        /// </summary>
        private int _ringIdx;
        /// <summary>
        /// Size the ring was built for; ReleaseRing resets both to 0, which forces the next
        /// EnsureOutputRing to rebuild.
        /// </summary>
        private int _outW, _outH;

        // desktop SRV 캐싱: desktopBgra 포인터 변화 감지
        private IntPtr _cachedDesktopPtr = IntPtr.Zero;
        /// <summary>
        /// View over the last desktop texture seen, kept only while that texture's native pointer
        /// equals _cachedDesktopPtr.
        /// </summary>
        private ID3D11ShaderResourceView? _desktopSrv;

        // 커서 텍스처/SRV: hash 기반 업로드 캐시
        private ID3D11Texture2D? _cursorTex;
        private ID3D11ShaderResourceView? _cursorSrv;
        private int _cursorTexW, _cursorTexH;
        /// <summary>
        /// Hash of the content now in _cursorTex; a hash of 0 is never treated as a match.
        /// </summary>
        private ulong _uploadedCursorHash;

        public bool IsReady { get; private set; }
        public string LastError { get; private set; } = "";

        /// <summary>
        /// Shader setup runs here but never throws, so callers must check IsReady before calling
        /// Convert.
        /// </summary>
        public GpuNv12Converter(ID3D11Device device, ID3D11DeviceContext context)
        {
            _device = device;
            _context = context;
            InitializeShaders();
        }

        private void InitializeShaders()
        {
            try
            {
                var vsBytes = CompileHlsl("VSMain", "vs_5_0");
                var psYBytes = CompileHlsl("PSY", "ps_5_0");
                var psUvBytes = CompileHlsl("PSUV", "ps_5_0");

                _vs = _device.CreateVertexShader(vsBytes);
                _psY = _device.CreatePixelShader(psYBytes);
                _psUv = _device.CreatePixelShader(psUvBytes);

                // Linear filtering does all scaling from srcW×srcH to outW×outH and averages
                // neighbours for the half-size chroma pass. Clamp stops edge samples from wrapping
                // to the opposite side. The cursor texture is read with the same sampler.
                _sampler = _device.CreateSamplerState(new SamplerDescription
                {
                    Filter = Filter.MinMagMipLinear,
                    AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
                    ComparisonFunc = ComparisonFunction.Never, MinLOD = 0, MaxLOD = float.MaxValue,
                });
                // Dynamic with CPU write so Convert can refill it each frame through Map with
                // WriteDiscard. Its size comes from ShaderParams: eight floats, 32 bytes, which is
                // two float4 registers.
                _cbParams = _device.CreateBuffer(new BufferDescription
                {
                    ByteWidth = (uint)Marshal.SizeOf<ShaderParams>(),
                    Usage = ResourceUsage.Dynamic,
                    BindFlags = BindFlags.ConstantBuffer,
                    CPUAccessFlags = CpuAccessFlags.Write,
                });

                // 기본 overlay 텍스처는 SRV 생성을 위해 참조해야 해서 1x1 BGRA 투명.
                UploadCursorBgra(new byte[] { 0, 0, 0, 0 }, 1, 1, 1);

                // Set only after the shaders, sampler, buffer and placeholder cursor all succeed,
                // since Convert binds every one of them.
                IsReady = true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                IsReady = false;
            }
        }

        /// <summary>
        /// 커서를 BGRA 텍스처로 업로드. 같은 <paramref name="hash"/>면 업로드 생략.
        /// 호출자가 (width, height, pixels) 수준 해시를 계산해 넘겨줌.
        /// </summary>
        public void UploadCursorBgra(byte[] bgraPixels, int width, int height, ulong hash)
        {
            // Skips only when the hash is non-zero, matches the last upload and a view already
            // exists, so passing 0 forces an upload every call.
            if (hash != 0 && hash == _uploadedCursorHash && _cursorSrv != null) return;
            // Malformed input is ignored and the previous cursor stays; for example, a 32×32
            // cursor needs at least 4096 bytes.
            if (width <= 0 || height <= 0 || bgraPixels.Length < width * height * 4) return;

            try
            {
                // 기존 텍스처 크기 다르면 재생성
                if (_cursorTex == null || _cursorTexW != width || _cursorTexH != height)
                {
                    // The view is released before its texture, and both are replaced together so
                    // the view always matches the current cursor size.
                    _cursorSrv?.Dispose();
                    _cursorTex?.Dispose();
                    _cursorTex = _device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = (uint)width, Height = (uint)height,
                        MipLevels = 1, ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource,
                    });
                    _cursorSrv = _device.CreateShaderResourceView(_cursorTex);
                    _cursorTexW = width; _cursorTexH = height;
                }
                // Pinned so the garbage collector cannot move the array while the native copy
                // reads from its address.
                var handle = GCHandle.Alloc(bgraPixels, GCHandleType.Pinned);
                try
                {
                    // Row pitch is width×4 because BGRA uses four bytes per pixel; a null box
                    // copies the whole texture. The hash is recorded only after the copy succeeds,
                    // so a failed upload is retried on the next call.
                    _context.UpdateSubresource(_cursorTex!, 0, null, handle.AddrOfPinnedObject(),
                        (uint)(width * 4), 0);
                    _uploadedCursorHash = hash;
                }
                finally { handle.Free(); }
            }
            catch { /* upload 실패해도 다음 프레임 재시도 가능 */ }
        }

        /// <summary>
        /// 데스크톱 BGRA → NV12 변환. 출력 텍스처는 ring 12장을 순환 사용 — 호출자가 그걸 NVENC ID3D11Texture2D로 넘기고
        /// NVENC 내부에서 register되므로, 동일 포인터 재사용은 NVENC의 async encode 중인 프레임을 덮어써 데이터 레이스 발생.
        /// Ring으로 매 호출 다른 포인터 제공 → NVENC가 충분히 따라잡을 시간 확보.
        /// </summary>
        public ID3D11Texture2D? Convert(ID3D11Texture2D desktopBgra, int srcW, int srcH, int outW, int outH,
            bool drawCursor, int cursorDrawX, int cursorDrawY, int cursorDrawW, int cursorDrawH)
        {
            // Returns null instead of throwing when setup failed or the converter was disposed.
            if (!IsReady || _vs == null || _psY == null || _psUv == null || _cbParams == null || _sampler == null)
                return null;

            try
            {
                // Runs first because a size change disposes and rebuilds every ring texture and
                // view.
                EnsureOutputRing(outW, outH);

                // desktop SRV (포인터 기반 캐시 — 포인터 같으면 재사용)
                if (_desktopSrv == null || _cachedDesktopPtr != desktopBgra.NativePointer)
                {
                    _desktopSrv?.Dispose();
                    _desktopSrv = _device.CreateShaderResourceView(desktopBgra);
                    _cachedDesktopPtr = desktopBgra.NativePointer;
                }

                // The cursor is skipped when any size is zero or negative, which also keeps the
                // divisions below from dividing by zero.
                bool hasCur = drawCursor && _cursorSrv != null && cursorDrawW > 0 && cursorDrawH > 0 && srcW > 0 && srcH > 0;
                // Converts the cursor rectangle to normalized desktop UV. With srcW=1920,
                // cursorDrawX=960 and cursorDrawW=32, CurLeft=0.5 and CurInvW=60, so a desktop u
                // of 0.5+16/1920 maps to cursor u 0.5, the cursor's middle.
                var p = new ShaderParams
                {
                    CurLeft = hasCur ? (float)cursorDrawX / srcW : 0f,
                    CurTop = hasCur ? (float)cursorDrawY / srcH : 0f,
                    CurInvW = hasCur ? (float)srcW / cursorDrawW : 1f,
                    CurInvH = hasCur ? (float)srcH / cursorDrawH : 1f,
                    HasCursor = hasCur ? 1f : 0f,
                    InvOutW = 1f / outW, InvOutH = 1f / outH,
                    Pad = 0f,
                };

                // 상수버퍼 갱신
                var mapped = _context.Map(_cbParams, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
                // Unmap sits in finally so the buffer is never left mapped if marshalling throws.
                try { Marshal.StructureToPtr(p, mapped.DataPointer, false); }
                finally { _context.Unmap(_cbParams, 0); }

                // 이번 frame에 쓸 ring 슬롯 + 다음 슬롯 준비. 출력이 이 슬롯에 덮어써지고 밑에서 반환.
                int ringIdx = _ringIdx;
                // The slot advances before drawing; with 12 slots, index 11 is used and the next
                // call gets 0.
                _ringIdx = (_ringIdx + 1) % _nv12Ring.Length;

                // No input layout or vertex buffer: VSMain builds its vertices from SV_VertexID
                // alone.
                _context.IASetInputLayout(null);
                _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                _context.VSSetShader(_vs);
                _context.PSSetConstantBuffer(0, _cbParams);
                _context.PSSetSampler(0, _sampler);
                // Slots 0 and 1 match t0 and t1 in the shader; _cursorSrv is always set after
                // initialization because of the 1×1 transparent placeholder.
                _context.PSSetShaderResources(0, new[] { _desktopSrv!, _cursorSrv! });
                // Default blend state writes shader output as is; cursor alpha blending happens
                // inside the shader through lerp.
                _context.OMSetBlendState(null);
                _context.RSSetState(null);

                // pass 1: Y plane — 전체 outW×outH viewport
                _context.RSSetViewport(new Viewport(0, 0, outW, outH, 0, 1));
                // The R8 view makes this pass write only the luma plane of the slot's NV12
                // texture.
                _context.OMSetRenderTargets(_rtvY[ringIdx]!);
                _context.PSSetShader(_psY);
                // Three vertices form one oversized triangle that covers the whole viewport.
                _context.Draw(3, 0);

                // pass 2: UV plane — outW/2×outH/2 viewport, UV용 RTV (R8G8 뷰).
                _context.RSSetViewport(new Viewport(0, 0, outW / 2, outH / 2, 0, 1));
                _context.OMSetRenderTargets(_rtvUv[ringIdx]!);
                _context.PSSetShader(_psUv);
                _context.Draw(3, 0);

                // cleanup: RT 언바인드
                _context.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
                // An array of two nulls clears both t0 and t1.
                _context.PSSetShaderResources(0, new ID3D11ShaderResourceView[2]);

                // Submits the queued draws to the GPU before the texture is handed to the caller.
                _context.Flush();

                // The converter keeps ownership; the texture is disposed on the next size change
                // or in Dispose.
                return _nv12Ring[ringIdx];
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        private void EnsureOutputRing(int outW, int outH)
        {
            // The ring is rebuilt only when the output size changes or it was never built.
            if (_outW == outW && _outH == outH && _nv12Ring[0] != null) return;
            ReleaseRing();

            var desc = new Texture2DDescription
            {
                Width = (uint)outW, Height = (uint)outH,
                MipLevels = 1, ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            };
            // On an NV12 texture an R8_UNorm render-target view addresses the full-size luma
            // plane.
            var rtvYDesc = new RenderTargetViewDescription
            {
                Format = Format.R8_UNorm,
                ViewDimension = RenderTargetViewDimension.Texture2D,
                Texture2D = new Texture2DRenderTargetView { MipSlice = 0 },
            };
            // An R8G8_UNorm view addresses the half-size chroma plane, with Cb in red and Cr in
            // green.
            var rtvUvDesc = new RenderTargetViewDescription
            {
                Format = Format.R8G8_UNorm,
                ViewDimension = RenderTargetViewDimension.Texture2D,
                Texture2D = new Texture2DRenderTargetView { MipSlice = 0 },
            };
            for (int i = 0; i < _nv12Ring.Length; i++)
            {
                _nv12Ring[i] = _device.CreateTexture2D(desc);
                _rtvY[i] = _device.CreateRenderTargetView(_nv12Ring[i]!, rtvYDesc);
                _rtvUv[i] = _device.CreateRenderTargetView(_nv12Ring[i]!, rtvUvDesc);
            }
            _outW = outW; _outH = outH;
        }

        /// <summary>
        /// Field order must match the cbuffer: the first four floats fill CursorRect and the next
        /// four fill Flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ShaderParams
        {
            public float CurLeft, CurTop, CurInvW, CurInvH;
            public float HasCursor;
            public float InvOutW, InvOutH;
            public float Pad;
        }

        /// <summary>
        /// VSMain maps vertex ids 0, 1 and 2 to UV (0,0), (2,0) and (0,2) and to clip positions
        /// (-1,1), (3,1) and (-1,-3), a triangle covering the whole target. SampleCompositedRgb
        /// reads the desktop at that UV and, inside the cursor rectangle, blends cursor color by
        /// its alpha. PSY writes luma to red; PSUV writes Cb and Cr to red and green. Values
        /// outside 0..1 are clamped by saturate.
        /// </summary>
        private const string HlslSource = @"
cbuffer Params : register(b0) {
    float4 CursorRect;    // x=left, y=top, z=invWidth, w=invHeight (in normalized 0..1 desktop UV)
    float4 Flags;         // x=hasCursor (0 or 1), y=invOutW, z=invOutH, w=0
};

Texture2D DesktopTex : register(t0);
Texture2D CursorTex  : register(t1);
SamplerState LinearSamp : register(s0);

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

float3 SampleCompositedRgb(float2 uv) {
    float3 rgb = DesktopTex.Sample(LinearSamp, uv).rgb;
    if (Flags.x > 0.5) {
        float2 cuv = (uv - CursorRect.xy) * CursorRect.zw;
        if (cuv.x >= 0.0 && cuv.x <= 1.0 && cuv.y >= 0.0 && cuv.y <= 1.0) {
            float4 cur = CursorTex.Sample(LinearSamp, cuv);
            rgb = lerp(rgb, cur.rgb, cur.a);
        }
    }
    return rgb;
}

float4 PSY(VSOut inp) : SV_TARGET {
    float3 rgb = SampleCompositedRgb(inp.UV);
    // BT.709 Studio Range Y (16..235)
    float y = dot(rgb, float3(0.182586, 0.614231, 0.062007)) + 0.062745;
    return float4(saturate(y), 0.0, 0.0, 1.0);
}

float4 PSUV(VSOut inp) : SV_TARGET {
    float3 rgb = SampleCompositedRgb(inp.UV);
    // BT.709 Studio Range Cb/Cr (16..240)
    float u = dot(rgb, float3(-0.100644, -0.338572, 0.439216)) + 0.501961;
    float v = dot(rgb, float3( 0.439216, -0.398942, -0.040274)) + 0.501961;
    return float4(saturate(u), saturate(v), 0.0, 1.0);
}
";

        /// <summary>
        /// Compiles the whole source once per entry point and returns the bytecode. On failure it
        /// throws with the compiler's text, or the HRESULT in hex when there is none.
        /// </summary>
        private static byte[] CompileHlsl(string entryPoint, string target)
        {
            var src = System.Text.Encoding.UTF8.GetBytes(HlslSource);
            int hr = D3DCompile(src, (nuint)src.Length, "GpuNv12.hlsl", IntPtr.Zero, IntPtr.Zero,
                                entryPoint, target, D3DCompileOptimizationLevel3, 0,
                                out IntPtr blob, out IntPtr err);
            try
            {
                if (hr != 0 || blob == IntPtr.Zero)
                {
                    string msg = err != IntPtr.Zero ? ReadBlobString(err) : $"HRESULT 0x{hr:X8}";
                    throw new InvalidOperationException($"HLSL compile {entryPoint} failed: {msg}");
                }
                return ReadBlobBytes(blob);
            }
            finally
            {
                // Both blobs are released on every path, including after the throw above.
                if (blob != IntPtr.Zero) Marshal.Release(blob);
                if (err != IntPtr.Zero) Marshal.Release(err);
            }
        }

        /// <summary>
        /// Reads compiler error output as UTF-8 text.
        /// </summary>
        private static string ReadBlobString(IntPtr blob)
        {
            return System.Text.Encoding.UTF8.GetString(ReadBlobBytes(blob));
        }

        /// <summary>
        /// Copies an ID3DBlob's bytes (GetBufferPointer and GetBufferSize, slots 3 and 4); the
        /// caller keeps and releases its reference.
        /// </summary>
        internal static unsafe byte[] ReadBlobBytes(IntPtr blob)
        {
            IntPtr* vtbl = *(IntPtr**)blob;
            IntPtr data = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr>)vtbl[3])(blob);
            nuint size = ((delegate* unmanaged[Stdcall]<IntPtr, nuint>)vtbl[4])(blob);
            var bytes = new byte[(int)size];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Views are disposed before their texture, and each dispose is guarded separately so one
        /// failure does not stop the rest.
        /// </summary>
        private void ReleaseRing()
        {
            for (int i = 0; i < _nv12Ring.Length; i++)
            {
                try { _rtvY[i]?.Dispose(); } catch { }
                try { _rtvUv[i]?.Dispose(); } catch { }
                try { _nv12Ring[i]?.Dispose(); } catch { }
                _rtvY[i] = null; _rtvUv[i] = null; _nv12Ring[i] = null;
            }
            // Zero size ensures EnsureOutputRing rebuilds the ring even if called again with the
            // old size.
            _outW = 0; _outH = 0;
        }

        /// <summary>
        /// Releases the ring first, then the views before their textures, and sets IsReady false so
        /// Convert returns null afterwards.
        /// </summary>
        public void Dispose()
        {
            ReleaseRing();
            try { _desktopSrv?.Dispose(); } catch { }
            try { _cursorSrv?.Dispose(); } catch { }
            try { _cursorTex?.Dispose(); } catch { }
            try { _cbParams?.Dispose(); } catch { }
            try { _sampler?.Dispose(); } catch { }
            try { _psUv?.Dispose(); } catch { }
            try { _psY?.Dispose(); } catch { }
            try { _vs?.Dispose(); } catch { }
            // 텍스처를 해제하면 desktopBgra 포인터가 재할당될 수 있으니 SRV 캐시도 폐기.
            _desktopSrv = null; _cachedDesktopPtr = IntPtr.Zero;
            IsReady = false;
        }
    }
}
