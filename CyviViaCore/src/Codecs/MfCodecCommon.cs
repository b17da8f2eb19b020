/*
 * Collects the Media Foundation plumbing that the encoders share. It holds the subtype, interface
 * and codec-property GUIDs, a hand-declared ICodecAPI with a minimal PROPVARIANT, and a one-time,
 * thread-safe MFStartup. Best-effort setters push bool and uint options into an encoder and ignore
 * failures. InspectAnnexB scans encoded output for parameter-set and IDR units so callers can
 * detect keyframes and extract configuration bytes. ConvertBgraToNv12 produces the planar input
 * that the encoders consume when frames arrive as CPU BGRA.
 */
namespace CyviVia.Core.Codecs;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

internal static class MfCodecCommon
{
    /// <summary>
    /// These values come from the platform headers and must match them exactly, because COM and MF
    /// look up types and interfaces by these identifiers.
    /// </summary>
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    public static readonly Guid MFVideoFormat_HEVC = new("43564548-0000-0010-8000-00AA00389B71");
    public static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    public static readonly Guid IID_IMFTransform = new("BF94C121-5B05-4E6F-8000-BA598961414D");
    public static readonly Guid IID_ICodecAPI = new("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA");
    public static readonly Guid IID_ID3D11Texture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    
    // GUIDs
    public static readonly Guid MFT_FRIENDLY_NAME_Attribute = new("314FFBAE-5B41-4C95-9C19-4E7D586FACE3");
    public static readonly Guid MF_LOW_LATENCY = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    /// <summary>
    /// This is the same GUID as MF_LOW_LATENCY, so setting either one through ICodecAPI targets the
    /// same property.
    /// </summary>
    public static readonly Guid CODECAPI_AVLowLatencyMode = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1C0608E9-370C-4710-8A58-CB6181C42423");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitrate = new("F7222374-2144-4815-B550-A37F8E12EE52");
    public static readonly Guid CODECAPI_AVEncCommonMaxBitrate = new("9651EAE4-39B9-4EBF-85EF-D7F444EC7465");
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95F31B26-95A4-41AA-9303-246A7FC6EEF1");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398C1B98-8353-475A-9EF2-8F265D260345");
    public static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8D390AAC-DC5C-4200-B57F-814D04BABAB2");
    public static readonly Guid CODECAPI_AVEncCommonQualityVsSpeed = new("98332DF8-03CD-476B-89FA-3F9E442DEC9F");
    public static readonly Guid CODECAPI_AVEncCommonQuality = new("FCBF57A3-7EA5-4B0C-9644-69B40C39C391");
    public static readonly Guid CODECAPI_AVEncNumWorkerThreads = new("B0C8BF60-16F7-4951-A3B9-7B8A5B0B9A05");
    public static readonly Guid CODECAPI_AVEncVideoMaxNumRefFrame = new("964829ED-94F9-43B4-B74D-EF40944B69A0");

    // Defines COM interfaces
    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICodecAPI
    {
        /// <summary>
        /// The declaration order must follow the native vtable, because COM dispatches by slot.
        /// PreserveSig makes each method return its HRESULT instead of throwing.
        /// </summary>
        [PreserveSig] int IsSupported(ref Guid api);
        [PreserveSig] int IsModifiable(ref Guid api);
        [PreserveSig] int GetParameterRange(ref Guid api, out PROPVARIANT valueMin, out PROPVARIANT valueMax, out PROPVARIANT steppingDelta);
        [PreserveSig] int GetParameterValues(ref Guid api, out IntPtr values, out uint valuesCount);
        [PreserveSig] int GetDefaultValue(ref Guid api, out PROPVARIANT value);
        [PreserveSig] int GetValue(ref Guid api, out PROPVARIANT value);
        [PreserveSig] int SetValue(ref Guid api, ref PROPVARIANT value);
    }

    /// <summary>
    /// Only the type tag at offset 0 and the value union at offset 8 are mapped. The fixed 24-byte
    /// size reserves room for the rest of the native variant when it is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PROPVARIANT
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public short shortVal;
        [FieldOffset(8)] public uint uintVal;
    }

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int NativeMFStartup(uint version, uint dwFlags);

    /// <summary>
    /// This flag is read and written only under _mfLock. It is set only after MFStartup succeeds,
    /// so a failed start is retried on the next call.
    /// </summary>
    private static bool _mfInitialized;
    private static readonly object _mfLock = new();

    public static void EnsureMfStartup()
    {
        lock (_mfLock)
        {
            if (!_mfInitialized)
            {
                // MF_VERSION = 0x00020070
                int hr = NativeMFStartup(0x00020070, 0); // MFSTARTUP_FULL
                if (hr < 0) throw new InvalidOperationException($"MFStartup failed: 0x{hr:X8}");
                _mfInitialized = true;
            }
        }
    }

    /// <summary>
    /// By COM rules, a successful call hands the caller one reference in ppv, which the caller must
    /// release.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "CoCreateInstance")]
    public static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);

    /// <summary>
    /// For example, hi=1920 and lo=1080 give 1920 shifted into the upper 32 bits, OR 1080 in the
    /// lower bits. The cast before the shift keeps the high word from being lost.
    /// </summary>
    public static ulong PackUInt64(uint hi, uint lo)
    {
        return ((ulong)hi << 32) | lo;
    }

    public static void TrySetCodecBool(ICodecAPI? api, Guid prop, bool value)
    {
        if (api == null) return;
        try
        {
            // VARIANT_TRUE is -1, with all bits set, rather than 1, so true maps to -1.
            var pv = new PROPVARIANT { vt = 11 /* VT_BOOL */, shortVal = value ? (short)-1 : (short)0 };
            // The returned HRESULT is discarded and exceptions are caught, so an unsupported or
            // rejected property silently leaves the encoder's default in place.
            api.SetValue(ref prop, ref pv);
        }
        catch { }
    }

    public static void TrySetCodecUInt32(ICodecAPI? api, Guid prop, uint value)
    {
        if (api == null) return;
        try
        {
            var pv = new PROPVARIANT { vt = 19 /* VT_UI4 */, uintVal = value };
            api.SetValue(ref prop, ref pv);
        }
        catch { }
    }

    /// <summary>
    /// The buffer must be Annex B, with units separated by 3- or 4-byte start codes. The out values
    /// report whether any parameter sets or IDR units appear, and configBytes is null when no
    /// parameter sets appear.
    /// </summary>
    public static void InspectAnnexB(byte[] data, bool isHevc, out bool hasConfig, out bool hasIdr, out byte[]? configBytes)
    {
        hasConfig = false;
        hasIdr = false;
        configBytes = null;

        // Find NAL units
        // A simple scan for 0x000001 or 0x00000001
        var nalUnits = new List<(int Offset, int NalType)>();
        int i = 0;
        // Stopping three bytes before the end leaves room to read a start code plus at least one
        // header byte.
        while (i < data.Length - 3)
        {
            if (data[i] == 0 && data[i + 1] == 0)
            {
                int off = -1;
                // The length checks ensure that the NAL header byte after the start code exists
                // before it is read.
                if (data[i + 2] == 1 && (i + 3 < data.Length)) off = 3;
                else if (data[i + 2] == 0 && (i + 4 < data.Length) && data[i + 3] == 1) off = 4;

                if (off != -1)
                {
                    // HEVC keeps the type in bits 1–6 of the first header byte, so 0x40 gives 32,
                    // a VPS. H.264 uses the low 5 bits, so 0x67 gives 7, an SPS.
                    int nalType = isHevc ? ((data[i + off] >> 1) & 0x3F) : (data[i + off] & 0x1F);
                    nalUnits.Add((i, nalType));
                    // Jumping past the start code keeps its trailing 01 from being rescanned as
                    // data.
                    i += off;
                    continue;
                }
            }
            i++;
        }

        using var configMs = new MemoryStream();
        for (int j = 0; j < nalUnits.Count; j++)
        {
            int start = nalUnits[j].Offset;
            // Each unit runs from its own start code to the next unit's start code, so the copied
            // config bytes keep their start codes. If units start at offsets 0 and 10, the first
            // unit is 10 bytes long.
            int end = j + 1 < nalUnits.Count ? nalUnits[j + 1].Offset : data.Length;
            int type = nalUnits[j].NalType;

            if (isHevc)
            {
                // In HEVC, types 32–34 are VPS, SPS and PPS, and types 19–21 are the IDR and CRA
                // random-access pictures.
                if (type == 32 || type == 33 || type == 34)
                {
                    hasConfig = true;
                    configMs.Write(data, start, end - start);
                }
                else if (type >= 19 && type <= 21)
                {
                    hasIdr = true;
                }
            }
            else
            {
                // In H.264, types 7 and 8 are SPS and PPS, and type 5 is an IDR slice.
                if (type == 7 || type == 8)
                {
                    hasConfig = true;
                    configMs.Write(data, start, end - start);
                }
                else if (type == 5)
                {
                    hasIdr = true;
                }
            }
        }

        if (configMs.Length > 0) configBytes = configMs.ToArray();
    }

    /// <summary>
    /// A frame smaller than the encoder (below its 320x240 floor) is copied into the top-left of a
    /// black frame of the encoder's size, so ConvertBgraToNv12 reads no row the frame lacks. Any
    /// other frame, and null, is returned as it is.
    /// </summary>
    public static byte[]? PadBgraToSize(byte[]? bgra, int width, int height, int encoderWidth, int encoderHeight)
    {
        if (bgra == null || (width >= encoderWidth && height >= encoderHeight)) return bgra;
        var padded = new byte[encoderWidth * encoderHeight * 4];
        for (int y = 0; y < Math.Min(height, encoderHeight); y++)
            Buffer.BlockCopy(bgra, y * width * 4, padded, y * encoderWidth * 4, Math.Min(width, encoderWidth) * 4);
        return padded;
    }

    /// <summary>
    /// Expects even dimensions, a BGRA buffer of width*height*4 bytes and an NV12 buffer of
    /// width*height*3/2 bytes. The output is a full Y plane followed by height/2 rows of
    /// interleaved U,V pairs, each row width bytes long.
    /// </summary>
    public static unsafe void ConvertBgraToNv12(byte[] bgra, byte[] nv12, int width, int height)
    {
        int yPlaneSize = width * height;
        // Each iteration owns two source rows, two Y rows and one UV row, so the parallel writes
        // never overlap.
        Parallel.For(0, height / 2, yPair =>
        {
            int yRow0 = yPair * 2;
            int yRow1 = yRow0 + 1;

            fixed (byte* pBgra = bgra)
            fixed (byte* pNv12 = nv12)
            {
                // The long casts keep the row-offset products from overflowing int on large
                // frames.
                byte* src0 = pBgra + (long)yRow0 * width * 4;
                byte* src1 = pBgra + (long)yRow1 * width * 4;

                byte* dstY0 = pNv12 + (long)yRow0 * width;
                byte* dstY1 = pNv12 + (long)yRow1 * width;
                // At 1920x1080, yPlaneSize is 2,073,600, so UV row 3 starts at 2,073,600 + 3*1920.
                byte* dstUV = pNv12 + yPlaneSize + (long)yPair * width;

                for (int c = 0; c < width; c += 2)
                {
                    // Y for 2x2 block
                    byte* p00 = src0 + c * 4;
                    byte* p01 = p00 + 4;
                    byte* p10 = src1 + c * 4;
                    byte* p11 = p10 + 4;

                    // BT.601 limited-range integer approximation
                    
                    // Compute Y
                    dstY0[c] = (byte)(((66 * p00[2] + 129 * p00[1] + 25 * p00[0] + 128) >> 8) + 16);
                    // Worked example: white (255,255,255) gives (220*255+128)>>8 = 219, plus 16 =
                    // 235, and black gives 16. Y therefore stays within 16..235 and needs no
                    // clamp.
                    dstY0[c + 1] = (byte)(((66 * p01[2] + 129 * p01[1] + 25 * p01[0] + 128) >> 8) + 16);
                    dstY1[c] = (byte)(((66 * p10[2] + 129 * p10[1] + 25 * p10[0] + 128) >> 8) + 16);
                    dstY1[c + 1] = (byte)(((66 * p11[2] + 129 * p11[1] + 25 * p11[0] + 128) >> 8) + 16);

                    // Average RGB for UV (Subsample 2x2)
                    int r = (p00[2] + p01[2] + p10[2] + p11[2] + 2) >> 2;
                    int g = (p00[1] + p01[1] + p10[1] + p11[1] + 2) >> 2;
                    int b = (p00[0] + p01[0] + p10[0] + p11[0] + 2) >> 2;

                    // Compute UV
                    int u = ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
                    // Chroma is computed once per 2x2 block from the rounded average colour. Grey
                    // inputs cancel to 128, for example white gives (0*255+128)>>8 + 128 = 128.
                    int v = ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;

                    // The clamp keeps U and V within the limited range 16..240 before they are
                    // narrowed to bytes.
                    dstUV[c] = (byte)Math.Clamp(u, 16, 240);
                    dstUV[c + 1] = (byte)Math.Clamp(v, 16, 240);
                }
            }
        });
    }
}
