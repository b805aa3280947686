using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Selrivio.Core;

public sealed class DepthEstimator : IDisposable
{
    /// <summary>
    /// Minimum spacing between runs is 32 ms. With a 10 MHz Stopwatch that is 320,000 ticks.
    /// </summary>
    static readonly long CadenceTicks = Stopwatch.Frequency * 32 / 1000;
    static readonly long SkipRefreshTicks = Stopwatch.Frequency / 4; // 250 ms: bounded refresh for small changes while reusing

    /// <summary>Everything (besides the per-frame inputs) that shapes what a run publishes.
    /// Processing skips when it's unchanged between frames (see SkipUnchangedFrames).</summary>
    readonly record struct AdjustKey(float Fg, int Edge, bool Reciprocal, bool SyncEveryFrame, float Weight, bool AutoSmooth);

    /// <summary>
    /// Kept in doubles because _accumShift adds one fraction-of-frame shift per capture without
    /// limit, and DepthFor and ShiftAt subtract two such totals.
    /// </summary>
    struct Vector2D
    {
        public double X;
        public double Y;

        public Vector2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Vector2D operator +(Vector2D a, Vector2D b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2D operator -(Vector2D a, Vector2D b) => new(a.X - b.X, a.Y - b.Y);
    }

    /// <summary>Present but unusable: the DirectML/ONNX Runtime native libraries failed to load
    /// (a Windows Server box without the optional-feature payload, or a PC missing the VC++ runtime).
    /// Distinct from a generic exception so the caller can show an actionable "runtime missing" toast
    /// instead of a raw exception dump.</summary>
    public sealed class RuntimeMissingException : Exception
    {
        public RuntimeMissingException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Builds the estimator, wrapping native-library load failures in
    /// <see cref="RuntimeMissingException"/>. Use this instead of the constructor.</summary>
    public static DepthEstimator Create(string modelPath, Func<string, string> loc)
    {
        try { return new DepthEstimator(modelPath); }
        catch (Exception ex) when (IsNativeLoadFailure(ex))
        {
            throw new RuntimeMissingException(loc("st_ort_missing") + " (" + DescribeNativeLoad(ex) + ")", ex);
        }
    }

    /// <summary>A DllNotFoundException/BadImageFormatException/EntryPointNotFoundException anywhere in
    /// the exception chain (a DirectML or ORT dynamic-load failure) - vs a genuine inference error.</summary>
    static bool IsNativeLoadFailure(Exception e)
    {
        for (Exception? cur = e; cur != null; cur = cur.InnerException)
            if (cur is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException) return true;
        return false;
    }

    /// <summary>A one-line diagnostic for why the native libraries failed: which of the DirectML/ORT
    /// runtime files are missing from the app folder, else the root DllNotFound message. Shown in the
    /// missing-runtime toast so a failed band can actually be root-caused.</summary>
    static string DescribeNativeLoad(Exception e)
    {
        var baseDir = AppContext.BaseDirectory;
        var missing = new List<string>();
        foreach (var dll in new[] { "onnxruntime.dll", "DirectML.dll", "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" })
            if (!File.Exists(Path.Combine(baseDir, dll)) && !File.Exists(Path.Combine(Environment.SystemDirectory, dll)))
                missing.Add(dll);
        if (missing.Count > 0) return "missing: " + string.Join(", ", missing);
        for (Exception? cur = e; cur != null; cur = cur.InnerException)
            if (cur is DllNotFoundException or BadImageFormatException) return cur.Message;
        return e.Message;   // present but failed to initialize (EntryPointNotFound/version/GPU)
    }

    readonly InferenceSession _session;
    readonly string _inputName;
    readonly string _outputName;
    readonly int _inputWidth;
    readonly int _inputHeight;

    public int InputWidth => _inputWidth;
    public int InputHeight => _inputHeight;
    public string Engine { get; private set; } = "CPU";

    public bool AutoSmoothing;
    public bool ReciprocalOutput;
    public float ForegroundEmphasis;
    public volatile int EdgeRefinementIterations;
    public volatile bool SyncEveryFrame;

    /// <summary>Supplies the captured frame for a seq (0 = newest) as its view plus the seq it actually holds.</summary>
    public Func<ulong, (ID3D11ShaderResourceView, ulong)?>? FrameSource;

    public float NewFrameWeight = 0.5f;
    readonly object _ingestLock = new();
    readonly object _wakeLock = new();
    bool _wakePending;
    ulong _lastProcessedSeq;
    long _lastProcessTicks;
    long _lastInferTicks;
    float _emaMin = 0f;
    float _emaMax = 1f;
    bool _emaInitialized;
    readonly object _statsLock = new();
    float _meanDepthEma = 0.5f;
    bool _meanDepthInitialized;
    float _motionDepthScaleNow = 1f;
    public float CurrentMeanDepth { get { lock (_statsLock) return _meanDepthEma; } }
    public float CurrentAutoSmoothing { get { lock (_statsLock) return _autoSmoothingNow; } }
    public float MotionDepthScale { get { lock (_statsLock) return _motionDepthScaleNow; } }

    const int LumaW = 192;
    const int LumaH = 108;

    // Current/previous 192×108 luma, swapped per capture, for global-motion tracking.
    byte[] _lumaCur = new byte[LumaW * LumaH];
    byte[] _lumaPrev = new byte[LumaW * LumaH];
    readonly byte[] _coarseCur = new byte[64 * 36];
    readonly byte[] _coarsePrev = new byte[64 * 36];
    bool _hasPrevLuma;
    Vector2D _accumShift;
    Vector2D _shiftAtLastPublish;

    /// <summary>One input-cadence capture shift per captured frame, with the
    /// accumulated total at capture time — DepthFor uses the delta between the
    /// depth's seq and the render seq, so a map tracks a frame whose own capture
    /// never cleared the cadence throttle.</summary>
    readonly List<(ulong Seq, Vector2D ShiftAtCapture)> _recentShifts = new();

    /// <summary>Reuse the last depth map while the input hasn't meaningfully changed
    /// (see CanReuseDepth).</summary>
    public bool SkipUnchangedFrames = true;
    // Luma ring: the last few captures' luma keyed by seq, so the reuse test compares
    // the exact input a run would use against the input of the last run.
    readonly object _lumaRingLock = new();
    /// <summary>
    /// Only the last 4 captures are kept. A seq older than that misses, and CanReuseDepth then runs
    /// and drops the reference.
    /// </summary>
    readonly ulong[] _lumaRingSeq = new ulong[4];
    readonly byte[][] _lumaRingData = { new byte[LumaW * LumaH], new byte[LumaW * LumaH], new byte[LumaW * LumaH], new byte[LumaW * LumaH] };
    int _lumaRingNext;
    /// <summary>
    /// The reference and candidate buffers are swapped rather than copied.
    /// </summary>
    byte[] _lumaRef = new byte[LumaW * LumaH];
    byte[] _lumaCand = new byte[LumaW * LumaH];
    bool _hasLumaRef;
    int _settleLeft;
    DepthTexture? _lastPureTex;
    AdjustKey? _lastAdjustKey;

    /// <summary>Reuse and scene-cut counters plus the minimum whole-frame duck
    /// scale, each since the last ReadSkipStats.</summary>
    int _reuseCount;
    int _cutCount;
    int _quietRun;
    bool _pendingCut;
    float _duckMotionEma;
    float _duckMinSinceRead = 1f;

    /// <summary>
    /// A texture is rewritten 24 WriteTexture calls later, which is 12 runs in sync-every-frame
    /// mode at two writes per run. _publishedDepths holds at most 8 entries, so the ring must stay
    /// above 8 × 2 textures or a listed depth could be overwritten while it is still listed.
    /// </summary>
    readonly DepthTexture[] _textures;
    int _nextTextureIndex;
    DepthTexture? _latestTexture;
    readonly object _publishLock = new();
    readonly List<(ulong Seq, DepthTexture Tex)> _publishedDepths = new();

    public Vector2 CurrentDepthShift { get { lock (_ingestLock) return ClampShift(_accumShift - _shiftAtLastPublish); } }

    /// <summary>
    /// Shifts are limited to ±0.3 of the frame on each axis; e.g. 0.45 becomes 0.3.
    /// </summary>
    static Vector2 ClampShift(Vector2D d) =>
        new((float)Math.Clamp(d.X, -0.3, 0.3), (float)Math.Clamp(d.Y, -0.3, 0.3));

    public byte[]? SnapshotInput() { lock (_publishLock) return _debugInput != null ? (byte[])_debugInput.Clone() : null; }

    readonly float[] _tensor;
    readonly float[] _work;
    readonly float[] _alignScratch;
    float[]? _prev;
    readonly float[] _blendDelta;
    readonly float[] _blendAlpha;
    readonly byte[] _inputRgba;
    readonly float[] _pure;
    readonly float[] _pureUpload;

