/*
 * Native half of NativeAmfVideoEncoder: loads amfrt64.dll once, gets the AMF factory through its
 * AMFInit export, and calls AMF objects through their C method tables. Slot numbers follow the C
 * vtable layouts of the AMF SDK headers (AMFInterface, AMFPropertyStorage, AMFPropertyStorageEx,
 * AMFContext, AMFComponent, AMFData, AMFBuffer, AMFSurface, AMFPlane).
 */
using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace CyviVia.Core.Codecs;

public sealed partial class NativeAmfVideoEncoder
{
    // AMF_MAKE_FULL_VERSION(1, 4, 0, 0): the lowest 1.4 API, so any 1.4 runtime accepts it.
    private const ulong AMF_REQUESTED_VERSION = 1UL << 48 | 4UL << 32;

    // AMFFactory (not reference counted)
    private const int SLOT_FACTORY_CREATE_CONTEXT = 0;
    private const int SLOT_FACTORY_CREATE_COMPONENT = 1;
    // AMFInterface
    private const int SLOT_RELEASE = 1;
    private const int SLOT_QUERY_INTERFACE = 2;
    // AMFPropertyStorage
    private const int SLOT_SET_PROPERTY = 3;
    // AMFContext
    private const int SLOT_CONTEXT_TERMINATE = 13;
    private const int SLOT_CONTEXT_INIT_DX11 = 18;
    private const int SLOT_CONTEXT_ALLOC_SURFACE = 44;
    private const int SLOT_CONTEXT_CREATE_SURFACE_FROM_DX11 = 49;
    // AMFComponent (after the four AMFPropertyStorageEx slots 13..16)
    private const int SLOT_COMPONENT_INIT = 17;
    private const int SLOT_COMPONENT_TERMINATE = 19;
    private const int SLOT_COMPONENT_FLUSH = 21;
    private const int SLOT_COMPONENT_SUBMIT_INPUT = 22;
    private const int SLOT_COMPONENT_QUERY_OUTPUT = 23;
    // AMFData (AMFBuffer and AMFSurface continue after it)
    private const int SLOT_DATA_SET_PTS = 19;
    private const int SLOT_DATA_SET_DURATION = 21;
    private const int SLOT_BUFFER_GET_SIZE = 24;
    private const int SLOT_BUFFER_GET_NATIVE = 25;
    private const int SLOT_SURFACE_GET_PLANE_AT = 25;
    // AMFPlane
    private const int SLOT_PLANE_GET_NATIVE = 4;
    private const int SLOT_PLANE_GET_HPITCH = 10;

    /// <summary>
    /// Loads the runtime and creates the factory once; the answer is cached for the process. On
    /// machines without the AMD runtime the DLL is absent and this returns false.
    /// </summary>
    public static unsafe bool IsAvailable()
    {
        lock (_amfInitLock)
        {
            if (_amfProbeDone) return _amfAvailable;
            _amfProbeDone = true;
            if (!NativeLibrary.TryLoad("amfrt64.dll", out _amfDllHandle)) return false;

            if (NativeLibrary.TryGetExport(_amfDllHandle, "AMFInit", out IntPtr amfInit))
            {
                IntPtr factory = IntPtr.Zero;
                int res = ((delegate* unmanaged[Cdecl]<ulong, IntPtr*, int>)amfInit)(AMF_REQUESTED_VERSION, &factory);
                if (res == AMF_OK && factory != IntPtr.Zero)
                {
                    _amfFactory = factory;
                    _amfAvailable = true;
                    return true;
                }
            }
            NativeLibrary.Free(_amfDllHandle);
            _amfDllHandle = IntPtr.Zero;
            return false;
        }
    }

    /// <summary>
    /// Builds a real encoder at the given size (HEVC first, then H.264) on its own device and
    /// reports the name of the GPU that accepted it.
    /// </summary>
    public static bool Probe(int width, int height, int fps, out string winName)
    {
        winName = "";
        if (!IsAvailable()) return false;
        foreach (bool hevc in new[] { true, false })
        {
            try
            {
                using var encoder = new NativeAmfVideoEncoder(width, height, fps, 20000, hevc);
                try
                {
                    using var dxgi = encoder._ownedD3D!.QueryInterface<IDXGIDevice>();
                    using var adapter = dxgi.GetAdapter();
                    winName = adapter.Description.Description;
                }
                catch { }
                return true;
            }
            catch { }
        }
        return false;
    }

