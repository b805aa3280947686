using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace Selrivio.Core;

/// <summary>
/// Remote viewing's TRANSMIT side: frames the capture thread renders into a D3D11
/// BGRA texture get converted to NV12 (video shader on our own device) and fed to an
/// H.264 encoder MFT. Every finished access unit is handed to <see cref="OnEncoded"/>
/// as Annex-B bytes.
///
/// Per submitted frame: the capture thread calls <see cref="TryAcquireFrame"/> for an RTV
/// onto the BGRA conversion texture, skips the frame when null (encoder behind —
/// backpressure), otherwise writes the frame into that RTV and calls
/// <see cref="SubmitFrame"/>. The converted NV12 texture is wrapped in a DXGI surface
/// buffer (or read back into a memory buffer for CPU-input encoders) and pushed into the
/// encoder. Async MFTs are served by an event pump thread; sync MFTs are drained right
/// after each input.
/// </summary>
public sealed class RemoteEncoder : IDisposable
{
    public const string Mime = "video/avc";

    public readonly record struct Config(int Width, int Height, int Fps, int Bitrate); // Bitrate: target bits/sec

    public RemoteEncoder(Config cfg)
    {
        Cfg = cfg;
        try
        {
            EnsureMF();
            CreateTransform();
            CreateConversion();
            StartPump();
        }
        catch (Exception e)
        {
            AppState.Log($"remote: encoder create FAILED {cfg.Width}x{cfg.Height}: {e.Message}");
            Dispose();
            throw;
        }
    }

    public Config Cfg { get; }

    /// <summary>Access-unit callbacks: (annexB, isKeyframe, frameIndex, encodeMs) —
    /// encodeMs is submit→output latency (0 when unknown).</summary>
    public Action<byte[], bool, ulong, double>? OnEncoded;

    /// <summary>A keyframe's start-code NALs (SPS+PPS) — the decoder setup data the caller
    /// needs since the peer may join mid-stream. Empty before the first IDR.</summary>
    public byte[] Csd { get; private set; } = Array.Empty<byte>();

    /// <summary>Name filter: encoder candidates whose name contains this are skipped.</summary>
    public static string? SkipNameContains;

    // ---- transform -----------------------------------------------------------------