    public DepthTexture? LatestTexture { get { lock (_publishLock) return _latestTexture; } }

    public bool DebugKeepMap = false;
    float[]? _debugMap;
    byte[]? _debugInput;

    // Per-stage timings for the C# side. prep = downscale + tensor build;
    // inference = the ONNX run (DirectML or CPU — the cost that moves with GPU
    // contention); post = normalize + smooth + publish. Accumulated under the
    // ingest lock by processing threads; read-and-reset by ReadStageTimings.
    double _msPrep, _msInfer, _msPost;
    int _msCount, _inferCount;

    public (double Prep, double Infer, double Post, int Count) ReadStageTimings()
    {
        lock (_ingestLock)
        {
            var t = (_msPrep, _msInfer, _msPost, _msCount);
            _msPrep = _msInfer = _msPost = 0;
            _msCount = 0;
            return t;
        }
    }

    /// <summary>Reuse/cut counts since the last read (plumbed to the perf
    /// counter) plus the minimum whole-frame duck scale touched since the last
    /// read — so the perf line shows suppression a between-reads 1 Hz sample
    /// would otherwise miss.</summary>
    public (int Reused, int Cuts, float DuckMin) ReadSkipStats()
    {
        lock (_statsLock)
        {
            var t = (_reuseCount, _cutCount, _duckMinSinceRead);
            _reuseCount = 0; _cutCount = 0;
            // Resets to the current scale, not 1, so the next window starts from the present
            // level.
            _duckMinSinceRead = _motionDepthScaleNow;
            return t;
        }
    }

    /// <summary>
    /// 1024 intervals plus the endpoint.
    /// </summary>
    const int FgLutSize = 1024 + 1;
    float[]? _fgLut;
    float _fgLutScale = float.NaN;

    // Device-backed GPU scratch: luma frame + model-input downscale happen on the
    // D3D11 compute path instead of a CPU read-back of the captured texture per run;
    // the staging copies are tiny (192×108·R8 + the model-input RGBA).
    readonly ID3D11ComputeShader _downscaleCs;
    readonly ID3D11SamplerState _linearClamp;
    readonly ID3D11Texture2D _scaled;               // model input, DEFAULT usage (UAV)
    readonly ID3D11UnorderedAccessView _scaledUav;
    readonly ID3D11Texture2D _scaledStaging;        // RGBA8 readback
    readonly ID3D11ComputeShader _lumaCs;
    readonly ID3D11Texture2D _lumaTex;              // 192×108 R8 (UAV)
    readonly ID3D11UnorderedAccessView _lumaUav;
    readonly ID3D11Texture2D _lumaStaging;

