// Stand-in for the unavailable Vortice.MediaFoundation package: a thin Media Foundation COM binding written from RemoteEncoder's calls.
// Vtable slots follow mfobjects.h / mftransform.h (IUnknown 0-2, IMFAttributes 3-32).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.MediaFoundation;

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    public uint GetUInt32(Guid key)
    {
        uint value;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)this[7])(NativePointer, &key, &value)).CheckError();
        return value;
    }

    public string GetString(Guid key)
    {
        char* text;
        uint length;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)this[13])(NativePointer, &key, &text, &length)).CheckError();
        try { return new string(text, 0, (int)length); }
        finally { Marshal.FreeCoTaskMem((nint)text); }
    }

    public byte[] GetBlob(Guid key)
    {
        byte* data;
        uint size;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, byte**, uint*, int>)this[16])(NativePointer, &key, &data, &size)).CheckError();
        try { return new ReadOnlySpan<byte>(data, (int)size).ToArray(); }
        finally { Marshal.FreeCoTaskMem((nint)data); }
    }

    public void Set(Guid key, uint value) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, ulong value) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, Guid value) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value)).CheckError();

    public void SetBlob(Guid key, byte[] value)
    {
        fixed (byte* data = value)
            new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, byte*, uint, int>)this[26])(NativePointer, &key, data, (uint)value.Length)).CheckError();
    }
}

/// <summary>
/// Adds nothing over the attribute calls here, unlike the library's media type, which also has
/// comparison and type queries.
/// </summary>
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime
    {
        get
        {
            long time;
            new Result(((delegate* unmanaged[Stdcall]<nint, long*, int>)this[35])(NativePointer, &time)).CheckError();
            return time;
        }
        set => new Result(((delegate* unmanaged[Stdcall]<nint, long, int>)this[36])(NativePointer, value)).CheckError();
    }

    /// <summary>
    /// Write-only here; the library's SampleDuration can also be read.
    /// </summary>
    public long SampleDuration
    {
        set => new Result(((delegate* unmanaged[Stdcall]<nint, long, int>)this[38])(NativePointer, value)).CheckError();
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint buffer;
        new Result(((delegate* unmanaged[Stdcall]<nint, nint*, int>)this[41])(NativePointer, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }

    public void AddBuffer(IMFMediaBuffer buffer) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer)).CheckError();
}

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public unsafe class IMFActivate : IMFAttributes
{
    public IMFActivate(nint nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject
    {
        Guid iid = typeof(T).GUID;
        nint obj;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)this[33])(NativePointer, &iid, &obj)).CheckError();
        return MarshallingHelpers.FromPointer<T>(obj)!;
    }

    public void ShutdownObject() =>
        new Result(((delegate* unmanaged[Stdcall]<nint, int>)this[34])(NativePointer)).CheckError();
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public unsafe class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(nint nativePtr) : base(nativePtr) { }

    public MediaEventTypes EventType
    {
        get
        {
            uint type;
            new Result(((delegate* unmanaged[Stdcall]<nint, uint*, int>)this[33])(NativePointer, &type)).CheckError();
            return (MediaEventTypes)type;
        }
    }
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        nint data;
        uint max, current;
        new Result(((delegate* unmanaged[Stdcall]<nint, nint*, uint*, uint*, int>)this[3])(NativePointer, &data, &max, &current)).CheckError();
        buffer = data; maxLength = (int)max; currentLength = (int)current;
    }

    public void Unlock() =>
        new Result(((delegate* unmanaged[Stdcall]<nint, int>)this[4])(NativePointer)).CheckError();

    /// <summary>
    /// Write-only here, unlike the library, whose CurrentLength can also be read.
    /// </summary>
    public int CurrentLength
    {
        set => new Result(((delegate* unmanaged[Stdcall]<nint, uint, int>)this[6])(NativePointer, (uint)value)).CheckError();
    }
}

