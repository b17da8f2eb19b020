// Stand-in binding for the Vortice.MediaFoundation package (not served here): the enums, structs and
// GUID keys CyviVia uses, with the values of the Windows SDK headers (mfobjects.h, mftransform.h, mfapi.h).
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    /// <summary>
    /// Only the members used here are listed; the SDK message type also defines others, such as the
    /// end-of-streaming notice.
    /// </summary>
    CommandFlush = 0,
    SetD3DManager = 2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
public enum ProcessOutputFlags
{
    None = 0,
}

/// <summary>_MFT_ENUM_FLAG.</summary>
[Flags]
public enum MftEnumFlag
{
    Syncmft = 0x1,
    Asyncmft = 0x2,
    Hardware = 0x4,
    Sortandfilter = 0x40,
}

/// <summary>MediaEventType.</summary>
public enum MediaEventTypes
{
    MEError = 1,
}

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER as the caller sees it; IMFTransform.ProcessOutput marshals it.</summary>
public struct OutputDataBuffer
{
    /// <summary>
    /// Holds only the stream ID and sample; the library's struct also exposes the status and events
    /// fields, which ProcessOutput here keeps to itself and releases.
    /// </summary>
    public int StreamID;
    public IMFSample? Sample;
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}