    public DepthEstimator(string modelPath)
    {
        GraphicsDevice.EnsureInitialized();
        var device = GraphicsDevice.Device;

        if (!File.Exists(modelPath))
            throw new FileNotFoundException("depth model (.onnx) not found", modelPath);

        // The DirectML provider does not support memory patterns or parallel execution, hence
        // these two settings.
        var opts = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        try
        {
            // DirectML path — the equivalent of CoreML on Mac: the GPU, not the CPU.
            opts.EnableMemoryPattern = false;
            opts.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            opts.AppendExecutionProvider_DML(GraphicsDevice.AdapterIndex);
            Engine = "DirectML";
        }
        catch
        {
            // Last-ditch: default device selection. Only if the exact adapter can't
            // host DML (no DirectML — call this out loudly, depth would be CPU).
            try { opts.AppendExecutionProvider_DML(0); Engine = "DirectML"; }
            catch { Engine = "CPU"; }
        }

        _session = new InferenceSession(modelPath, opts);
        var inputMeta = _session.InputMetadata.First();
        _inputName = inputMeta.Key;
        var dims = inputMeta.Value.Dimensions;   // [1, 3, H, W]
        // A dynamic or missing H/W dimension falls back to 518; e.g. a symbolic size reported as
        // −1 gives a 518×518 input.
        _inputHeight = dims.Length >= 4 && dims[2] > 0 ? dims[2] : 518;
        _inputWidth = dims.Length >= 4 && dims[3] > 0 ? dims[3] : 518;
        _outputName = _session.OutputMetadata.Keys.First();

        int npx = _inputWidth * _inputHeight;
        _tensor = new float[3 * npx];
        _work = new float[npx];
        _blendDelta = new float[npx];
        _blendAlpha = new float[npx];
        _alignScratch = new float[npx];
        _pure = new float[npx];
        _pureUpload = new float[npx];
        _inputRgba = new byte[npx * 4];

        // One HLSL source with several entry points; each CompileCs call picks one by name.
        // Entries share register slots, so each dispatch binds its own views first.
        const string cs = @"
SamplerState linearClamp : register(s0);

// 5x5 bilateral: smooths per-character depth noise on flat surfaces while
// keeping silhouettes sharp. sigma_spatial = 1.3, sigma_depth = 0.06.
Texture2D<float> smoothSrc : register(t0);
RWTexture2D<float> smoothDst : register(u0);

[numthreads(16, 16, 1)]
void smoothDepth(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    smoothDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    const float spatialNorm = 1.0 / (2.0 * 1.3 * 1.3);
    const float sigmaDepth = 0.06;
    const float rangeNorm = 1.0 / (2.0 * sigmaDepth * sigmaDepth);
    float center = smoothSrc[gid.xy];
    float acc = 0.0;
    float wsum = 0.0;
    for (int j = -2; j <= 2; ++j)
    {
        for (int i = -2; i <= 2; ++i)
        {
            int2 p = clamp(int2(gid.xy) + int2(i, j), int2(0, 0), int2(w - 1, h - 1));
            float d = smoothSrc[p];
            float dd = d - center;
            float wt = exp(-float(i * i + j * j) * spatialNorm)
                     * exp(-dd * dd * rangeNorm);
            acc += d * wt;
            wsum += wt;
        }
    }
    smoothDst[gid.xy] = acc / max(wsum, 1e-5);
}

// Plus-shaped (axis-only) 3x3 max filter - grows foreground one texel so
// anti-aliased fringes travel with the object. NO diagonal taps.
Texture2D<float> dilateSrc : register(t0);
RWTexture2D<float> dilateDst : register(u0);

[numthreads(16, 16, 1)]
void dilateDepth(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    dilateDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    float m = 0.0;
    for (int dy = -1; dy <= 1; ++dy)
    {
        for (int dx = -1; dx <= 1; ++dx)
        {
            if (dx != 0 && dy != 0) continue;
            int2 p = clamp(int2(gid.xy) + int2(dx, dy), int2(0, 0), int2(w - 1, h - 1));
            m = max(m, dilateSrc[p]);
        }
    }
    dilateDst[gid.xy] = m;
}

// Marks featureless 'void' texels: 5-tap horizontal Rec.601 luma window with
// max-min < 0.04. Flatness ALONE decides - no luma bounds (they kept missing
// real UI surrounds by a hair on macOS).
Texture2D<float4> voidGuide : register(t0);
RWTexture2D<float> voidDst : register(u0);

[numthreads(16, 16, 1)]
void voidMask(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    voidDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    float u = (float(gid.x) + 0.5) / float(w);
    float v = (float(gid.y) + 0.5) / float(h);
    float du = 1.0 / float(w);
    float mn = 1.0;
    float mx = 0.0;
    for (int k = -2; k <= 2; ++k)
    {
        float3 c = voidGuide.SampleLevel(linearClamp,
            float2(clamp(u + float(k) * du, 0.0, 1.0), v), 0).rgb;
        float l = dot(c, float3(0.299, 0.587, 0.114));
        mn = min(mn, l);
        mx = max(mx, l);
    }
    voidDst[gid.xy] = ((mx - mn) < 0.04) ? 1.0 : 0.0;
}

// Bridges depth across VERTICAL void runs anywhere on screen. Walk bounded
// by REACH = 128 rows; anchors sample 4 rows past the run ends; one-sided
// runs take the other anchor rigidly.
Texture2D<float> bridgeSrc : register(t0);
Texture2D<float> bridgeMask : register(t1);
RWTexture2D<float> bridgeDst : register(u0);

[numthreads(16, 16, 1)]
void bridgeVoid(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    bridgeDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    int hi = int(h);
    float dOut = bridgeSrc[gid.xy];
    int y = int(gid.y);
    // Nearest void texel within 3 rows (the model's blend rows join the run).
    int yv = -1;
    [loop]
    for (int k = 0; k <= 3; ++k)
    {
        if (bridgeMask[uint2(gid.x, uint(clamp(y - k, 0, hi - 1)))] > 0.5)
        {
            yv = clamp(y - k, 0, hi - 1);
            break;
        }
        if (bridgeMask[uint2(gid.x, uint(clamp(y + k, 0, hi - 1)))] > 0.5)
        {
            yv = clamp(y + k, 0, hi - 1);
            break;
        }
    }
    if (yv < 0)
    {
        bridgeDst[gid.xy] = dOut;
        return;
    }
    const int REACH = 128;
    int y0 = yv;
    [loop]
    while (y0 > 0 && yv - y0 < REACH
           && bridgeMask[uint2(gid.x, uint(y0 - 1))] > 0.5) { y0 -= 1; }
    int y1 = yv;
    [loop]
    while (y1 < hi - 1 && y1 - yv < REACH
           && bridgeMask[uint2(gid.x, uint(y1 + 1))] > 0.5) { y1 += 1; }
    bool hasAbove = (y0 > 0) && (yv - y0 < REACH);
    bool hasBelow = (y1 < hi - 1) && (y1 - yv < REACH);
    float dA = hasAbove ? bridgeSrc[uint2(gid.x, uint(max(y0 - 4, 0)))] : 0.0;
    float dB = hasBelow ? bridgeSrc[uint2(gid.x, uint(min(y1 + 4, hi - 1)))] : 0.0;
    if (hasAbove && hasBelow)
    {
        float t = clamp(float(y - y0 + 1) / float(y1 - y0 + 2), 0.0, 1.0);
        dOut = lerp(dA, dB, t);
    }
    else if (hasBelow) { dOut = dB; }
    else if (hasAbove) { dOut = dA; }
    bridgeDst[gid.xy] = dOut;
}

// Joint bilateral upsample + edge snap. sigma_range = 0.08 (tight - wider
// bleeds foreground depth past silhouettes), sigma_spatial = 1.6. Depth taps
// sample at (uv + offset - shift) - global-motion compensation. The 'boosted
// snap' movie variant was tried and REVERTED on macOS - don't rebuild it.
cbuffer JbuUniforms : register(b0)
{
    float2 shift;
    float2 _pad;
};

Texture2D<float> jbuDepthLow : register(t0);
Texture2D<float4> jbuGuide : register(t1);
RWTexture2D<float> jbuDst : register(u0);

[numthreads(16, 16, 1)]
void jbuUpsample(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    jbuDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    float2 uv = (float2(gid.xy) + 0.5) / float2(w, h);
    uint lw, lh;
    jbuDepthLow.GetDimensions(lw, lh);
    float2 lowSize = float2(lw, lh);
    float3 centerColor = jbuGuide.SampleLevel(linearClamp, uv, 0).rgb;

    const float sigmaRange = 0.08;
    const float rangeNorm = 1.0 / (2.0 * sigmaRange * sigmaRange);
    const float spatialNorm = 1.0 / (2.0 * 1.6 * 1.6);

    float acc = 0.0;
    float wsum = 0.0;
    float mn = 1.0;
    float mx = 0.0;
    for (int j = -2; j <= 2; ++j)
    {
        for (int i = -2; i <= 2; ++i)
        {
            float2 offs = float2(i, j) / lowSize;
            float d = jbuDepthLow.SampleLevel(linearClamp, uv + offs - shift, 0);
            float3 c = jbuGuide.SampleLevel(linearClamp, uv + offs, 0).rgb;
            float3 dc = c - centerColor;
            float wt = exp(-float(i * i + j * j) * spatialNorm)
                     * exp(-dot(dc, dc) * rangeNorm);
            acc += d * wt;
            wsum += wt;
            mn = min(mn, d);
            mx = max(mx, d);
        }
    }
    float dOut = acc / max(wsum, 1e-5);
    // Edge snap: concentrate the mesh stretch at silhouettes into a few
    // pixels instead of a wide blurry ghost band.
    float range = mx - mn;
    float snap = smoothstep(0.08, 0.20, range) * 0.6;
    float target = (dOut > (mn + mx) * 0.5) ? mx : mn;
    jbuDst[gid.xy] = lerp(dOut, target, snap);
}

// Model-input downscale with clamp-to-edge semantics:
// bilinear taps never blend with out-of-bounds black, so the model never
// sees a dark border fringe. 2×2 supersample at ±¼ output texel on top of
// the mip level one step sharper than the scale ratio (≈ box filter of the
// ratio). A source without a mip chain (capture within 1.25× of the panel)
// clamps to level 0 and still gets the 4-tap average — enough for the
// ≤ 2.8× reduction that case implies.
Texture2D<float4> scaleSrc : register(t0);
RWTexture2D<float4> scaleDst : register(u0);

[numthreads(16, 16, 1)]
void downscale(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    scaleDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    uint sw, sh, levels;
    scaleSrc.GetDimensions(0, sw, sh, levels);
    float2 dsz = float2(w, h);
    float ratio = max(float(sw) / dsz.x, float(sh) / dsz.y);
    float lod = max(0.0, log2(ratio) - 1.0);
    float2 uv = (float2(gid.xy) + 0.5) / dsz;
    float2 q = 0.25 / dsz;
    float4 c = scaleSrc.SampleLevel(linearClamp, uv + float2(-q.x, -q.y), lod)
             + scaleSrc.SampleLevel(linearClamp, uv + float2( q.x, -q.y), lod)
             + scaleSrc.SampleLevel(linearClamp, uv + float2(-q.x,  q.y), lod)
             + scaleSrc.SampleLevel(linearClamp, uv + float2( q.x,  q.y), lod);
    scaleDst[gid.xy] = c * 0.25;
}

// 192×108 luma frame for the global-motion SAD + the inference-skip /
// scene-cut block test: 2×2 average (4 bilinear taps at ±¼
// output texel), green ≈ luma — the same channel the CPU path used.
Texture2D<float4> lumaSrc : register(t0);
RWTexture2D<float> lumaDst : register(u0);

[numthreads(16, 16, 1)]
void lumaDown(uint3 gid : SV_DispatchThreadID)
{
    uint w, h;
    lumaDst.GetDimensions(w, h);
    if (gid.x >= w || gid.y >= h) return;
    float2 dsz = float2(w, h);
    float2 uv = (float2(gid.xy) + 0.5) / dsz;
    float2 q = 0.25 / dsz;
    float g = lumaSrc.SampleLevel(linearClamp, uv + float2(-q.x, -q.y), 0).g
            + lumaSrc.SampleLevel(linearClamp, uv + float2( q.x, -q.y), 0).g
            + lumaSrc.SampleLevel(linearClamp, uv + float2(-q.x,  q.y), 0).g
            + lumaSrc.SampleLevel(linearClamp, uv + float2( q.x,  q.y), 0).g;
    lumaDst[gid.xy] = g * 0.25;
}
";
        _downscaleCs = device.CreateComputeShader(CompileCs(cs, "downscale"));
        // Clamp addressing makes edge taps repeat edge texels. The full LOD range lets the
        // downscale's explicit lod reach lower mips.
        _linearClamp = device.CreateSamplerState(new SamplerDescription(
            Filter.MinMagMipLinear, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));

        // Written by the compute pass through the UAV. A DEFAULT texture cannot be mapped, so it
        // is copied to the staging texture for readback.
        _scaled = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_inputWidth, Height = (uint)_inputHeight,
            MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
        });
        _scaledUav = device.CreateUnorderedAccessView(_scaled);
        _scaledStaging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_inputWidth, Height = (uint)_inputHeight,
            MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });

        _lumaCs = device.CreateComputeShader(CompileCs(cs, "lumaDown"));
        // The shader's 0–1 result is stored as a byte 0–255.
        _lumaTex = device.CreateTexture2D(new Texture2DDescription
        {
            Width = LumaW, Height = LumaH, MipLevels = 1, ArraySize = 1,
            Format = Format.R8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
        });
        _lumaUav = device.CreateUnorderedAccessView(_lumaTex);
        _lumaStaging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = LumaW, Height = LumaH, MipLevels = 1, ArraySize = 1,
            Format = Format.R8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });

        // Dynamic with CPU write so WriteTexture can map it with WriteDiscard.
        _textures = new DepthTexture[24];
        for (int i = 0; i < _textures.Length; ++i)
        {
            var tex = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)_inputWidth,
                Height = (uint)_inputHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R32_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic,
                BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.Write,
            });
            _textures[i] = new DepthTexture
            {
                Texture = tex,
                Srv = device.CreateShaderResourceView(tex),
                Width = _inputWidth,
                Height = _inputHeight,
            };
        }
    }

    static byte[] CompileCs(string source, string entry) =>
        ShaderCompile.Compile(source, entry, "cs_5_0");

    /// <summary>
    /// Absolute difference without unsigned underflow.
    /// </summary>
    static ulong SeqDistance(ulong a, ulong b) => a <= b ? b - a : a - b;

    /// <summary>Newest captured seq any depth has been published for. A processed frame may
    /// publish with a different (stale carried-over) seq than its input — callers sync the
    /// resulting depth by this, not by the input seq.</summary>
    public ulong LatestPublishedSeq
    {
        // Entries are added only in sync-every-frame mode (Publish and the reuse path). Outside
        // it, this reports the last such seq, or 0 after a reset.
        get { lock (_publishLock) return _publishedDepths.Count > 0 ? _publishedDepths[^1].Seq : 0UL; }
    }

    /// <summary>Nearest published depth (by seq) plus the residual parallax between
    /// the capture that produced it and the target capture. NEVER blocks the caller:
    /// a render frame takes whatever depth is nearest, even within the same capture.
    /// Parallax applies as a SIGN-AWARE delta between the _recentShifts accumulator
    /// values at the two seqs — target capture minus the depth's capture.</summary>
    public (DepthTexture Tex, Vector2 Shift)? DepthFor(ulong seq)
    {
        (ulong Seq, DepthTexture Tex)? best = null;
        // Linear scan over at most 8 entries. On a tie the earlier list entry wins. Example: for
        // seq 10 with entries 9 and 11, 9 is used.
        lock (_publishLock)
        {
            foreach (var p in _publishedDepths)
                if (best == null || SeqDistance(p.Seq, seq) < SeqDistance(best.Value.Seq, seq))
                    best = p;
        }
        if (best == null) return null;
        // An exact match needs no residual parallax.
        if (best.Value.Seq == seq) return (best.Value.Tex, Vector2.Zero);
        Vector2D? a = null, b = null;
        lock (_ingestLock)
        {
            ulong da = ulong.MaxValue, db = ulong.MaxValue;
            foreach (var (s, v) in _recentShifts)
            {
                var distA = SeqDistance(s, best.Value.Seq); if (distA < da) { da = distA; a = v; }
                var distB = SeqDistance(s, seq); if (distB < db) { db = distB; b = v; }
            }
        }
        // History is empty after ResetTemporal, so no parallax can be derived.
        if (a == null || b == null) return (best.Value.Tex, Vector2.Zero);
        // Example: the depth's capture sits at accumulator (0.10, 0) and the target at (0.13, 0),
        // giving a shift of (0.03, 0). The result is clamped to ±0.3.
        return (best.Value.Tex, ClampShift(b.Value - a.Value));
    }

    /// <summary>Forget all temporal state after a capture stall so interpolation between
    /// frames from different windows can't happen. Published depths, the parallax history
    /// and the reuse reference are all cleared, so the next frame starts fresh.</summary>
    public void ResetTemporal()
    {
        _prev = null;
        _emaInitialized = false;
        _hasPrevLuma = false;
        lock (_statsLock)
        {
            _meanDepthInitialized = false;
            _motionEma = 0f;
            _autoSmoothingNow = 0f;
            _motionDepthScaleNow = 1f;
            _motionRun = 0; _motionLowRun = 0;
            _duckMotionEma = 0f; _duckMinSinceRead = 1f;
            _cutCount = 0; _reuseCount = 0;
        }
        _pendingCut = false; _quietRun = 0;
        // Seq 0 and tick 0 let the next frame pass both the already-processed check and the
        // cadence gate.
        lock (_ingestLock) { _lastProcessedSeq = 0; _lastProcessTicks = 0; _lastInferTicks = 0; _accumShift = default; _shiftAtLastPublish = default; _recentShifts.Clear(); }
        lock (_lumaRingLock) { Array.Clear(_lumaRingSeq); _lumaRingNext = 0; }
        lock (_publishLock) { _publishedDepths.Clear(); _latestTexture = null; _lastPureTex = null; }
        // Without a reference, the next check cannot reuse, so a run follows.
        _hasLumaRef = false;
        _settleLeft = 0;
        _lastAdjustKey = null;
    }

    /// <summary>Ingest a captured frame's luma and wake the processing thread.
    /// Extracts global motion from the just-captured frame BEFORE the inference-cadence
    /// check, so the per-capture shift still accumulates at capture rate — the shader's
    /// parallax sync takes over the movement between map updates.</summary>
    public unsafe void NoteFrame(ID3D11Texture2D src, int w, int h, ulong seq)
    {
        (_lumaPrev, _lumaCur) = (_lumaCur, _lumaPrev);
        // The swap above made the last capture's luma the previous frame; the readback below fills
        // the older buffer.
        lock (GraphicsDevice.Lock)
        {
            var ctx = GraphicsDevice.Context;
            using var srv = GraphicsDevice.Device.CreateShaderResourceView(src);
            ctx.CSSetShader(_lumaCs);
            ctx.CSSetSampler(0, _linearClamp);
            ctx.CSSetShaderResource(0, srv);
            ctx.CSSetUnorderedAccessView(0, _lumaUav);
            // 12 × 7 groups of 16×16 cover 192×108. Threads past row 108 return early in the
            // shader.
            ctx.Dispatch((LumaW + 15) / 16, (LumaH + 15) / 16, 1);
            // Unbinding leaves neither the captured texture nor _lumaTex bound to the compute
            // stage for later passes.
            ctx.CSSetShaderResource(0, null!);
            ctx.CSSetUnorderedAccessView(0, null!);
            ctx.CopyResource(_lumaStaging, _lumaTex);
            // Mapping the staging copy for read waits for the GPU to finish the dispatch and copy.
            var mapped = ctx.Map(_lumaStaging, 0, MapMode.Read);
            fixed (byte* dstB = _lumaCur)
            {
                var s = (byte*)mapped.DataPointer;
                // RowPitch may exceed 192 bytes, so each row is copied into a tightly packed
                // 192-byte row.
                for (int y = 0; y < LumaH; ++y)
                    Buffer.MemoryCopy(s + y * (long)mapped.RowPitch, dstB + y * LumaW, LumaW, LumaW);
            }
            ctx.Unmap(_lumaStaging, 0);
        }
        // Motion is measured before this capture enters the ring, from the current/previous pair
        // only.
        var motion = TrackGlobalMotion();
        lock (_lumaRingLock)
        {
            int slot = _lumaRingNext;
            _lumaRingNext = (_lumaRingNext + 1) % _lumaRingSeq.Length;
            _lumaRingSeq[slot] = seq;
            Buffer.BlockCopy(_lumaCur, 0, _lumaRingData[slot], 0, LumaW * LumaH);
        }
        lock (_ingestLock)
        {
            // The per-seq history is capped at 24 captures, oldest dropped first.
            _accumShift += motion;
            _recentShifts.Add((seq, _accumShift));
            if (_recentShifts.Count > 24) _recentShifts.RemoveAt(0);
        }
        // The flag is set before the pulse, under the lock, so a waiter that has not reached Wait
        // yet still sees it.
        lock (_wakeLock) { _wakePending = true; Monitor.Pulse(_wakeLock); }
    }

    /// <summary>Park the caller until fresh luma arrives (event-driven, with zero idle draw).
    /// The flag coalesces a burst of pulses into a single wake. The caller still passes
    /// through the cadence gate, so a wake that lands inside the window just re-parks on the
    /// remainder.</summary>
    public void WaitForFrame(double timeoutSeconds)
    {
        lock (_wakeLock)
        {
            // A negative TimeSpan would throw, hence the 1 ms floor.
            if (!_wakePending)
                Monitor.Wait(_wakeLock, TimeSpan.FromSeconds(Math.Max(0.001, timeoutSeconds)));
            _wakePending = false;
        }
    }

    /// <summary>Seconds until the cadence gate opens (0 once open or when syncing every frame).</summary>
    public double CadenceRemainingSeconds
    {
        get
        {
            if (SyncEveryFrame) return 0;
            long deadline;
            // The deadline: the last run's start plus 32 ms.
            lock (_ingestLock) deadline = _lastProcessTicks + CadenceTicks;
            var remaining = deadline - Stopwatch.GetTimestamp();
            return remaining > 0 ? (double)remaining / Stopwatch.Frequency : 0;
        }
    }

    /// <summary>Accumulated global-motion shift at a given capture seq — nearest
    /// _recentShifts entry. Used to align the previous map to the frame being run.</summary>
    Vector2D ShiftAt(ulong seq)
    {
        // The caller must hold _ingestLock. With empty history the current accumulator is
        // returned.
        var result = _accumShift;
        ulong best = ulong.MaxValue;
        foreach (var (s, v) in _recentShifts)
        {
            var dist = SeqDistance(s, seq);
            if (dist < best) { best = dist; result = v; }
        }
        return result;
    }

    /// <summary>Shift of the CURRENT luma vs the PREVIOUS capture's: coarse grid search,
    /// then ±3 px refinement at stride 2, SAD normalised per pixel measured. Near-identical
    /// frames, poor matches (mean SAD ≥ 40) and a zero winner count as no motion.</summary>
    Vector2D TrackGlobalMotion()
    {
        // The first capture after a reset only primes the previous buffer.
        if (!_hasPrevLuma) { _hasPrevLuma = true; return default; }
        long total = 0;
        // A whole-frame mean difference under 0.5 grey levels counts as static and skips the
        // search. Example: a total of 10,000 over 20,736 px is 0.48.
        for (int i = 0; i < _lumaCur.Length; ++i) total += Math.Abs(_lumaCur[i] - _lumaPrev[i]);
        if (total / (double)_lumaCur.Length < 0.5) return default;

        const int coarseW = 64, coarseH = 36; // 192×108 sampled every 3rd pixel
        for (int y = 0; y < coarseH; ++y)
            for (int x = 0; x < coarseW; ++x)
            {
                _coarseCur[y * coarseW + x] = _lumaCur[(y * 3) * LumaW + x * 3];
                _coarsePrev[y * coarseW + x] = _lumaPrev[(y * 3) * LumaW + x * 3];
            }
        // Radius 10 on the coarse grid spans ±30 luma px. The ±3 refinement at stride 2 then
        // searches around the coarse winner scaled back by 3.
        var (coarseX, coarseY, _) = BestShift(_coarseCur, _coarsePrev, coarseW, coarseH, 0, 0, 10, 1);
        int centerX = coarseX * 3;
        int centerY = coarseY * 3;
        var (bestDx, bestDy, bestScore) = BestShift(_lumaCur, _lumaPrev, LumaW, LumaH, centerX, centerY, 3, 2);
        if (bestScore >= 40) return default;
        if (bestDx == 0 && bestDy == 0) return default; // centered winner — nothing moved
        // Returned as a fraction of the frame. Example: dx = 6 gives 6 / 192 = 0.03125 of the
        // width.
        return new Vector2D(bestDx / (double)LumaW, bestDy / (double)LumaH);
    }

    // Block-diff gating over the 192×108 luma: the input about to be run is compared
    // block-wise with the input that fed the current depth.
    const int SkipBlockW = 8, SkipBlockH = 6;           // 24×18 blocks over 192×108 luma
    const double SkipBlockThreshold = 4.0;              // per-px mean luma delta
    const int SkipTriggerBlocks = 6;                    // changed blocks that force a run
    const double SkipMinorThreshold = 1.5;              // below: last-run map holds
    const double CutBlockFraction = 0.35;               // share of changed blocks that is a scene cut
    const int CutQuietFrames = 3;

    /// <summary>Whether the depth already published can stand for this capture: the capture's
    /// luma (from the ring) is compared block-wise against the input of the last run, under
    /// unchanged adjustment settings. Also flags scene cuts for NormalizeAndSmooth.</summary>
    bool CanReuseDepth(ulong seq, long now)
    {
        // Ring lookup: the slot holding this capture's own luma is what is compared.
        // Compare BLOCK-WISE (mean |Δ| over 8×6-px blocks), not as one whole-frame mean,
        // so a small local change still registers.
        bool ringHit;
        lock (_lumaRingLock)
        {
            // A capture not in the ring is never compared, so it cannot be reused.
            int idx = Array.IndexOf(_lumaRingSeq, seq);
            ringHit = idx >= 0;
            if (ringHit) Buffer.BlockCopy(_lumaRingData[idx], 0, _lumaCand, 0, LumaW * LumaH);
        }
        // Any setting change forces a run even when the picture is identical.
        var key = new AdjustKey(ForegroundEmphasis, EdgeRefinementIterations,
            ReciprocalOutput, SyncEveryFrame, NewFrameWeight, AutoSmoothing);
        bool hit = false, changed = false, hardCut = false;
        int blocksOver = 0;
        double maxBlock = 0;
        int blocks = 0;
        if (ringHit && _hasLumaRef)
        {
            for (int by = 0; by + SkipBlockH <= LumaH; by += SkipBlockH)
                for (int bx = 0; bx + SkipBlockW <= LumaW; bx += SkipBlockW)
                {
                    int sum = 0;
                    for (int y = by; y < by + SkipBlockH; ++y)
                    {
                        int row = y * LumaW;
                        for (int x = bx; x < bx + SkipBlockW; ++x)
                            sum += Math.Abs(_lumaCand[row + x] - _lumaRef[row + x]);
                    }
                    double mean = sum / (double)(SkipBlockW * SkipBlockH);
                    if (mean > maxBlock) maxBlock = mean;
                    if (mean > SkipBlockThreshold) blocksOver++;
                    blocks++;
                }
        }
        // A cut is possible only when a comparison happened; with no reference, blocks stays 0.
        // Example: 35 % of 432 blocks is 151.2, so 152 changed blocks make a cut.
        hardCut = blocks > 0 && blocksOver >= CutBlockFraction * blocks;
        // A hard cut only resets temporal state after CutQuietFrames quiet runs;
        // back-to-back cuts (an animated transition) ride through the duck instead.
        _pendingCut = hardCut && _quietRun >= CutQuietFrames;
        // Counts consecutive checks without a cut, reuse hits included. A cut resets temporal
        // state only after 3 such quiet checks.
        _quietRun = hardCut ? 0 : _quietRun + 1;
        bool haveMap;
        // In sync-every-frame mode a reuse republishes _lastPureTex under the new seq, so reuse
        // also needs a pure texture from a sync-mode run.
        lock (_publishLock) haveMap = _latestTexture != null && (!SyncEveryFrame || _lastPureTex != null);
        if (SkipUnchangedFrames && ringHit && _hasLumaRef && _lastAdjustKey == key && haveMap)
        {
            // After a large change, the next 10 checks (3 without temporal blending) always run
            // rather than reuse. With blocks changed at or above SkipTriggerBlocks, a run is
            // forced. With a block mean over 1.5, a run happens at most once per 250 ms since the
            // last inference. Anything smaller reuses.
            if (_settleLeft > 0) _settleLeft--;
            else if (blocksOver >= SkipTriggerBlocks) changed = true;
            else if (maxBlock > SkipMinorThreshold && now - _lastInferTicks >= SkipRefreshTicks) hit = false; // bounded medium-frame refresh
            else hit = true;
        }
        if (hit) return true;
        // Settling is longer when temporal blending is active, since the blend needs several runs
        // to converge.
        if (changed) _settleLeft = (AutoSmoothing || NewFrameWeight < .999f) ? 10 : 3;
        // The input about to be run becomes the comparison reference.
        if (ringHit) { (_lumaRef, _lumaCand) = (_lumaCand, _lumaRef); _hasLumaRef = true; }
        else _hasLumaRef = false;
        // The reference luma and the key are updated only when a run follows. A reuse keeps
        // comparing against the input of the last real run, so slow drift adds up until it crosses
        // a threshold, instead of being absorbed one frame at a time.
        _lastAdjustKey = key;
        return false;
    }

    /// <summary>Search a radius around the center for the (dx, dy) minimising per-px SAD over
    /// the region both frames overlap; shifts overlapping less than half are skipped.
    /// `sampleStride` thins the pixel grid so the SAD cost stays flat as grid density grows.</summary>
    static (int X, int Y, double Score) BestShift(byte[] cur, byte[] prev, int w, int h,
        int centerX, int centerY, int radius, int sampleStride)
    {
        int bestX = 0, bestY = 0;
        double best = double.MaxValue;
        for (int dy = centerY - radius; dy <= centerY + radius; ++dy)
        {
            for (int dx = centerX - radius; dx <= centerX + radius; ++dx)
            {
                // Overlap of the two frames under this shift.
                int x0 = Math.Max(0, dx), x1 = Math.Min(w, w + dx);
                int y0 = Math.Max(0, dy), y1 = Math.Min(h, h + dy);
                // Shifts whose overlap is half the side or less are skipped. Example: w = 192 and
                // dx = 100 leave 92 ≤ 96 columns. If every shift is skipped, the result is (0, 0,
                // MaxValue), which TrackGlobalMotion treats as no motion.
                if (x1 - x0 <= w / 2 || y1 - y0 <= h / 2) continue;
                long sad = 0;
                int n = 0;
                for (int y = y0; y < y1; y += sampleStride)
                {
                    int rowCur = y * w;
                    int rowPrev = (y - dy) * w - dx;
                    for (int x = x0; x < x1; x += sampleStride)
                    {
                        // Compares cur at (x, y) with prev at (x − dx, y − dy), so a positive dx
                        // means content moved right.
                        sad += Math.Abs(cur[rowCur + x] - prev[rowPrev + x]);
                        ++n;
                    }
                }
                if (n == 0) continue;
                var mean = sad / (double)n;
                // Strict less-than: ties keep the first shift scanned, starting at −radius.
                if (mean < best) { best = mean; bestX = dx; bestY = dy; }
            }
        }
        return (bestX, bestY, best);
    }

    public bool ProcessLatestIfNew()
    {
        // Seq 0 asks the frame source for the newest capture.
        var src = FrameSource?.Invoke(0);
        if (src == null) return false;
        var seq = src.Value.Item2;

        lock (_ingestLock) { if (seq == _lastProcessedSeq) return false; }

        var now = Stopwatch.GetTimestamp();
        lock (_ingestLock)
        {
            // The timestamp is taken before the reuse test, so a reuse also uses up the 32 ms
            // slot.
            if (!SyncEveryFrame && now - _lastProcessTicks < CadenceTicks) return false;
            _lastProcessTicks = now;
        }

        if (CanReuseDepth(seq, now))
        {
            // Marked processed so repeated calls do not test the same capture again.
            lock (_ingestLock) _lastProcessedSeq = seq;
            // In sync-every-frame mode the reused pure map is published under this seq too.
            if (SyncEveryFrame)
            {
                lock (_publishLock)
                    if (_lastPureTex is { } publishedPure)
                    {
                        _publishedDepths.Add((seq, publishedPure));
                        if (_publishedDepths.Count > 8) _publishedDepths.RemoveAt(0);
                    }
            }
            lock (_statsLock) _reuseCount++;
            // Feeding zero motion while reusing lets the duck scale and auto-smoothing ease back.
            // The mean depth is fed its own EMA value, so it holds steady.
            UpdateStats(CurrentMeanDepth, 0);
            return true;
        }

        lock (_ingestLock) _lastInferTicks = now;
        var prepStart = Stopwatch.GetTimestamp();
        // seq may advance to a newer capture here. On failure the reference is dropped so the next
        // check cannot reuse against an input that never ran.
        if (!Downscale(ref seq))
        {
            _hasLumaRef = false;
            return false;
        }
        Vector2D target;
        Vector2D prevAlignDelta;
        lock (_ingestLock)
        {
            _lastProcessedSeq = seq;
            target = ShiftAt(seq);
            // How far content moved between the input of the map now on screen and this input.
            // Example: target 0.20 and last publish 0.17 give 0.03 of the frame.
            prevAlignDelta = target - _shiftAtLastPublish;
            _msPrep += (Stopwatch.GetTimestamp() - prepStart) * 1000.0 / Stopwatch.Frequency;
        }

        // A failed run also drops the reference, for the same reason.
        if (!RunModel(_inputRgba)) { _hasLumaRef = false; return false; }
        var runEnd = Stopwatch.GetTimestamp();
        NormalizeAndSmooth(prevAlignDelta);
        Publish(seq);
        lock (_ingestLock)
        {
            // Updated only after Publish, so CurrentDepthShift measures movement from the map
            // actually on screen.
            _shiftAtLastPublish = target;
            _msPost += (Stopwatch.GetTimestamp() - runEnd) * 1000.0 / Stopwatch.Frequency;
            _msCount++;
        }
        return true;
    }

    /// <summary>GPU downscale of the captured frame to the model input size, then one RGBA
    /// readback into the model-input buffer. <paramref name="seq"/> may advance: the frame
    /// source may hand back a newer frame than asked for.</summary>
    unsafe bool Downscale(ref ulong seq)
    {
        // All context use happens under GraphicsDevice.Lock, since the immediate context is
        // single-threaded.
        lock (GraphicsDevice.Lock)
        {
            var src = FrameSource?.Invoke(seq);
            if (src == null) return false;
            (var srv, seq) = src.Value;
            var ctx = GraphicsDevice.Context;
            // Model-input downscale.
            ctx.CSSetShader(_downscaleCs);
            ctx.CSSetSampler(0, _linearClamp);
            ctx.CSSetShaderResource(0, srv);
            ctx.CSSetUnorderedAccessView(0, _scaledUav);
            ctx.Dispatch((uint)((_inputWidth + 15) / 16), (uint)((_inputHeight + 15) / 16), 1);
            ctx.CSSetShaderResource(0, null!);
            ctx.CSSetUnorderedAccessView(0, null!);

            ctx.CopyResource(_scaledStaging, _scaled);
            var mapped = ctx.Map(_scaledStaging, 0, MapMode.Read);
            fixed (byte* dst = _inputRgba)
            {
                var mappedBytes = (byte*)mapped.DataPointer;
                int rowBytes = _inputWidth * 4;
                for (int y = 0; y < _inputHeight; ++y)
                    Buffer.MemoryCopy(mappedBytes + y * (long)mapped.RowPitch, dst + y * rowBytes, rowBytes, rowBytes);
            }
            ctx.Unmap(_scaledStaging, 0);
        }

        // Copied under _publishLock because SnapshotInput clones under the same lock.
        if (DebugKeepMap)
        {
            lock (_publishLock)
            {
                _debugInput ??= new byte[_inputRgba.Length];
                Buffer.BlockCopy(_inputRgba, 0, _debugInput, 0, _inputRgba.Length);
            }
        }
        return true;
    }

    bool RunModel(byte[] rgba)
    {
        var t0 = Stopwatch.GetTimestamp();
        int npx = _inputWidth * _inputHeight;
        // Normalize + planar (CHW) build.
        for (int i = 0; i < npx; ++i)
        {
            int o = i * 4;
            _tensor[i] = (rgba[o + 0] / 255f - 0.485f) / 0.229f;
            _tensor[npx + i] = (rgba[o + 1] / 255f - 0.456f) / 0.224f;
            _tensor[2 * npx + i] = (rgba[o + 2] / 255f - 0.406f) / 0.225f;
        }
        var t1 = Stopwatch.GetTimestamp();

        try
        {
            var input = new DenseTensor<float>(_tensor, new[] { 1, 3, _inputHeight, _inputWidth });
            using var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) });
            var output = results.First().AsTensor<float>();
            // Output is [1, H, W]; copy the last HxW plane into the work buffer.
            var dims = output.Dimensions;
            // The last two dims are read as H and W, so [1, H, W] and [1, 1, H, W] outputs both
            // fit. There is no resize, so any other size fails the run.
            int h = dims[^2], w = dims[^1];
            if (w != _inputWidth || h != _inputHeight) return false;
            if (output is DenseTensor<float> dense)
                dense.Buffer.Span.Slice(0, w * h).CopyTo(_work);
            else
                for (int i = 0; i < w * h; ++i) _work[i] = output.GetValue(i);
            var t2 = Stopwatch.GetTimestamp();
            lock (_ingestLock)
            {
                _msPrep += (t1 - t0) * 1000.0 / Stopwatch.Frequency;
                _msInfer += (t2 - t1) * 1000.0 / Stopwatch.Frequency;
                _inferCount++;
            }
            return true;
        }
        catch
        {
            // Any inference exception counts as a failed run, and no stage timing is added.
            return false;
        }
    }

    void NormalizeAndSmooth(Vector2D prevAlignDelta)
    {
        int n = _work.Length;
        // Values at or below 0.001 all map to 1000, which also keeps zero and negative outputs
        // from dividing.
        if (ReciprocalOutput)
            for (int i = 0; i < n; ++i) _work[i] = 1f / Math.Max(_work[i], 0.001f);

        float curMin = float.MaxValue, curMax = float.MinValue;
        // The range ignores a border of up to 8 px (a quarter of the side on tiny inputs). Border
        // pixels are still normalised and clamped below.
        int border = Math.Min(8, Math.Min(_inputWidth / 4, _inputHeight / 4));
        for (int y = border; y < _inputHeight - border; ++y)
        {
            int rowBase = y * _inputWidth;
            for (int x = border; x < _inputWidth - border; ++x)
            {
                float v = _work[rowBase + x];
                if (v < curMin) curMin = v;
                if (v > curMax) curMax = v;
            }
        }

        // Scene-cut reset, deferred from the reuse test: the first compute frame
        // of a new scene normalises without the carried-over EMA and without
        // blending the old scene's map.
        if (_pendingCut)
        {
            // Consumed here, on the first run after the cut was flagged.
            _pendingCut = false;
            _emaInitialized = false;
            _prev = null;            // the smoothing compare must not blend the old scene either
            lock (_statsLock) { _meanDepthInitialized = false; _cutCount++; }
        }

        if (_emaInitialized)
        {
            // The range follows the current map at 10 % per run. Example: an EMA max of 1.0 and a
            // current max of 2.0 give 1.1.
            _emaMin += (curMin - _emaMin) * 0.1f;
            _emaMax += (curMax - _emaMax) * 0.1f;
        }
        else
        {
            _emaMin = curMin;
            _emaMax = curMax;
            _emaInitialized = true;
        }

        float add = -_emaMin;
        float scale = 1f / Math.Max(_emaMax - _emaMin, 0.0001f);
        float sum = 0f;
        for (int i = 0; i < n; ++i)
        {
            // Example: with EMA range 0.2–0.7, a value of 0.45 becomes 0.5. Values outside the EMA
            // range clamp to 0 or 1.
            float clampedDepth = Math.Clamp((_work[i] + add) * scale, 0f, 1f);
            _work[i] = clampedDepth;
            sum += clampedDepth;
        }
        float meanDepth = sum / n;

        // _pure keeps the normalised map before temporal blending; sync mode publishes that.
        System.Array.Copy(_work, _pure, n);

        var prev = _prev;
        if (prev != null && prev.Length == n)
        {
            // Aligns the previous map to this input before comparing. The shift is a fraction of
            // the frame converted to pixels, and sub-half-pixel shifts round to 0. Example: 0.03 ×
            // 518 = 15.54, so 16 px.
            int dx = (int)Math.Round(prevAlignDelta.X * _inputWidth);
            int dy = (int)Math.Round(prevAlignDelta.Y * _inputHeight);
            if (dx != 0 || dy != 0)
            {
                Translate(prev, dx, dy, _alignScratch);
                // Translate cannot run in place (it reads rows it would already have written),
                // hence the scratch buffer.
                Array.Copy(_alignScratch, prev, n);
            }

            float motionSum = 0f;
            for (int i = 0; i < n; ++i)
            {
                float d = _work[i] - prev[i];
                _blendDelta[i] = d;
                motionSum += Math.Abs(d);
            }
            float motion = motionSum / n;
            float weight = UpdateStats(meanDepth, motion);
            if (weight < 1f)
            {
                // Per-pixel alpha starts at weight for no change and reaches 1 once |Δ| is 0.05 or
                // more. Example: weight 0.5 and Δ 0.02 give alpha 0.5 + 0.02 × 10 = 0.7. Large
                // depth changes follow the new frame at once while small differences are blended.
                float kSens = (1f - weight) / 0.05f;
                for (int i = 0; i < n; ++i)
                {
                    float alpha = Math.Clamp(weight + Math.Abs(_blendDelta[i]) * kSens, weight, 1f);
                    _work[i] = prev[i] + alpha * _blendDelta[i];
                }
            }
            Array.Copy(_work, prev, n);
        }
        else
        {
            // First run, or the first after a reset or cut: nothing to blend, so this is the only
            // place the map buffer is allocated.
            UpdateStats(meanDepth, 0f);
            _prev = (float[])_work.Clone();
        }
    }

    float _motionEma = 0f;
    float _autoSmoothingNow = 0f;
    /// <summary>Whole-frame soft duck: once motion has stayed above 0.01 for ≥ 4 runs,
    /// MotionDepthScale eases down (to 0.35 at full motion) and eases back up afterwards;
    /// two consecutive low-motion runs reset the run count.</summary>
    int _motionRun;
    int _motionLowRun;

    /// <summary>Updates the running stats and returns the new-frame blend weight in [0.05, 1].</summary>
    float UpdateStats(float meanDepth, float motion)
    {
        lock (_statsLock)
        {
            _meanDepthEma = _meanDepthInitialized
                ? _meanDepthEma + (meanDepth - _meanDepthEma) * 0.06f
                : meanDepth;
            _meanDepthInitialized = true;

            // Peak hold: a rise is taken at once, and a fall decays 12 % per run.
            _motionEma = motion > _motionEma
                ? motion
                : _motionEma + (motion - _motionEma) * 0.12f;

            if (motion > 0.01f)
            {
                _motionRun++;
                _motionLowRun = 0;
            }
            else
            {
                _motionLowRun++;
                if (_motionLowRun >= 2) _motionRun = 0;
            }
            var duckInput = _motionRun >= 4 ? motion : 0f;
            _duckMotionEma = duckInput > _duckMotionEma
                ? duckInput
                : _duckMotionEma + (duckInput - _duckMotionEma) * 0.12f;
            // The duck ramps from 0 at motion 0.01 to full at 0.04, and the scale from 1 down to
            // 0.35. Example: an EMA of 0.025 gives t = 0.5 and a scale of 0.675.
            var duckT = Math.Clamp((_duckMotionEma - 0.01f) / 0.03f, 0f, 1f);
            var targetScale = 1f - 0.65f * duckT;
            // Eases down at 20 % per run but recovers at only 4 %, so the duck drops faster than
            // it returns.
            if (targetScale < _motionDepthScaleNow)
                _motionDepthScaleNow += (targetScale - _motionDepthScaleNow) * 0.2f;
            else
                _motionDepthScaleNow += (targetScale - _motionDepthScaleNow) * 0.04f;
            if (_motionDepthScaleNow < _duckMinSinceRead) _duckMinSinceRead = _motionDepthScaleNow;

            if (!AutoSmoothing)
            {
                _autoSmoothingNow = 0f;
                // A weight of 1 means no temporal blending; 0.05 is the floor.
                return Math.Clamp(NewFrameWeight, 0.05f, 1f);
            }

            // Auto-smoothing is 0.65 at motion EMA 0.004 or below and 0 at 0.03 or above. Example:
            // 0.017 gives t = 0.5, smoothing 0.325 and weight 0.675.
            var t = Math.Clamp((_motionEma - 0.004f) / 0.026f, 0f, 1f);
            var autoSmoothing = 0.65f * (1f - t);
            _autoSmoothingNow = autoSmoothing;
            return Math.Clamp(1f - autoSmoothing, 0.05f, 1f);
        }
    }

    /// <summary>Global-motion map translation — shifting content right leaves values[src-dx] in each
    /// cell, shifting left leaves values[src+dx]; off-map cells clamp to the near edge. Writes into
    /// `outMap` so callers control buffer ownership.</summary>
    void Translate(float[] map, int dx, int dy, float[] outMap)
    {
        int w = _inputWidth, h = _inputHeight;
        for (int y = 0; y < h; ++y)
        {
            // Rows shifted in from beyond the map repeat the nearest edge row.
            int sy = Math.Clamp(y - dy, 0, h - 1);
            int srcRow = sy * w;
            int dstRow = y * w;
            if (dx >= 0)
            {
                // Shifting right fills the left edge with the row's first value. Example: w = 5,
                // dx = 2 turns [a b c d e] into [a a a b c]. With |dx| ≥ w the whole row becomes
                // the edge value.
                int fill = Math.Min(dx, w);
                for (int x = 0; x < fill; ++x) outMap[dstRow + x] = map[srcRow];
                if (w > dx) Array.Copy(map, srcRow, outMap, dstRow + dx, w - dx);
            }
            else
            {
                // Shifting left: dx = −2 turns [a b c d e] into [c d e e e].
                int fill = Math.Min(-dx, w);
                if (w > fill) Array.Copy(map, srcRow + fill, outMap, dstRow, w - fill);
                for (int x = w - fill; x < w; ++x) outMap[dstRow + x] = map[srcRow + w - 1];
            }
        }
    }

    void ApplyDepthAdjust(float[] map)
    {
        int iterations = Math.Clamp(EdgeRefinementIterations, 0, 10);
        for (int i = 0; i < iterations; ++i) EdgeRefinementPass(map);

        float fg = Math.Clamp(ForegroundEmphasis, -3f, 3f);
        if (Math.Abs(fg) < .001f) return;

        var lut = FgLut(fg);
        for (int i = 0; i < map.Length; ++i)
        {
            // Lookup with linear interpolation between entries. A value of 1 or more lands on
            // lut[1024], the extra entry that lets index + 1 stay in range.
            float v = Math.Clamp(map[i], 0f, 1f) * 1024f;
            int index = (int)v;
            map[i] = index >= 1024 ? lut[1024] : lut[index] + (lut[index + 1] - lut[index]) * (v - index);
        }
    }

    float[] FgLut(float fg)
    {
        // Only one LUT is kept; a change in emphasis beyond 1e-4 rebuilds it.
        if (_fgLut != null && Math.Abs(fg - _fgLutScale) < .0001f) return _fgLut;
        var lut = new float[FgLutSize];
        // A fractional emphasis blends the two neighbouring integer curves. Example: 1.4 is 60 %
        // level 1 plus 40 % level 2; 0.5 blends the identity with level 1.
        float level = float.Abs(fg);
        int lo = (int)MathF.Floor(level);
        int hi = (int)MathF.Ceiling(level);
        float mix = level - lo;
        int sign = fg > 0f ? 1 : -1;
        for (int i = 0; i < FgLutSize; ++i)
        {
            float x = i / 1024f;
            float a = FgMapLevel(sign * lo, x);
            lut[i] = mix <= 0f ? a : a + (FgMapLevel(sign * hi, x) - a) * mix;
        }
        _fgLut = lut;
        _fgLutScale = fg;
        return lut;
    }

    static float FgMapLevel(int level, float x) => level switch
    {
        1 => Softplus01(x, .343f, 12f), 2 => Softplus01(x, .515f, 12f), 3 => Softplus01(x, .687f, 12f),
        -1 => InvSoftplus01(x, -.002102f, 7.8788f), -2 => InvSoftplus01(x, -.0003f, 6.2626f), -3 => InvSoftplus01(x, -.0001f, 3.4343f),
        _ => x
    };

    static float Softplus01(float x, float bias, float scale)
    {
        // Softplus shifted and scaled so 0 maps to 0 and 1 maps to 1.
        double lo = Math.Log(1 + Math.Exp(-bias * scale)), hi = Math.Log(1 + Math.Exp((1 - bias) * scale));
        return (float)((Math.Log(1 + Math.Exp((x - bias) * scale)) - lo) / (hi - lo));
    }

    static float InvSoftplus01(float x, float bias, float scale)
    {
        // Inverse of the same shape. The 1e-6 floors keep the log finite where exp(...) − 1 would
        // be zero or negative.
        double lo = Math.Log(Math.Max(Math.Exp(-bias * scale) - 1, 1e-6));
        double hi = Math.Log(Math.Max(Math.Exp((1 - bias) * scale) - 1, 1e-6));
        return (float)((Math.Log(Math.Max(Math.Exp((x - bias) * scale) - 1, 1e-6)) - lo) / (hi - lo));
    }

    static void ParallelRows(int h, Action<int> body)
    {
        // 32-row chunks; e.g. h = 518 gives 17 chunks. body must not write outside row y.
        var chunks = (h + 31) / 32;
        Parallel.For(0, chunks, chunk =>
        {
            int y0 = chunk * 32;
            for (int y = y0, e = Math.Min(h, y0 + 32); y < e; ++y) body(y);
        });
    }

    float[]? _edgeWeight, _edgeBlur;

    void EdgeRefinementPass(float[] map)
    {
        int w = _inputWidth, h = _inputHeight, n = w * h;
        // Allocated once on first use and reused by every pass.
        var wgt = _edgeWeight ??= new float[n];
        var blur = _edgeBlur ??= new float[n];
        // Each row job writes only its own row of wgt, as ParallelRows requires.
        ParallelRows(h, y =>
        {
            int y0 = Math.Max(y - 1, 0), y1 = Math.Min(y + 1, h - 1), row = y * w;
            for (int xx = 0; xx < w; ++xx)
            {
                int x0 = Math.Max(xx - 1, 0), x1 = Math.Min(xx + 1, w - 1);
                float mn = float.MaxValue, mx = float.MinValue;
                for (int yy = y0; yy <= y1; ++yy)
                {
                    int rowStart = yy * w;
                    for (int t = x0; t <= x1; ++t)
                    {
                        float v = map[rowStart + t]; if (v < mn) mn = v; if (v > mx) mx = v;
                    }
                }
                wgt[row + xx] = mx - mn;
            }
        });
        // Edge strength is z-scored, clamped to ±3, then rescaled to a [0, 1] mix. On a flat map
        // every z is 0, so the mix is 0 and the map is unchanged.
        double sum = 0, sq = 0;
        for (int i = 0; i < n; ++i) { sum += wgt[i]; sq += wgt[i] * (double)wgt[i]; }
        float mean = (float)(sum / n);
        float std = (float)Math.Sqrt(Math.Max(sq / n - mean * (double)mean, 0));
        float invStd = 1f / (std + 1e-6f);
        float wMin = float.MaxValue, wMax = float.MinValue;
        for (int i = 0; i < n; ++i)
        {
            float ww = Math.Clamp((wgt[i] - mean) * invStd, -3f, 3f);
            wgt[i] = ww; if (ww < wMin) wMin = ww; if (ww > wMax) wMax = ww;
        }
        float wScale = 1f / (wMax - wMin + 1e-6f);
        ParallelRows(h, y =>
        {
            int rowU = Math.Max(y - 1, 0) * w, row = y * w, rowD = Math.Min(y + 1, h - 1) * w;
            for (int xx = 0; xx < w; ++xx)
            {
                int l = Math.Max(xx - 1, 0), r = Math.Min(xx + 1, w - 1);
                // The 3×3 weights sum to 4·21 + 4·31 + 48 = 256.
                blur[row + xx] = (21 * map[rowU + l] + 31 * map[rowU + xx] + 21 * map[rowU + r]
                                + 31 * map[row + l] + 48 * map[row + xx] + 31 * map[row + r]
                                + 21 * map[rowD + l] + 31 * map[rowD + xx] + 21 * map[rowD + r]) * (1f / 256f);
            }
        });
        // map is written in place here. That works because this pass reads only blur and wgt, never
        // map.
        ParallelRows(h, y =>
        {
            int y0 = Math.Max(y - 1, 0), y1 = Math.Min(y + 1, h - 1), row = y * w;
            for (int xx = 0; xx < w; ++xx)
            {
                int x0 = Math.Max(xx - 1, 0), x1 = Math.Min(xx + 1, w - 1);
                float mx = float.MinValue;
                for (int yy = y0; yy <= y1; ++yy)
                {
                    int rowStart = yy * w;
                    for (int t = x0; t <= x1; ++t) { float v = blur[rowStart + t]; if (v > mx) mx = v; }
                }
                int i = row + xx; float mix = (wgt[i] - wMin) * wScale;
                map[i] = map[i] * (1f - mix) + mx * mix;
            }
        });
    }

    void Publish(ulong seq)
    {
        if (!SyncEveryFrame)
        {
            ApplyDepthAdjust(_work);
            var live = WriteTexture(_work);
            lock (_publishLock)
            {
                _latestTexture = live;
                // Clears the pure texture so reuse in sync mode waits for a fresh sync-mode run.
                _lastPureTex = null;
                if (DebugKeepMap) { _debugMap ??= new float[_work.Length]; Array.Copy(_work, _debugMap, _work.Length); }
            }
            return;
        }

        // The adjustment works on a copy so _pure is not altered.
        Array.Copy(_pure, _pureUpload, _pure.Length);
        ApplyDepthAdjust(_pureUpload);
        ApplyDepthAdjust(_work);
        var liveTex = WriteTexture(_work);
        var pureTex = WriteTexture(_pureUpload);
        lock (_publishLock)
        {
            _latestTexture = liveTex;
            _lastPureTex = pureTex;
            // The ring may have come back round to textures that are still listed under older
            // seqs. Dropping those entries first keeps any entry from pointing at content that
            // belongs to a different capture.
            _publishedDepths.RemoveAll(d => ReferenceEquals(d.Tex, pureTex) || ReferenceEquals(d.Tex, liveTex));
            _publishedDepths.Add((seq, pureTex));
            if (_publishedDepths.Count > 8) _publishedDepths.RemoveAt(0);
            if (DebugKeepMap) { _debugMap ??= new float[_work.Length]; Array.Copy(_work, _debugMap, _work.Length); }
        }
    }

    unsafe DepthTexture WriteTexture(float[] values)
    {
        var t = _textures[_nextTextureIndex];
        _nextTextureIndex = (_nextTextureIndex + 1) % _textures.Length;
        lock (GraphicsDevice.Lock)
        {
            var ctx = GraphicsDevice.Context;
            // WriteDiscard hands back fresh memory, so pending GPU reads of this texture's old
            // contents do not block the write.
            var mapped = ctx.Map(t.Texture, 0, MapMode.WriteDiscard, MapFlags.None);
            fixed (float* srcPtr = values)
            {
                var src = (byte*)srcPtr;
                var dst = (byte*)mapped.DataPointer;
                int rowBytes = _inputWidth * sizeof(float);
                // RowPitch may exceed the packed row size, so rows are copied one at a time.
                for (int y = 0; y < _inputHeight; ++y)
                    Buffer.MemoryCopy(src + y * rowBytes, dst + y * (long)mapped.RowPitch, rowBytes, rowBytes);
            }
            ctx.Unmap(t.Texture, 0);
        }
        // Bumped after Unmap so holders of this DepthTexture can tell it was rewritten.
        Interlocked.Increment(ref t.Generation);
        return t;
    }

    public float[]? SnapshotDepth(out int w, out int h)
    {
        w = _inputWidth;
        h = _inputHeight;
        lock (_publishLock)
        {
            // Stays null unless DebugKeepMap was on during a publish.
            if (_debugMap == null) return null;
            return (float[])_debugMap.Clone();
        }
    }

    public void Dispose()
    {
        _session.Dispose();
        foreach (var tex in _textures) tex.Dispose();
        _scaledStaging.Dispose();
        _scaledUav.Dispose();
        _scaled.Dispose();
        _lumaStaging.Dispose();
        _lumaUav.Dispose();
        _lumaTex.Dispose();
        _lumaCs.Dispose();
        _linearClamp.Dispose();
        _downscaleCs.Dispose();
    }
}