/// <summary>
/// Only the blocking GetEvent exists here; the library class also offers the asynchronous event
/// calls and QueueEvent.
/// </summary>
[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public unsafe class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(nint nativePtr) : base(nativePtr) { }

    public IMFMediaEvent GetEvent(int flags)
    {
        nint ev;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)this[3])(NativePointer, (uint)flags, &ev)).CheckError();
        return new IMFMediaEvent(ev);
    }
}

/// <summary>
/// An empty wrapper: unlike the library class, it gives no way to count or read the collected
/// elements.
/// </summary>
[Guid("5bc8a76b-869a-46a3-9b03-fa218a66aebe")]
public class IMFCollection : ComObject
{
    public IMFCollection(nint nativePtr) : base(nativePtr) { }
}

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(nint nativePtr) : base(nativePtr) { }

    // The token MFCreateDXGIDeviceManager hands out; ResetDevice must pass it back.
    internal uint ResetToken;

    public Result ResetDevice(ID3D11Device device) =>
        new(((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)this[7])(NativePointer, device.NativePointer, ResetToken));
}

/// <summary>
/// Only the calls below exist here; the library class also wraps stream counts, input info, type
/// enumeration and the other transform methods.
/// </summary>
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform : ComObject
{
    public IMFTransform(nint nativePtr) : base(nativePtr) { }

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID)
    {
        OutputStreamInfo info;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, OutputStreamInfo*, int>)this[7])(NativePointer, (uint)outputStreamID, &info)).CheckError();
        return info;
    }

    public IMFAttributes Attributes
    {
        get
        {
            nint attributes;
            new Result(((delegate* unmanaged[Stdcall]<nint, nint*, int>)this[8])(NativePointer, &attributes)).CheckError();
            return new IMFAttributes(attributes);
        }
    }

    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)this[15])(NativePointer, (uint)inputStreamID, type.NativePointer, (uint)flags)).CheckError();

    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)this[16])(NativePointer, (uint)outputStreamID, type.NativePointer, (uint)flags)).CheckError();

    public IMFMediaType GetOutputCurrentType(int outputStreamID)
    {
        nint type;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)this[18])(NativePointer, (uint)outputStreamID, &type)).CheckError();
        return new IMFMediaType(type);
    }

    public void ProcessMessage(TMessageType message, nuint param) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, TMessageType, nuint, int>)this[23])(NativePointer, message, param)).CheckError();

    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)this[24])(NativePointer, (uint)inputStreamID, sample.NativePointer, (uint)flags)).CheckError();

    /// <summary>One output buffer. A sample the MFT allocates comes back as a new wrapper the
    /// caller owns; a sample the caller supplied stays the same wrapper.</summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        // Only a single output buffer is accepted here; any other count throws.
        if (outputBufferCount != 1) throw new ArgumentOutOfRangeException(nameof(outputBufferCount));
        var native = new NativeOutputDataBuffer
        {
            StreamID = (uint)outputSamples.StreamID,
            Sample = outputSamples.Sample?.NativePointer ?? 0,
        };
        uint outStatus;
        var hr = new Result(((delegate* unmanaged[Stdcall]<nint, uint, uint, NativeOutputDataBuffer*, uint*, int>)this[25])(
            NativePointer, (uint)flags, 1, &native, &outStatus));
        if (native.Sample != (outputSamples.Sample?.NativePointer ?? 0))
            outputSamples.Sample = native.Sample == 0 ? null : new IMFSample(native.Sample);
        outputSamples.Status = (int)native.Status;
        outputSamples.Events = native.Events == 0 ? null : new IMFCollection(native.Events);
        status = (int)outStatus;
        return hr;
    }

    // MFT_OUTPUT_DATA_BUFFER as the MFT sees it: COM pointers instead of wrappers.
    private struct NativeOutputDataBuffer
    {
        public uint StreamID;
        public nint Sample;
        public uint Status;
        public nint Events;
    }
}
