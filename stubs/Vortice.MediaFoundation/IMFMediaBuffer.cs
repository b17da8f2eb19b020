// Stand-in binding for the Vortice.MediaFoundation package (not served here). Buffers, the DXGI device
// manager and the event generator; each member calls its slot in the native vtable (mfobjects.h order).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        IntPtr p;
        uint max, cur;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, uint*, uint*, int>)this[3])(NativePointer, &p, &max, &cur)).CheckError();
        buffer = p;
        maxLength = (int)max;
        currentLength = (int)cur;
    }

    public void Unlock() =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer)).CheckError();

    /// <summary>
    /// Set-only here; the library property also reads the length back through GetCurrentLength.
    /// </summary>
    public int CurrentLength
    {
        set => new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)this[6])(NativePointer, (uint)value)).CheckError();
    }
}

[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public unsafe class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public void Lock2D(out IntPtr scanline0, out int pitch)
    {
        IntPtr p;
        int stride;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int*, int>)this[3])(NativePointer, &p, &stride)).CheckError();
        scanline0 = p;
        pitch = stride;
    }

    public void Unlock2D() =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer)).CheckError();

    public int ContiguousLength
    {
        get
        {
            uint length;
            new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[7])(NativePointer, &length)).CheckError();
            return (int)length;
        }
    }
}

[Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
public unsafe class IMFDXGIBuffer : ComObject
{
    public IMFDXGIBuffer(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>The returned interface carries a reference the caller releases.</summary>
    public IntPtr GetResource(Guid iid)
    {
        IntPtr resource;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)this[3])(NativePointer, &iid, &resource)).CheckError();
        return resource;
    }

    public uint SubresourceIndex
    {
        get
        {
            uint index;
            new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[4])(NativePointer, &index)).CheckError();
            return index;
        }
    }
}

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>The token MFCreateDXGIDeviceManager handed out; ResetDevice must present it.</summary>
    internal uint ResetToken;

    /// <summary>
    /// Takes no token argument, unlike the library method, which its caller hands the reset token;
    /// here the token comes from ResetToken, so the manager must carry the one its creation
    /// returned.
    /// </summary>
    public void ResetDevice(ComObject device) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint, int>)this[7])(NativePointer, device.NativePointer, ResetToken)).CheckError();
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public unsafe class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(IntPtr nativePtr) : base(nativePtr) { }

    public IMFMediaEvent GetEvent(int flags)
    {
        IntPtr ev;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[3])(NativePointer, (uint)flags, &ev)).CheckError();
        return new IMFMediaEvent(ev);
    }
}
