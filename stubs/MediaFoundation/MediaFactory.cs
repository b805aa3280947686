// Stand-in for the unavailable Vortice.MediaFoundation package: a thin Media Foundation COM binding written from RemoteEncoder's calls.
// Entry points are mfplat.dll exports (mfapi.h); GUIDs and enum values from mfapi.h, mftransform.h, mfobjects.h.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.MediaFoundation;

/// <summary>
/// Only these entry points exist in this stub; the library's factory wraps many more Media
/// Foundation functions, MFShutdown among them.
/// </summary>
public static unsafe class MediaFactory
{
    private const uint MF_VERSION = 0x2 << 16 | 0x0070; // MF_SDK_VERSION << 16 | MF_API_VERSION
    private const uint MFSTARTUP_FULL = 0, MFSTARTUP_LITE = 1;

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartupNative(uint version, uint flags);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateAttributes")]
    private static extern int MFCreateAttributesNative(nint* attributes, uint initialSize);
    [DllImport("mfplat.dll", EntryPoint = "MFTEnum2")]
    private static extern int MFTEnum2Native(Guid category, uint flags, RegisterTypeInfo* inputType, RegisterTypeInfo* outputType,
        nint attributes, nint* activates, uint* count);
    [DllImport("mfplat.dll", EntryPoint = "MFTEnumEx")]
    private static extern int MFTEnumExNative(Guid category, uint flags, RegisterTypeInfo* inputType, RegisterTypeInfo* outputType,
        nint* activates, uint* count);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager")]
    private static extern int MFCreateDXGIDeviceManagerNative(uint* resetToken, nint* deviceManager);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static extern int MFCreateMediaTypeNative(nint* type);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGISurfaceBuffer")]
    private static extern int MFCreateDXGISurfaceBufferNative(Guid* riid, nint surface, uint subresourceIndex, int bottomUpWhenLinear, nint* buffer);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static extern int MFCreateSampleNative(nint* sample);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static extern int MFCreateMemoryBufferNative(uint maxLength, nint* buffer);

    public static Result MFStartup(bool useLightVersion) =>
        new(MFStartupNative(MF_VERSION, useLightVersion ? MFSTARTUP_LITE : MFSTARTUP_FULL));

    public static IMFAttributes MFCreateAttributes(int initialSize)
    {
        nint attributes;
        new Result(MFCreateAttributesNative(&attributes, (uint)initialSize)).CheckError();
        return new IMFAttributes(attributes);
    }

    /// <summary>The activates array is CoTaskMem; the caller releases each pointer and frees it.</summary>
    public static void MFTEnum2(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
        IMFAttributes attributes, out nint activates, out uint count)
    {
        RegisterTypeInfo input = inputType.GetValueOrDefault(), output = outputType.GetValueOrDefault();
        nint list;
        uint n;
        new Result(MFTEnum2Native(category, flags, inputType.HasValue ? &input : null, outputType.HasValue ? &output : null,
            attributes.NativePointer, &list, &n)).CheckError();
        activates = list; count = n;
    }

    /// <summary>The activates array is CoTaskMem; the caller releases each pointer and frees it.</summary>
    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
        out nint activates, out uint count)
    {
        RegisterTypeInfo input = inputType.GetValueOrDefault(), output = outputType.GetValueOrDefault();
        nint list;
        uint n;
        new Result(MFTEnumExNative(category, flags, inputType.HasValue ? &input : null, outputType.HasValue ? &output : null,
            &list, &n)).CheckError();
        activates = list; count = n;
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        uint token;
        nint manager;
        new Result(MFCreateDXGIDeviceManagerNative(&token, &manager)).CheckError();
        return new IMFDXGIDeviceManager(manager) { ResetToken = token };
    }

    public static IMFMediaType MFCreateMediaType()
    {
        nint type;
        new Result(MFCreateMediaTypeNative(&type)).CheckError();
        return new IMFMediaType(type);
    }

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ID3D11Texture2D surface, int subresourceIndex, bool bottomUpWhenLinear)
    {
        nint buffer;
        new Result(MFCreateDXGISurfaceBufferNative(&riid, surface.NativePointer, (uint)subresourceIndex, bottomUpWhenLinear ? 1 : 0, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public static IMFSample MFCreateSample()
    {
        nint sample;
        new Result(MFCreateSampleNative(&sample)).CheckError();
        return new IMFSample(sample);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        nint buffer;
        new Result(MFCreateMemoryBufferNative((uint)maxLength, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }
}

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER with wrappers for its COM pointers (IMFTransform.ProcessOutput converts).</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    /// <summary>
    /// Only five message types are defined here, while the library enum lists the full set.
    /// </summary>
    CommandFlush = 0x0,
    SetD3DManager = 0x2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
public enum ProcessOutputFlags
{
    /// <summary>
    /// Only None is defined here, unlike the library enum, which carries the real output flags.
    /// </summary>
    None = 0,
}

/// <summary>MediaEventType values.</summary>
public enum MediaEventTypes
{
    /// <summary>
    /// Just two event types here; the library enum names the whole range of media events.
    /// </summary>
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    /// <summary>
    /// Only Progressive is defined here; the library enum also has the other interlace modes.
    /// </summary>
    Progressive = 2,
}

public static class MediaTypeGuids
{
    /// <summary>
    /// Only the video major type exists here; the library class holds the other major types as
    /// well.
    /// </summary>
    public static readonly Guid Video = new(0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
}

public static class MediaTypeAttributeKeys
{
    /// <summary>
    /// A small subset of the library's media type attribute keys.
    /// </summary>
    public static readonly Guid MajorType = new(0x48eba18e, 0xf8c9, 0x4687, 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f);
    public static readonly Guid Subtype = new(0xf7e34c9a, 0x42e8, 0x4714, 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5);
    public static readonly Guid FrameSize = new(0x1652c33d, 0xd6b2, 0x4012, 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d);
    public static readonly Guid FrameRate = new(0xc459a2e8, 0x3d2c, 0x4e44, 0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0);
    public static readonly Guid AvgBitrate = new(0x20332624, 0xfb0d, 0x4d9e, 0xbd, 0x0d, 0xcb, 0xf6, 0x78, 0x6c, 0x10, 0x2e);
    public static readonly Guid InterlaceMode = new(0xe2724bb8, 0xe676, 0x4806, 0xb4, 0xb2, 0xa8, 0xd6, 0xef, 0xb4, 0x4c, 0xcd);
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new(0x9cdf01d8, 0xa0f0, 0x43ba, 0xb0, 0x77, 0xea, 0xa0, 0x6c, 0xbd, 0x72, 0x8a);
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = new(0x314ffbae, 0x5b41, 0x4c95, 0x9c, 0x19, 0x4e, 0x7d, 0x58, 0x6f, 0xac, 0xe3);
    public static readonly Guid TransformAsync = new(0xf81a699a, 0x649a, 0x497d, 0x8c, 0x73, 0x29, 0xf8, 0xfe, 0xd6, 0xad, 0x7a);
    public static readonly Guid TransformAsyncUnlock = new(0xe5666d6b, 0x3422, 0x4eb6, 0xa4, 0x21, 0xda, 0x7d, 0xb1, 0xf8, 0xe2, 0x07);
}