    private static readonly Guid MFVideoFormat_NV12 = new(0x3231564e, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
    private static readonly Guid MFVideoFormat_H264 = new(0x34363248, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
    private static readonly Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new(0xf79eac7d, 0xe545, 0x4387, 0xbd, 0xee, 0xd6, 0x47, 0xd7, 0xbd, 0xe4, 0x2a);
    private static readonly Guid IID_ID3D11Texture2D = new(0x6f15aaf2, 0xd208, 0x4e89, 0x9a, 0xb4, 0x48, 0x95, 0x35, 0xd3, 0x4f, 0x9c);
    // — codec-api GUIDs, named throughout.
    private static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private const uint eAVEncCommonRateControlMode_PeakConstrainedVBR = 1; // VBR: still capped at AvgBitrate, but stops wasting headroom on still scenes
    private static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CODECAPI_AVEncCommonMaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    private static readonly Guid MFT_ENUM_ADAPTER_LUID = new("1d39518c-e220-4da8-a07f-ba172552d6b1");
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x1;
    private const uint MFT_ENUM_FLAG_ASYNCMFT = 0x2;
    private const uint MFT_ENUM_FLAG_HARDWARE = 0x4;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x40;
    private const int MF_EVENT_FLAG_NO_WAIT = 1;
    private const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const int MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;
    private static bool _mfStarted;

    private IMFTransform? _mft;
    private IMFDXGIDeviceManager? _dxgiMgr;
    private ICodecAPI? _codecApi;

    // H.264 encoder MFT candidates are tried until one accepts our types (and, where
    // asked, our device manager). Hardware MFTs are enumerated matching OUR device's
    // adapter LUID, with the global list as fallback.
    /// <summary>Try the Microsoft software H.264 encoder before hardware MFTs. On machines
    /// whose hardware MFT needs an external runtime that is missing or mismatched, every
    /// encoded sample can come back empty — software encoding is slow but deterministic.</summary>
    public static bool PreferSoftwareH264 = true;

    private static void EnsureMF()
    {
        // MFStartup runs once per process. Nothing here calls MFShutdown.
        if (_mfStarted) return;
        MediaFactory.MFStartup(false).CheckError();
        _mfStarted = true;
    }

    private void CreateTransform()
    {
        var want = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = MFVideoFormat_H264 };
        var candidates = new List<nint>();
        try
        {
            // The adapter-matched list comes first so that an encoder on our own GPU is tried
            // before others. A failure here is swallowed, and the global list below still runs.
            // The same MFT can appear in both lists and then be tried once per entry.
            byte[] luid = GetDeviceLuid();
            using var attrs = MediaFactory.MFCreateAttributes(1);
            attrs.SetBlob(MFT_ENUM_ADAPTER_LUID, luid);
            MediaFactory.MFTEnum2(MFT_CATEGORY_VIDEO_ENCODER, MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER,
                null, want, attrs, out nint onGpu, out uint onGpuCount);
            AppendActivates(candidates, onGpu, onGpuCount);
        }
        catch { }
        try
        {
            MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER,
                MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_ASYNCMFT | MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER,
                null, want, out nint globalList, out uint globalCount);
            AppendActivates(candidates, globalList, globalCount);
        }
        catch { }
        // This is reached only when both enumerations failed or returned nothing.
        if (candidates.Count == 0) throw new InvalidOperationException("no H.264 encoder MFT on this machine");

        nint[] ptrs = candidates.ToArray();
        uint count = (uint)ptrs.Length;
        Exception? last = null;
        // Wrap every activate as a managed object up-front, then pick by NAME: the
        // Microsoft software encoder first when preferred, other MFTs after.
        var activates = new IMFActivate[ptrs.Length];
        try
        {
            for (int i = 0; i < ptrs.Length; i++)
            {
                activates[i] = new IMFActivate(ptrs[i]);
                // The raw pointer is zeroed once a wrapper owns it. If wrapping throws partway,
                // the finally releases only the pointers that are still raw.
                ptrs[i] = IntPtr.Zero; // ownership moved into the wrapper
            }
            // Pass 0: Microsoft software encoder, CPU input. Passes 1-4: everything else,
            // with the D3D manager on passes 1 and 3 and CPU input on passes 2 and 4;
            // passes 3/4 take only DX12-named encoders, passes 1/2 only the others.
            for (int pass = PreferSoftwareH264 ? 0 : 1; pass <= 4; pass++)
            {
                bool wantSoftware = pass == 0;
                bool noD3D = pass >= 3;
                bool useD3D = pass == 1 || pass == 3;
                foreach (var a in activates)
                {
                    string name = "?";
                    try { name = a.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); } catch { }
                    bool isSoftwareEncoder = string.Equals(name, "H264 Encoder MFT", StringComparison.OrdinalIgnoreCase);
                    // Pass 0 takes only the exact software-encoder name, and passes 1-4 skip it.
                    // So that encoder is never retried in the later passes.
                    if (wantSoftware != isSoftwareEncoder) continue;
                    if (!wantSoftware && name.Contains("DX12", StringComparison.OrdinalIgnoreCase) != noD3D) continue;
                    // Optional name filter (--remoteenc) to exclude an encoder.
                    if (SkipNameContains != null && name.Contains(SkipNameContains, StringComparison.OrdinalIgnoreCase))
                    {
                        AppState.Log($"remote: encoder candidate '{name}' SKIPPED (--remoteenc)");
                        continue;
                    }
                    // _cpuInput must match the path the candidate was accepted on, because
                    // SubmitFrame picks readback or surface buffer from it. The finally below
                    // still runs on this return.
                    try { SetupTransform(a, name, useD3D); _cpuInput = !useD3D; return; }
                    catch (Exception e)
                    {
                        last = e;
                        AppState.Log($"remote: encoder candidate '{name}'" +
                            $" ({(useD3D ? "d3d" : "cpu")}) rejected ({e.Message}) - trying next");
                        // All per-candidate state is cleared so that the next candidate starts
                        // from null fields.
                        _mft?.Dispose(); _mft = null;
                        _dxgiMgr?.Dispose(); _dxgiMgr = null;
                        if (_codecApi != null) { try { Marshal.ReleaseComObject(_codecApi); } catch { } _codecApi = null; }
                        // Shutting the activate down lets a later pass activate the same candidate
                        // again, for example the CPU-input retry after a D3D rejection.
                        try { a.ShutdownObject(); } catch { }
                    }
                }
            }
        }
        finally
        {
            foreach (var a in activates) a?.Dispose();
            for (int i = 0; i < count; i++) if (ptrs[i] != IntPtr.Zero) Marshal.Release(ptrs[i]);
        }
        // This rethrows the most recent rejection. The generic error is used only when the filters
        // left no candidate to try.
        throw last ?? new InvalidOperationException("no usable H.264 encoder MFT");
    }

    private static void AppendActivates(List<nint> into, nint list, uint count)
    {
        if (list == IntPtr.Zero) return;
        var arr = new nint[count];
        Marshal.Copy(list, arr, 0, (int)count);
        into.AddRange(arr);
        Marshal.FreeCoTaskMem(list);
    }

    /// <summary>Our D3D device's adapter LUID bytes — the MFT_ENUM_ADAPTER_LUID value.</summary>
    private static byte[] GetDeviceLuid()
    {
        using var dxgi = GraphicsDevice.Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();
        // The LUID goes in as its 8 raw bytes, which is the blob form the enumeration attribute is
        // compared against.
        return BitConverter.GetBytes((long)adapter.Description.Luid);
    }

    // Names the failing setup step in the rejection message.
    private void SetupTransform(IMFActivate activate, string name, bool useD3D)
    {
        string step = "activate";
        try { SetupTransformSteps(activate, name, useD3D, ref step); }
        catch (Exception e) { throw new InvalidOperationException(step + ": " + e.Message, e); }
    }

    private void SetupTransformSteps(IMFActivate activate, string name, bool useD3D, ref string step)
    {
        _mft = activate.ActivateObject<IMFTransform>();
        bool async;
        using (var attrs = _mft.Attributes)
        {
            uint a = 0;
            try { a = attrs.GetUInt32(TransformAttributeKeys.TransformAsync); } catch { }
            // A missing TransformAsync attribute counts as sync.
            async = a == 1; // the software encoder advertises sync mode; hardware MFTs vary
            // An async MFT rejects calls until it is unlocked.
            if (async) attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
            // Low-latency encode mode before the first frame.
            try { attrs.Set(CODECAPI_AVLowLatencyMode, 1u); } catch { }
        }
        // _async decides whether a pump thread is started and whether TryAcquireFrame applies
        // backpressure.
        _async = async;

        if (useD3D)
        {
            step = "d3d-manager";
            // Encoding runs on OUR device through a manager. Always multithread-protect it:
            // the MFT uses the device from its own threads.
            using (var mt = GraphicsDevice.Device.QueryInterface<ID3D11Multithread>())
                mt.SetMultithreadProtected(true);
            _dxgiMgr = MediaFactory.MFCreateDXGIDeviceManager();
            _dxgiMgr.ResetDevice(GraphicsDevice.Device).CheckError();
            // The manager is passed as a raw pointer in the message parameter. _dxgiMgr keeps it
            // alive for as long as the transform may use it.
            _mft.ProcessMessage(TMessageType.SetD3DManager, (nuint)_dxgiMgr.NativePointer);
        }

        // OUTPUT type first (encoders require this ordering).
        step = "output-type";
        using (var outType = MediaFactory.MFCreateMediaType())
        {
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, MFVideoFormat_H264);
            // Width goes in the high 32 bits and height in the low 32 bits. For 1920x1080 that is
            // 0x00000780_00000438.
            outType.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)(uint)Cfg.Width << 32) | (uint)Cfg.Height);
            // The frame rate is expressed as the ratio Fps/1.
            outType.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)(uint)Cfg.Fps << 32) | 1);
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)Cfg.Bitrate);
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outType.Set(new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036"), 100u);
            _mft.SetOutputType(0, outType, 0);
        }

        step = "input-type";
        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, MFVideoFormat_NV12);
            inType.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)(uint)Cfg.Width << 32) | (uint)Cfg.Height);
            inType.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)(uint)Cfg.Fps << 32) | 1);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _mft.SetInputType(0, inType, 0);
        }

        // codec-api knobs: the software encoder honors these; hardware MFTs mostly ignore them.
        try
        {
            // If the transform exposes no ICodecAPI, _codecApi stays null and every TrySetCodec,
            // including forced keyframes, does nothing.
            _codecApi = (ICodecAPI)Marshal.GetObjectForIUnknown(_mft.NativePointer);
            TrySetCodec(CODECAPI_AVEncMPVDefaultBPictureCount, 0);
            // This gives a keyframe every 30 seconds: at 30 fps, 900 frames. Other keyframes come
            // only through RequestIDR.
            TrySetCodec(CODECAPI_AVEncMPVGOPSize, (uint)(Cfg.Fps * 30));
            TrySetCodec(CODECAPI_AVLowLatencyMode, 1);
            TrySetCodec(CODECAPI_AVEncCommonRateControlMode, eAVEncCommonRateControlMode_PeakConstrainedVBR);
            TrySetCodec(CODECAPI_AVEncCommonMeanBitRate, (uint)Cfg.Bitrate);
            // The peak is 1.3 times the mean, for example 8,000,000 → 10,400,000 bits/sec.
            TrySetCodec(CODECAPI_AVEncCommonMaxBitRate, (uint)(Cfg.Bitrate * 1.3)); // mild peak headroom
        }
        catch { _codecApi = null; }

        step = "begin-streaming";
        // Both messages are sent once the types are set and before any input is submitted.
        _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
        AppState.Log($"remote: encoder up - {name} [H.264]" +
            $" ({(_async ? "async" : "sync")}{(useD3D ? "" : ", cpu input")})" +
            $" {Cfg.Width}x{Cfg.Height}@{Cfg.Fps} {Cfg.Bitrate / 1000} kbps");
    }

    private void TrySetCodec(Guid prop, uint value)
    {
        try { _codecApi?.SetValue(ref prop, value); } catch { }
    }

    // ---- conversion + frame submission (capture thread) ----------------------------

    private void CreateConversion()
    {
        var dev = GraphicsDevice.Device;
        lock (GraphicsDevice.Lock)
        {
            _bgraTex = dev.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Cfg.Width, Height = (uint)Cfg.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
            });
            _bgraRtv = dev.CreateRenderTargetView(_bgraTex);
            _bgraSrv = dev.CreateShaderResourceView(_bgraTex);
            // Ring: with a single NV12 target the capture thread's next frame stalled
            // behind the MFT's GPU read; a 4-deep ring lets capture run ahead until the
            // MFT actually drains.
            for (int i = 0; i < _nv12Ring.Length; i++)
            {
                _nv12Ring[i] = dev.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Cfg.Width, Height = (uint)Cfg.Height, MipLevels = 1, ArraySize = 1,
                    Format = Format.NV12, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
                });
                _nv12LumaRtv[i] = dev.CreateRenderTargetView(_nv12Ring[i], new RenderTargetViewDescription
                { Format = Format.R8_UNorm, ViewDimension = RenderTargetViewDimension.Texture2D });
                _nv12ChromaRtv[i] = dev.CreateRenderTargetView(_nv12Ring[i], new RenderTargetViewDescription
                { Format = Format.R8G8_UNorm, ViewDimension = RenderTargetViewDimension.Texture2D });
            }
            // CPU-readable stage for the CPU-input encoder path (encoders that can't
            // ingest our D3D NV12 surface buffers).
            _nv12Staging = dev.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Cfg.Width, Height = (uint)Cfg.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.NV12, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
            });

            _vs = dev.CreateVertexShader(ShaderCompile.Compile(ConvertHlsl, "fsVertex", "vs_5_0"));
            // The luma target is full resolution (R8_UNorm) and the chroma target half
            // (R8G8), so one vertex shader handles both planes — the viewport decides
            // the output extent.
            _psLuma = dev.CreatePixelShader(ShaderCompile.Compile(ConvertHlsl, "lumaPixel", "ps_5_0"));
            _psChroma = dev.CreatePixelShader(ShaderCompile.Compile(ConvertHlsl, "chromaPixel", "ps_5_0"));
            // Clamp addressing keeps the half-resolution chroma samples at the frame edge from
            // reading outside the texture.
            _linear = dev.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagLinearMipPoint, AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp
            });
        }
    }

    /// <summary>BT.709 limited-range BGRA→NV12 conversion: a vertex shader emits one
    /// oversized triangle (no vertex buffer); the luma pass writes Y into the NV12
    /// texture's R8 view, the chroma pass writes CbCr into its half-resolution R8G8 view.</summary>
    private const string ConvertHlsl = @"
