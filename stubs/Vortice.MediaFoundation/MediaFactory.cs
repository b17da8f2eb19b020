// Stand-in binding for the Vortice.MediaFoundation package (not served here). The mfplat.dll exports
// CyviVia calls; each returns a wrapper that owns the reference the export hands out.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static unsafe class MediaFactory
{
    private const string MfPlat = "mfplat.dll";

    [DllImport(MfPlat, EntryPoint = "MFCreateSample", ExactSpelling = true)]
    private static extern int NativeCreateSample(IntPtr* sample);

    [DllImport(MfPlat, EntryPoint = "MFCreateMemoryBuffer", ExactSpelling = true)]
    private static extern int NativeCreateMemoryBuffer(uint maxLength, IntPtr* buffer);

    [DllImport(MfPlat, EntryPoint = "MFCreateDXGIDeviceManager", ExactSpelling = true)]
    private static extern int NativeCreateDXGIDeviceManager(uint* resetToken, IntPtr* manager);

    [DllImport(MfPlat, EntryPoint = "MFCreateMediaType", ExactSpelling = true)]
    private static extern int NativeCreateMediaType(IntPtr* type);

    [DllImport(MfPlat, EntryPoint = "MFCreateDXGISurfaceBuffer", ExactSpelling = true)]
    private static extern int NativeCreateDXGISurfaceBuffer(Guid* riid, IntPtr surface, uint subresourceIndex, int bottomUpWhenLinear, IntPtr* buffer);

    [DllImport(MfPlat, EntryPoint = "MFTEnumEx", ExactSpelling = true)]
    private static extern int NativeTEnumEx(Guid category, uint flags, RegisterTypeInfo* inputType, RegisterTypeInfo* outputType, IntPtr* activates, uint* count);

    public static IMFSample MFCreateSample()
    {
        IntPtr p;
        new Result(NativeCreateSample(&p)).CheckError();
        return new IMFSample(p);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        IntPtr p;
        new Result(NativeCreateMemoryBuffer((uint)maxLength, &p)).CheckError();
        return new IMFMediaBuffer(p);
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        uint token;
        IntPtr p;
        new Result(NativeCreateDXGIDeviceManager(&token, &p)).CheckError();
        return new IMFDXGIDeviceManager(p) { ResetToken = token };
    }

    public static IMFMediaType MFCreateMediaType()
    {
        IntPtr p;
        new Result(NativeCreateMediaType(&p)).CheckError();
        return new IMFMediaType(p);
    }

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear)
    {
        IntPtr p;
        new Result(NativeCreateDXGISurfaceBuffer(&riid, surface.NativePointer, (uint)subresourceIndex, bottomUpWhenLinear ? 1 : 0, &p)).CheckError();
        return new IMFMediaBuffer(p);
    }

    /// <summary>
    /// activates receives a CoTaskMem array of count IMFActivate pointers; the caller wraps each one
    /// and frees the array.
    /// </summary>
    public static void MFTEnumEx(Guid category, MftEnumFlag flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType, out IntPtr activates, out uint count)
    {
        RegisterTypeInfo input = inputType.GetValueOrDefault(), output = outputType.GetValueOrDefault();
        IntPtr array;
        uint n;
        new Result(NativeTEnumEx(category, (uint)flags, inputType.HasValue ? &input : null, outputType.HasValue ? &output : null, &array, &n)).CheckError();
        activates = array;
        count = n;
    }
}
