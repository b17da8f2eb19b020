// Stand-in binding for the Vortice.MediaFoundation package (not served here). IMFAttributes and the
// interfaces built on it; each member calls its slot in the native vtable (mfobjects.h order:
// IUnknown 0-2, IMFAttributes 3-32, then the derived interface from 33).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Only these typed getters and setters are bound; the library class also wraps the rest of
    /// IMFAttributes, such as item counts and blobs.
    /// </summary>
    public uint GetUInt32(Guid key)
    {
        uint value;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint*, int>)this[7])(NativePointer, &key, &value)).CheckError();
        return value;
    }

    public ulong GetUInt64(Guid key)
    {
        ulong value;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong*, int>)this[8])(NativePointer, &key, &value)).CheckError();
        return value;
    }

    public Guid GetGUID(Guid key)
    {
        Guid value;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)this[10])(NativePointer, &key, &value)).CheckError();
        return value;
    }

    /// <summary>GetAllocatedString: the string is copied and its CoTaskMem block freed.</summary>
    public string GetString(Guid key)
    {
        IntPtr text;
        uint length;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, uint*, int>)this[13])(NativePointer, &key, &text, &length)).CheckError();
        try { return Marshal.PtrToStringUni(text, (int)length); }
        finally { Marshal.FreeCoTaskMem(text); }
    }

    public void Set(Guid key, uint value) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)this[21])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, ulong value) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)this[22])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, Guid value) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value)).CheckError();
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType : IMFAttributes
{
    /// <summary>
    /// Adds no members here; the library's IMFMediaType also wraps the media-type methods such as
    /// GetMajorType and IsEqual.
    /// </summary>
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public unsafe class IMFActivate : IMFAttributes
{
    public IMFActivate(IntPtr nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject
    {
        Guid iid = typeof(T).GUID;
        IntPtr obj;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)this[33])(NativePointer, &iid, &obj)).CheckError();
        return MarshallingHelpers.FromPointer<T>(obj)!;
    }

    public void ShutdownObject() =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, int>)this[34])(NativePointer)).CheckError();
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Set-only here; the library property also reads the time back through GetSampleTime, which
    /// this stub does not bind.
    /// </summary>
    public long SampleTime
    {
        set => new Result(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)this[36])(NativePointer, value)).CheckError();
    }

    public long SampleDuration
    {
        set => new Result(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)this[38])(NativePointer, value)).CheckError();
    }

    public int BufferCount
    {
        get
        {
            uint count;
            new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[39])(NativePointer, &count)).CheckError();
            return (int)count;
        }
    }

    public IMFMediaBuffer GetBufferByIndex(int index)
    {
        IntPtr buffer;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[40])(NativePointer, (uint)index, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        IntPtr buffer;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[41])(NativePointer, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public void AddBuffer(IMFMediaBuffer buffer) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[42])(NativePointer, buffer.NativePointer)).CheckError();
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public unsafe class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(IntPtr nativePtr) : base(nativePtr) { }

    public MediaEventTypes EventType
    {
        get
        {
            uint type;
            new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[33])(NativePointer, &type)).CheckError();
            return (MediaEventTypes)type;
        }
    }
}
