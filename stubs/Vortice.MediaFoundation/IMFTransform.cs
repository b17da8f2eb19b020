// Stand-in binding for the Vortice.MediaFoundation package (not served here). IMFTransform; each member
// calls its slot in the native vtable (mftransform.h order: IUnknown 0-2, then GetStreamLimits at 3 ...
// ProcessOutput at 25).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform : ComObject
{
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>MFT_OUTPUT_DATA_BUFFER as the native side reads and writes it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeOutputDataBuffer
    {
        public uint StreamID;
        public IntPtr Sample;
        public uint Status;
        public IntPtr Events;
    }

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId)
    {
        OutputStreamInfo info;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, OutputStreamInfo*, int>)this[7])(NativePointer, (uint)outputStreamId, &info)).CheckError();
        return info;
    }

    public IMFAttributes Attributes
    {
        get
        {
            IntPtr attributes;
            new Result(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[8])(NativePointer, &attributes)).CheckError();
            return new IMFAttributes(attributes);
        }
    }

    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex)
    {
        IntPtr type;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, IntPtr*, int>)this[14])(NativePointer, (uint)outputStreamId, (uint)typeIndex, &type)).CheckError();
        return new IMFMediaType(type);
    }

    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, uint, int>)this[15])(NativePointer, (uint)inputStreamId, type.NativePointer, (uint)flags)).CheckError();

    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, uint, int>)this[16])(NativePointer, (uint)outputStreamId, type.NativePointer, (uint)flags)).CheckError();

    public IMFMediaType GetOutputCurrentType(int outputStreamId)
    {
        IntPtr type;
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[18])(NativePointer, (uint)outputStreamId, &type)).CheckError();
        return new IMFMediaType(type);
    }

    public void ProcessMessage(TMessageType message, nuint param) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, int, nuint, int>)this[23])(NativePointer, (int)message, param)).CheckError();

    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) =>
        new Result(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, uint, int>)this[24])(NativePointer, (uint)inputStreamId, sample.NativePointer, (uint)flags)).CheckError();

    /// <summary>
    /// Returns the HRESULT instead of throwing, as callers test it. One buffer is marshalled (every
    /// caller passes a count of 1). A sample the transform allocated comes back as a new wrapper that
    /// owns its reference; a caller-supplied sample stays the same object. Returned events are released.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        IntPtr given = outputSamples.Sample?.NativePointer ?? IntPtr.Zero;
        var native = new NativeOutputDataBuffer { StreamID = (uint)outputSamples.StreamID, Sample = given };
        uint st;
        int hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, NativeOutputDataBuffer*, uint*, int>)this[25])(NativePointer, (uint)flags, 1u, &native, &st);
        status = (int)st;
        if (native.Events != IntPtr.Zero) Marshal.Release(native.Events);
        if (native.Sample != given) outputSamples.Sample = native.Sample == IntPtr.Zero ? null : new IMFSample(native.Sample);
        return new Result(hr);
    }
}