    private static unsafe int FactoryCreateContext(IntPtr factory, IntPtr* context)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)GetVtblSlot(factory, SLOT_FACTORY_CREATE_CONTEXT))(factory, context);

    private static unsafe int FactoryCreateComponent(IntPtr factory, IntPtr context, char* id, IntPtr* component)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, char*, IntPtr*, int>)GetVtblSlot(factory, SLOT_FACTORY_CREATE_COMPONENT))(factory, context, id, component);

    private static unsafe int ContextInitDX11(IntPtr context, IntPtr d3d11Device, int dxVersion)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int, int>)GetVtblSlot(context, SLOT_CONTEXT_INIT_DX11))(context, d3d11Device, dxVersion);

    private static unsafe int ContextTerminate(IntPtr context)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVtblSlot(context, SLOT_CONTEXT_TERMINATE))(context);

    private static unsafe int ContextAllocSurface(IntPtr context, int memoryType, int format, int width, int height, IntPtr* surface)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int, int, int, int, IntPtr*, int>)GetVtblSlot(context, SLOT_CONTEXT_ALLOC_SURFACE))(context, memoryType, format, width, height, surface);

    private static unsafe int ContextCreateSurfaceFromDX11Native(IntPtr context, IntPtr texture, IntPtr* surface, IntPtr observer)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, IntPtr, int>)GetVtblSlot(context, SLOT_CONTEXT_CREATE_SURFACE_FROM_DX11))(context, texture, surface, observer);

    /// <summary>
    /// The property name is passed as a NUL-terminated UTF-16 string and the variant by value.
    /// </summary>
    private static unsafe int SetProperty(IntPtr obj, string name, AMFVariantStruct value)
    {
        fixed (char* pName = name)
            return ((delegate* unmanaged[Stdcall]<IntPtr, char*, AMFVariantStruct, int>)GetVtblSlot(obj, SLOT_SET_PROPERTY))(obj, pName, value);
    }

    private static unsafe int ComponentInit(IntPtr component, int format, int width, int height)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int, int, int, int>)GetVtblSlot(component, SLOT_COMPONENT_INIT))(component, format, width, height);

    private static unsafe int ComponentTerminate(IntPtr component)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVtblSlot(component, SLOT_COMPONENT_TERMINATE))(component);

    private static unsafe int ComponentFlush(IntPtr component)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVtblSlot(component, SLOT_COMPONENT_FLUSH))(component);

    private static unsafe int ComponentSubmitInput(IntPtr component, IntPtr data)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)GetVtblSlot(component, SLOT_COMPONENT_SUBMIT_INPUT))(component, data);

    private static unsafe int ComponentQueryOutput(IntPtr component, IntPtr* data)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)GetVtblSlot(component, SLOT_COMPONENT_QUERY_OUTPUT))(component, data);

    private static unsafe int InterfaceRelease(IntPtr obj)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVtblSlot(obj, SLOT_RELEASE))(obj);

    private static unsafe int InterfaceQueryInterface(IntPtr obj, AMFGuid* iid, IntPtr* result)
        => ((delegate* unmanaged[Stdcall]<IntPtr, AMFGuid*, IntPtr*, int>)GetVtblSlot(obj, SLOT_QUERY_INTERFACE))(obj, iid, result);

    private static unsafe void DataSetPts(IntPtr data, long pts)
        => ((delegate* unmanaged[Stdcall]<IntPtr, long, void>)GetVtblSlot(data, SLOT_DATA_SET_PTS))(data, pts);

    private static unsafe void DataSetDuration(IntPtr data, long duration)
        => ((delegate* unmanaged[Stdcall]<IntPtr, long, void>)GetVtblSlot(data, SLOT_DATA_SET_DURATION))(data, duration);

    private static unsafe nuint BufferGetSize(IntPtr buffer)
        => ((delegate* unmanaged[Stdcall]<IntPtr, nuint>)GetVtblSlot(buffer, SLOT_BUFFER_GET_SIZE))(buffer);

    private static unsafe IntPtr BufferGetNative(IntPtr buffer)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr>)GetVtblSlot(buffer, SLOT_BUFFER_GET_NATIVE))(buffer);

    /// <summary>
    /// The plane belongs to the surface and is not reference counted separately.
    /// </summary>
    private static unsafe IntPtr SurfaceGetPlaneAt(IntPtr surface, nuint index)
        => ((delegate* unmanaged[Stdcall]<IntPtr, nuint, IntPtr>)GetVtblSlot(surface, SLOT_SURFACE_GET_PLANE_AT))(surface, index);

    private static unsafe int PlaneGetHPitch(IntPtr plane)
        => ((delegate* unmanaged[Stdcall]<IntPtr, int>)GetVtblSlot(plane, SLOT_PLANE_GET_HPITCH))(plane);

    private static unsafe IntPtr PlaneGetNative(IntPtr plane)
        => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr>)GetVtblSlot(plane, SLOT_PLANE_GET_NATIVE))(plane);
}