Texture2D<float4> src : register(t0);
SamplerState linearClamp : register(s0);

struct VOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

VOut fsVertex(uint vid : SV_VertexID)
{
    VOut o;
    float2 uv = float2((vid << 1) & 2, vid & 2);
    o.pos = float4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0, 1);
    o.uv = uv;
    return o;
}

// BT.709 limited range - what every H.264 consumer assumes for HD content.
float lumaPixel(VOut i) : SV_Target
{
    float3 c = src.Sample(linearClamp, i.uv).rgb;
    return 0.1826 * c.r + 0.6142 * c.g + 0.0620 * c.b + 16.0 / 255.0;
}

float2 chromaPixel(VOut i) : SV_Target
{
    // 2x2 average via the linear sampler at half resolution.
    float3 c = src.Sample(linearClamp, i.uv).rgb;
    float cb = -0.1006 * c.r - 0.3386 * c.g + 0.4392 * c.b + 128.0 / 255.0;
    float cr = 0.4392 * c.r - 0.3989 * c.g - 0.0403 * c.b + 128.0 / 255.0;
    return float2(cb, cr);
}
";

    // Offscreen conversion target (BGRA) + one RTV per NV12 ring slot (luma full-res,
    // chroma half-res)
    private ID3D11Texture2D? _bgraTex;
    private ID3D11RenderTargetView? _bgraRtv;
    private ID3D11ShaderResourceView? _bgraSrv;
    private readonly ID3D11Texture2D?[] _nv12Ring = new ID3D11Texture2D?[4];
    private readonly ID3D11RenderTargetView?[] _nv12LumaRtv = new ID3D11RenderTargetView?[4];
    private readonly ID3D11RenderTargetView?[] _nv12ChromaRtv = new ID3D11RenderTargetView?[4];
    private int _ringNext;
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _psLuma, _psChroma;
    private ID3D11SamplerState? _linear;
    private ID3D11Texture2D? _nv12Staging;
    private volatile bool _closing;
    private Thread? _pump;
    private int _needInput; // async: pending METransformNeedInput count
    private bool _async;
    private bool _cpuInput; // CPU byte-input MFT → NV12 goes through a system-memory
                            // buffer instead of the D3D surface buffer
    private volatile bool _forceIDR;

    private readonly object _submitLock = new();

    /// <summary>RTV (with frame size) the caller must render the frame into before
    /// <see cref="SubmitFrame"/>. Null when the encoder can't take another frame
    /// (async, no input requests pending) — caller skips that frame.</summary>
    public (ID3D11RenderTargetView rtv, int width, int height)? TryAcquireFrame()
    {
        if (_closing || _mft == null || _bgraRtv == null) return null;
        // This is backpressure for async MFTs. Each TransformNeedInput event allows one frame.
        // Sync MFTs always get the RTV because their output is drained right after each input.
        if (_async && Volatile.Read(ref _needInput) <= 0) return null;
        return (_bgraRtv, Cfg.Width, Cfg.Height);
    }

    /// <summary>The next submitted frame is encoded as a keyframe.</summary>
    public void RequestIDR() { _forceIDR = true; }

    /// <summary>Capture thread only, after rendering into <see cref="TryAcquireFrame"/>'s
    /// RTV: convert to NV12 and hand the texture to the encoder.</summary>
    public void SubmitFrame(ulong seq) { lock (_submitLock) SubmitFrameLocked(seq); }

    /// <summary>Serialized against <see cref="Dispose"/> so no ProcessInput runs while
    /// the transform is being shut down.</summary>
    private void SubmitFrameLocked(ulong seq)
    {
        if (_closing || _mft == null) return;
        // Slots rotate 0,1,2,3,0. A slot is overwritten four submits later, whether or not the MFT
        // has released it.
        int slot = _ringNext;
        _ringNext = (_ringNext + 1) % _nv12Ring.Length;

        lock (GraphicsDevice.Lock)
        {
            // Two-plane conversion on the shared device.
            var ctx = GraphicsDevice.Context;
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(_vs);
            ctx.PSSetShaderResource(0, _bgraSrv!);
            ctx.PSSetSampler(0, _linear);
            // Luma plane: full-res R8 target, viewport = frame size.
            ctx.OMSetRenderTargets(_nv12LumaRtv[slot]!, null);
            ctx.RSSetViewport(0, 0, Cfg.Width, Cfg.Height);
            ctx.PSSetShader(_psLuma);
            ctx.Draw(3, 0);
            // Chroma plane: half-res R8G8 target, viewport = frame size / 2.
            ctx.OMSetRenderTargets(_nv12ChromaRtv[slot]!, null);
            // The chroma viewport is half the frame size, for example 960x540 for 1920x1080,
            // matching the R8G8 view of the NV12 texture.
            ctx.RSSetViewport(0, 0, Cfg.Width / 2f, Cfg.Height / 2f);
            ctx.PSSetShader(_psChroma);
            ctx.Draw(3, 0);
            // Unbinding the BGRA SRV and the NV12 RTVs leaves none of them bound when the capture
            // thread renders into the BGRA target again and the MFT reads the NV12 slot.
            ctx.PSSetShaderResource(0, null);
            ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
            ctx.Flush(); // MFT renders on its own device; the GPU must start now
        }
        // The first frame (seq 0) always asks for an IDR, so the peer gets parameter sets. The
        // flag is cleared before the request is made.
        if (_forceIDR || seq == 0)
        {
            _forceIDR = false;
            TrySetCodec(CODECAPI_AVEncVideoForceKeyFrame, 1); // next output gets an IDR
        }

        try
        {
            using var buffer = _cpuInput
                ? ReadbackNv12(slot)
                : MediaFactory.MFCreateDXGISurfaceBuffer(IID_ID3D11Texture2D, _nv12Ring[slot]!, 0, false);
            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            // Sample time is in 100 ns units. At 30 fps each frame lasts 333,333 ticks. Math.Max
            // keeps a zero Fps from dividing by zero.
            long dur = 10_000_000 / Math.Max(Cfg.Fps, 1);
            sample.SampleTime = (long)seq * dur;
            sample.SampleDuration = dur;
            // The stamp is keyed by seq and recorded before ProcessInput. An async output that
            // arrives on the pump thread during the call can then still find it.
            lock (_stampLock) _submitStamps[(long)seq] = System.Diagnostics.Stopwatch.GetTimestamp();
            // This runs before ProcessInput and also when ProcessInput throws, so the slot is used
            // up either way. TryAcquireFrame returns null once the count reaches 0.
            if (_async) Interlocked.Decrement(ref _needInput); // pump may re-raise it
            _mft!.ProcessInput(0, sample, 0);
        }
        catch (Exception e) { if (!_closing) AppState.Log("remote: encoder ProcessInput failed: " + e.Message); }

        // Sync-mode MFTs (the software encoder) don't notify need-input: every input frame relies on
        // ProcessOutput being drained promptly or the encoder pipeline stalls.
        if (!_async) DrainSyncOutputs();
    }

    /// <summary>CPU-input MFTs: NV12 lands in a regular system-memory sample buffer.
    /// One GPU→CPU copy through a reused staging texture.</summary>
    private unsafe IMFMediaBuffer ReadbackNv12(int slot)
    {
        // NV12 has a full-size Y plane plus a half-height plane of interleaved CbCr. For 1920x1080
        // that is 2,073,600 + 1,036,800 = 3,110,400 bytes.
        int w = Cfg.Width, h = Cfg.Height, total = w * h * 3 / 2;
        var buf = MediaFactory.MFCreateMemoryBuffer(total);
        lock (GraphicsDevice.Lock)
        {
            var ctx = GraphicsDevice.Context;
            ctx.CopyResource(_nv12Staging!, _nv12Ring[slot]!);
            var mapped = ctx.Map(_nv12Staging!, 0, MapMode.Read);
            try
            {
                buf.Lock(out nint dst, out _, out _);
                try
                {
                    byte* src = (byte*)mapped.DataPointer;
                    byte* dstLuma = (byte*)dst;
                    // The staging RowPitch can be wider than w, so rows are copied one by one into
                    // the tightly packed buffer.
                    for (int y = 0; y < h; y++) Buffer.MemoryCopy(src + (long)y * mapped.RowPitch, dstLuma + y * w, w, w);
                    byte* srcChroma = src + (long)h * mapped.RowPitch; // chroma rows right after luma
                    byte* dstChroma = dstLuma + w * h;
                    // Each chroma row holds w/2 CbCr pairs of 2 bytes, which is w bytes. There are
                    // h/2 such rows.
                    for (int y = 0; y < h / 2; y++) Buffer.MemoryCopy(srcChroma + (long)y * mapped.RowPitch, dstChroma + y * w, w, w);
                }
                finally { buf.Unlock(); buf.CurrentLength = total; }
            }
            finally { ctx.Unmap(_nv12Staging!, 0); }
        }
        return buf;
    }

    // ---- event pump + output collection (pump thread / sync drain) -----------------

    private void StartPump()
    {
        // Sync-mode MFTs get no pump: output is drained synchronously after each input.
        if (!_async) return;
        _pump = new Thread(PumpLoop) { Name = "selrivio.remote.enc", IsBackground = true };
        _pump.Start();
    }

    private void PumpLoop()
    {
        IMFMediaEventGenerator? gen = null;
        try
        {
            gen = _mft!.QueryInterface<IMFMediaEventGenerator>();
            // The loop exits on _closing. Dispose waits at most 300 ms for it.
            while (!_closing)
            {
                IMFMediaEvent? ev = null;
                try { ev = gen.GetEvent(MF_EVENT_FLAG_NO_WAIT); }
                catch { Thread.Sleep(2); continue; } // no event queued yet: poll again
                using (ev)
                {
                    var t = ev.EventType;
                    if (t == MediaEventTypes.TransformNeedInput)
                        Interlocked.Increment(ref _needInput);
                    else if (t == MediaEventTypes.TransformHaveOutput)
                        DrainOneOutput();
                }
            }
        }
        catch (Exception e) { if (!_closing) AppState.Log("remote: encoder pump died: " + e.Message); }
        finally { gen?.Dispose(); }
    }

    private void DrainSyncOutputs() { while (DrainOneOutput()) { } }

    private bool DrainOneOutput()
    {
        if (_mft == null || _closing) return false;
        var info = _mft.GetOutputStreamInfo(0);
        // If the MFT allocates output samples, db.Sample comes back filled in. Otherwise we supply
        // one.
        bool provided = (info.Flags & (MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES |
                                       MFT_OUTPUT_STREAM_PROVIDES_SAMPLES)) != 0;
        IMFSample? preBuilt = null;
        IMFMediaBuffer? preBuf = null;
        var db = new OutputDataBuffer { StreamID = 0 };
        if (!provided)
        {
            // MFT wants samples supplied: budget generously (IDR frames can dwarf
            // P frames at a fixed bitrate).
            preBuf = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, 4 << 20));
            preBuilt = MediaFactory.MFCreateSample();
            preBuilt.AddBuffer(preBuf);
            db.Sample = preBuilt;
        }
        try
        {
            var hr = _mft!.ProcessOutput(ProcessOutputFlags.None, 1, ref db, out _);
            // Any failure, including the MFT needing more input, ends DrainSyncOutputs' loop.
            if (hr.Failure) return false;
            var sample = db.Sample;
            if (sample == null) return false;
            EmitSample(sample);
            // Samples we built ourselves are freed in the finally instead. An MFT-allocated one is
            // freed here after EmitSample has copied its bytes.
            if (provided) sample.Dispose(); // MFT-allocated: free our wrapper too
            return true;
        }
        catch { return false; }
        finally
        {
            db.Events?.Dispose();
            if (!provided) { preBuilt?.Dispose(); preBuf?.Dispose(); }
        }
    }

    private void EmitSample(IMFSample sample)
    {
        bool key = false;
        // A sample without the CleanPoint attribute counts as a non-keyframe.
        try { key = sample.GetUInt32(SampleAttributeKeys.CleanPoint) == 1; } catch { }
        long ts = 0;
        try { ts = sample.SampleTime; } catch { }
        // This recovers the submit sequence number from the sample time, which is seq * dur. At 30
        // fps dur is 333,333, so seq 90 gives ts 29,999,970, and dividing by 333,333 gives 90
        // again. It only matches when the MFT keeps the input sample time.
        long frameIndex = ts / (10_000_000 / Math.Max(Cfg.Fps, 1));

        using var contiguous = sample.ConvertToContiguousBuffer();
        contiguous.Lock(out nint ptr, out _, out int len);
        byte[] au;
        try
        {
            au = new byte[len];
            Marshal.Copy(ptr, au, 0, len);
        }
        finally { contiguous.Unlock(); }

        // Normalize: strip AUD NALs, then patch the SPS.
        au = StripAud(au);
        // The SPS patch re-emits every NAL with a 4-byte start code, so patched AUs and CSD use
        // one start-code form.
        au = PatchAvcSpsInAu(au);

        if (key)
        {
            // Parameter sets from the bitstream are the first source. Fallbacks when a
            // keyframe carries none: the MFT's output media type blob
            // (MF_MT_MPEG_SEQUENCE_HEADER), then the keyframe is forwarded WITH the
            // remembered CSD prepended.
            var csd = ExtractParameterSets(au);
            // If a keyframe carries no SPS/PPS, the media-type blob is consulted only while no CSD
            // is known yet.
            if (csd.Length == 0)
            {
                if (Csd.Length == 0)
                {
                    byte[] fromType = CsdFromMediaType();
                    if (fromType.Length != 0)
                    {
                        Csd = PatchAvcSpsInAu(fromType);
                        AppState.Log($"remote: csd taken from the MFT media type ({Csd.Length}B)");
                        CheckAvcVuiOnce(Csd);
                    }
                }
                // CSD is prepended only when the AU does not already open with a parameter set, so
                // a keyframe never carries them twice.
                if (Csd.Length != 0 && !StartsWithParameterSet(au))
                {
                    var carrier = new byte[Csd.Length + au.Length];
                    Csd.CopyTo(carrier, 0);
                    au.CopyTo(carrier, Csd.Length);
                    au = carrier;
                }
            }
            else
            {
                // Every keyframe that carries parameter sets replaces Csd, so it follows any
                // change the encoder makes.
                Csd = csd;
                CheckAvcVuiOnce(csd);
            }
        }
        double encodeMs = 0;
        lock (_stampLock)
        {
            if (_submitStamps.Remove(frameIndex, out long stamp))
                encodeMs = (System.Diagnostics.Stopwatch.GetTimestamp() - stamp) * 1000.0
                    / System.Diagnostics.Stopwatch.Frequency;
            // Frames whose output never arrives would otherwise stay in the map. Clearing at 120
            // entries also drops stamps of frames still in flight, which then report 0 ms.
            if (_submitStamps.Count > 120) _submitStamps.Clear(); // skipped frames pile up
        }
        // A negative sample time is clamped to frame 0.
        OnEncoded?.Invoke(au, key, (ulong)Math.Max(frameIndex, 0), encodeMs);
    }

    private bool _avcPatchLogged;


    private static int NalType(byte b) => b & 31;
    private static bool IsParamSet(int t) => t == 7 || t == 8;
    private static bool IsSps(int t) => t == 7;
    private static bool IsAud(int t) => t == 9;

    /// <summary>The output MEDIA TYPE blob (MF_MT_MPEG_SEQUENCE_HEADER) — used when the
    /// bitstream's keyframe carries no SPS/PPS.</summary>
    private byte[] CsdFromMediaType()
    {
        try
        {
            if (_mft == null) return Array.Empty<byte>();
            using var outType = _mft.GetOutputCurrentType(0);
            return outType.GetBlob(MF_MT_MPEG_SEQUENCE_HEADER) ?? Array.Empty<byte>();
        }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>SPS+PPS (with start codes) out of an access unit — the decoder CSD.</summary>
    private byte[] ExtractParameterSets(byte[] au)
    {
        using var ms = new MemoryStream();
        foreach (var (off, len) in Nals(au))
            if (IsParamSet(NalType(au[off])))
            {
                ms.Write(new byte[] { 0, 0, 0, 1 });
                ms.Write(au, off, len);
            }
        return ms.ToArray();
    }

    /// <summary>Rewrite the AU's SPS NALs with the low-latency VUI (AvcSps.EnsureLowLatencyVui).
    /// Non-SPS NALs pass through byte-exact; AUs without an SPS are returned as they are.</summary>
    private byte[] PatchAvcSpsInAu(byte[] au)
    {
        bool hasSps = false;
        foreach (var (off, _) in Nals(au))
            if (IsSps(NalType(au[off])))
            {
                hasSps = true;
                break;
            }
        if (!hasSps) return au;
        using var ms = new MemoryStream(au.Length + 32);
        foreach (var (off, len) in Nals(au))
        {
            // The SPS is copied out so it can be rewritten without touching the input array.
            var nal = au[off..(off + len)];
            if (IsSps(NalType(nal[0])))
            {
                string? note;
                nal = AvcSps.EnsureLowLatencyVui(nal, Cfg.Fps, out note);
                if (note != null && !_avcPatchLogged)
                {
                    _avcPatchLogged = true;
                    AppState.Log("remote: h264 sps rewritten — " + note);
                }
            }
            ms.Write(new byte[] { 0, 0, 0, 1 });
            ms.Write(nal);
        }
        return ms.ToArray();
    }

    private void CheckAvcVuiOnce(byte[] csd)
    {
        // This logs once per encoder instance. Later keyframes are not re-inspected.
        if (_vuiLogged) return;
        _vuiLogged = true;
        foreach (var (off, len) in Nals(csd))
            if (IsSps(NalType(csd[off])))
            {
                var info = AvcSps.Parse(csd[off..(off + len)]);
                AppState.Log("remote: h264 sps " + (info == null ? "unparsed" :
                    $"profile={info.Profile} level_idc={info.Level} ({info.Level / 10.0:F1})" +
                    $" {info.Width}x{info.Height} num_ref={info.NumRef}" +
                    $" vui={(info.Vui ? "yes" : "NO")}" +
                    $" bitstream_restriction={(info.BitstreamRestriction ? $"yes reorder={info.Reorder} max_dec={info.MaxDecBuf}" : "NO")}" +
                    $" timing={(info.Timing ? $"{info.NumUnitsInTick}/{info.TimeScale}" : "none")}")
                    + $" · csd={csd.Length}B");
                return;
            }
        AppState.Log("remote: h264 csd has NO SPS — check the encoder");
    }
    private bool _vuiLogged;


    private byte[] StripAud(byte[] au)
    {
        bool hasAud = false;
        foreach (var (off, _) in Nals(au))
            if (IsAud(NalType(au[off]))) { hasAud = true; break; }
        if (!hasAud) return au;
        using var ms = new MemoryStream(au.Length);
        foreach (var (off, len) in Nals(au))
        {
            if (IsAud(NalType(au[off]))) continue;
            ms.Write(new byte[] { 0, 0, 0, 1 });
            ms.Write(au, off, len);
        }
        return ms.ToArray();
    }

    private bool StartsWithParameterSet(byte[] au)
    {
        // Only the first NAL decides.
        foreach (var (off, _) in Nals(au)) return IsParamSet(NalType(au[off]));
        return false;
    }

    /// <summary>Byte ranges [off,len) of each NAL body in an Annex-B stream.</summary>
    private static IEnumerable<(int off, int len)> Nals(byte[] a)
    {
        int i = 0, start = -1;
        while (i + 3 <= a.Length)
        {
            // A start code is 00 00 01 or 00 00 00 01; the three-byte form is tested first. For 00
            // 00 00 01 the third byte is 0, so the four-byte test matches at the same position.
            // Bytes before the first start code never become part of a NAL.
            if (a[i] == 0 && a[i + 1] == 0 && (a[i + 2] == 1 || (i + 4 <= a.Length && a[i + 2] == 0 && a[i + 3] == 1)))
            {
                int scLen = a[i + 2] == 1 ? 3 : 4;
                if (start >= 0) yield return (start, i - start);
                start = i + scLen;
                i += scLen;
            }
            else i++;
        }
        // The last NAL runs to the end of the array. An array with no start code yields nothing,
        // so every caller treats it as having no SPS, PPS or AUD.
        if (start >= 0) yield return (start, a.Length - start);
    }

    // Submit timestamps by frame index, for the encode latency reported per access unit.
    private readonly object _stampLock = new();
    private readonly Dictionary<long, long> _submitStamps = new();

    // ---- teardown -------------------------------------------------------------------

    public void Dispose()
    {
        // Setting _closing first makes TryAcquireFrame return null, stops new submits and ends the
        // pump loop.
        _closing = true;
        try { _pump?.Join(300); } catch { }
        // Holding the submit lock ensures the transform is not shut down while ProcessInput runs
        // on the capture thread.
        lock (_submitLock)
        {
            // Dispose also runs from the constructor's catch on a partly built encoder, so every
            // field is null-checked.
            try { _mft?.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
            try { _mft?.ProcessMessage(TMessageType.CommandFlush, 0); } catch { }
            if (_codecApi != null) { try { Marshal.ReleaseComObject(_codecApi); } catch { } _codecApi = null; }
            _mft?.Dispose(); _mft = null;
            _dxgiMgr?.Dispose(); _dxgiMgr = null;
        }
        // GPU objects are released under the device lock because the capture thread uses the same
        // context.
        lock (GraphicsDevice.Lock)
        {
            _vs?.Dispose(); _psLuma?.Dispose(); _psChroma?.Dispose(); _linear?.Dispose();
            _bgraSrv?.Dispose(); _bgraRtv?.Dispose(); _bgraTex?.Dispose();
            _nv12Staging?.Dispose(); _nv12Staging = null;
            for (int i = 0; i < _nv12Ring.Length; i++)
            {
                _nv12LumaRtv[i]?.Dispose(); _nv12LumaRtv[i] = null;
                _nv12ChromaRtv[i]?.Dispose(); _nv12ChromaRtv[i] = null;
                _nv12Ring[i]?.Dispose(); _nv12Ring[i] = null;
            }
            _vs = null; _psLuma = null; _psChroma = null; _linear = null;
            _bgraSrv = null; _bgraRtv = null; _bgraTex = null;
        }
    }
}
