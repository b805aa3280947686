using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;

namespace Selrivio.Core;

/// <summary>
/// Converged parallax from the
/// Depth Anything map, detached from the source backbuffer through the
/// powermetrics round: one CopySubresourceRegion blit
/// into the ring replaces the old 4x4 FLIP_DISCARD present storm, and the
/// session's GPU counter falls 2.2 sq+sh → 0.13 sq, frame avg 5.98 → 1.58 ms.
/// Sync/sched unchanged. The FLIP_DISCARD/IFlipModel10 path still runs on mac;
/// it returns on Windows too only if Parsec rings come back.
/// D3D11 instead of Metal: compute/mesh/draw passes issued in submission order
/// get the same hazard tracking Metal's serial encoder gives.
///
/// MovieSync: color frames queue per-frame; the warp picks
/// the frame whose sequence matches the resolved depth — pipelined there, the
/// same pair the CPU waiter loop paired before rendering.
/// </summary>
public sealed class StereoRenderer : IDisposable
{
    public RenderParams Params = RenderParams.Default;

    /// <summary>
    /// Applied to params.Strength at RENDER TIME and never persisted.
    /// MotionDepthScale is state —
    /// clamped [0.2, 1] on both platforms — so scaling the shared Strength
    /// field can leak into saved config and compound across the round trip.
    /// </summary>
    public float MotionDepthScale = 1f;

    /// <summary>
    /// MovieSync's depth lookup, wired by main to the depth service. GUID-style:
    /// the pair is proven by JOB IDENTITY,
    /// never a frame difference. Exact (color,depth) pairing still only comes
    /// from the service; main supplies the fallback pair —
    /// newest color minus movieMaxSeqGap while queued depth is pending (service
    /// DepthLagSeqs = 4 tolerance).
    /// </summary>
    public Func<ulong, (DepthTexture, Vector2)?>? DepthProvider;

    /// <summary>Service's newest received sequence. Main keeps the newest
    /// MovieSync pair warm while render is starved (movie config edits
    /// must not black the screen waiting on a pair
    /// that may never change); sampled right before compute so the working
    /// low-res texture is as fresh as possible.</summary>
    public Func<ulong>? LatestDepthSeq;

    /// <summary>Presented-frame counters: exact (color,depth) pairs vs
    /// fallbacks. With MovieSync the first seconds after the Bribetec service
    /// comes up are fallback-heavy because the service paces at 4 fps while
    /// capture runs at 24 — without that pacing change the sticky lock can't
    /// acquire.</summary>
    public long SyncExactCount;

    public long SyncFallbackCount;

    private ulong _lastShownSeq;

    /// <summary>Renders that presented a color frame not shown by the previous
    /// render (distinct sequence) — the path's own cadence, 0 while starved.
    /// Main uses it to keep driving render under movie sync when the health
    /// target is already met but depth stays starved.</summary>
    public long FreshFrameCount;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;

    /// <summary>
    /// Source→ring copy cap: capture
    /// above the target size would otherwise copy full-res into the ring
    /// (4K×120 fps = 2 GB/s VPU) only for the model and warp to throw away
    /// millions of px. Driven from the network send target. 0 = uncapped.
    /// </summary>
    public volatile int MaxCaptureHeight;

    /// <summary>
    /// Width companion: a
    /// square 3840² source passed the height cap alone but still drove
    /// 4K-class VPU. The cap applies to the source's long edge — aspect is
    /// preserved, nothing square is assumed. 0 = width uncapped.
    /// </summary>
    public volatile int MaxCaptureWidth;

    /// <summary>
    /// Present (OSD) eye size in physical px:
    /// Ingest skips the ring's mip chain while the source stays within 1.25×
    /// oversampled.
    /// </summary>
    public volatile int PresentEyeWidth;

    public volatile int PresentEyeHeight;

    private bool _colorMips = true;

    /// <summary>
    /// Render-side compute dedup:
    /// the 0.55 ms launch floor is CPU submit latency, not GPU execution,
    /// so the smoothing/dilation dispatches run only
    /// when a new (lowDepth, MovieSync) input arrives.
    /// </summary>
    private DepthTexture? _cacheLow;

    private long _cacheGen;

    private bool _cacheMovie;

    // --- shader objects ----------------------------------------------------

    // DXBC comes from ShaderCompile. Used only for the one-shot shader-object
    // creations below; reflection stays off.
    private static byte[] CompileShader(string source, string entry, string profile) =>
        ShaderCompile.Compile(source, entry, profile);

    private readonly ID3D11VertexShader _warpVs;
    private readonly ID3D11PixelShader _warpPs;
    private readonly ID3D11InputLayout _warpLayout;
    private readonly ID3D11VertexShader _blitVs;
    private readonly ID3D11PixelShader _blitPs;

    private readonly ID3D11ComputeShader _smoothCs;
    private readonly ID3D11ComputeShader _dilateCs;
    private readonly ID3D11ComputeShader _voidMaskCs;
    private readonly ID3D11ComputeShader _bridgeCs;
    private readonly ID3D11ComputeShader _jbuCs;

    private readonly ID3D11SamplerState _linearClamp;
    private readonly ID3D11SamplerState _anisoClamp;
    private readonly ID3D11DepthStencilState _depthLess;
    private readonly ID3D11RasterizerState _rasterizer;
    private readonly ID3D11Buffer _vertexBuffer;
    private readonly ID3D11Buffer _indexBuffer;
    private readonly int _indexCount;
    private readonly ID3D11Buffer _warpCb;
    private readonly ID3D11Buffer _jbuCb;

    // --- OSD (alpha-blended quad over each eye) ----

    private readonly ID3D11VertexShader _osdVs;
    private readonly ID3D11PixelShader _osdPs;
    private readonly ID3D11Buffer _osdCb;
    private readonly ID3D11BlendState _osdBlend;
    private readonly ID3D11DepthStencilState _depthOff;

    private readonly object _osdLock = new();
    private ID3D11Texture2D? _osdTex;
    private ID3D11ShaderResourceView? _osdSrv;
    private int _osdW, _osdH;
    private OsdStyle _osdStyle;
    private long _osdShownAt;
    private long _osdGen;

    /// <summary>Rasterizes the text for the given eye height and shows it; nothing when it can't be drawn.</summary>
    public void ShowOsd(string text, OsdStyle style, double? level, int eyeHeight)
    {
        if (OsdRaster.Make(text, style, level, eyeHeight) is { } img) ShowOsd(img, style);
    }

    public unsafe void ShowOsd(OsdImage img, OsdStyle style)
    {
        ID3D11Texture2D tex;
        // Pixels stay pinned only while the immutable texture is created from them. The row pitch
        // assumes tightly packed BGRA, Width × 4 bytes per row.
        fixed (byte* pixels = img.Pixels)
        {
            tex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)img.Width,
                Height = (uint)img.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            }, new[] { new SubresourceData((IntPtr)pixels, (uint)(img.Width * 4)) });
        }
        // Texture and view are created outside both locks; only the swap below holds them.
        var view = _device.CreateShaderResourceView(tex);
        // Lock order is GraphicsDevice.Lock, then _osdLock, the same order Render reaches through
        // DrawOsd. Keep it that way to avoid a deadlock.
        lock (GraphicsDevice.Lock)
        {
            lock (_osdLock)
            {
                // The old overlay is disposed under the device lock, so it is never released while
                // Render is drawing with it.
                _osdSrv?.Dispose(); _osdTex?.Dispose();
                _osdTex = tex; _osdSrv = view;
                _osdW = img.Width; _osdH = img.Height;
                _osdStyle = style;
                _osdShownAt = Stopwatch.GetTimestamp();
                _osdGen++;
            }
        }
    }

    /// <summary>
    /// Same locking and disposal rules as ShowOsd. Bumping the generation changes OsdKey even when
    /// nothing was shown.
    /// </summary>
    public void ClearOsd()
    {
        lock (GraphicsDevice.Lock)
        {
            lock (_osdLock)
            {
                _osdSrv?.Dispose(); _osdTex?.Dispose();
                _osdSrv = null; _osdTex = null;
                _osdShownAt = 0;
                _osdGen++;
            }
        }
    }

    private float OsdAlphaNow()
    {
        lock (_osdLock)
        {
            if (_osdShownAt == 0 || _osdSrv == null) return 0f;
            double elapsed = (Stopwatch.GetTimestamp() - _osdShownAt) / (double)Stopwatch.Frequency;
            var (fi, solid, fo) = OsdStyles.Timing(_osdStyle);
            // Fade-in starts at no less than 0.02, so the first frame after ShowOsd already draws
            // (DrawOsd skips alpha ≤ 0). A zero-length phase fails its < test and is skipped, so
            // there is no division by zero.
            if (elapsed < fi) return (float)Math.Max(0.02, elapsed / fi);
            if (elapsed < fi + solid) return 1f;
            if (elapsed < fi + solid + fo)
                return (float)Math.Max(0.0, 1.0 - (elapsed - fi - solid) / fo);
            // Fade finished: resetting the timestamp makes later calls return 0 at once. The
            // texture stays until the next ShowOsd or ClearOsd.
            _osdShownAt = 0;
            return 0f;
        }
    }

    /// <summary>Changes as the fade alpha steps (64 levels) and on every
    /// show/clear, so headless sessions notice the fade-out without their
    /// own timer loop.</summary>
    public long OsdKey
    {
        get
        {
            float a = OsdAlphaNow();
            long gen; lock (_osdLock) gen = _osdGen;
            // The low 8 bits hold the alpha step 0..64 and the rest the show/clear generation.
            // Example: generation 3 at alpha 0.5 gives (3 << 8) | 32 = 800. Alpha and generation
            // are read under separate lock entries.
            return (gen << 8) | (long)Math.Round(a * 64);
        }
    }

    private void DrawOsd(float halfW, float fullH, bool wide,
        Span<(float eyeSign, float xOffset)> eyes)
    {
        float alpha = OsdAlphaNow();
        if (alpha <= 0) return;
        ID3D11ShaderResourceView? srv; int iw, ih;
        lock (_osdLock) { srv = _osdSrv; iw = _osdW; ih = _osdH; }
        if (srv == null || iw <= 0 || ih <= 0) return;
        // Quad width in NDC of one eye viewport. Wide targets map the bitmap 1:1: a 400 px image
        // in a 960 px eye gives 400/960 × 2 = 0.83 NDC = 400 px. Otherwise the width is half that,
        // 200 px, so the bitmap is squeezed to half width inside the eye.
        float px = wide ? (iw / halfW) * 2 : (iw / halfW);
        // Height always maps 1:1. The quad's bottom sits at NDC -0.8, 10% of the height above the
        // bottom edge, and the quad is centred horizontally.
        float py = (ih / fullH) * 2;
        var u = new OsdUniforms { Left = -px / 2, Right = px / 2,
            Bottom = -0.8f, Top = -0.8f + py, Alpha = alpha };
        _ctx.UpdateSubresource(u, _osdCb);
        // Depth test is off so the overlay is never hidden by the warped mesh. The LESS state is
        // restored at the end for the next Render.
        _ctx.OMSetDepthStencilState(_depthOff);
        // Premultiplied blend, One / InverseSourceAlpha. The pixel shader scales all four channels
        // by the fade alpha, so the bitmap must hold premultiplied BGRA for the fade to stay
        // correct.
        _ctx.OMSetBlendState(_osdBlend, new Color4(0, 0, 0, 0));
        _ctx.IASetInputLayout(null);
        _ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleStrip);
        _ctx.VSSetShader(_osdVs);
        _ctx.VSSetConstantBuffer(0, _osdCb);
        _ctx.PSSetShader(_osdPs);
        _ctx.PSSetConstantBuffer(0, _osdCb);
        _ctx.PSSetShaderResource(0, srv);
        _ctx.PSSetSampler(0, _linearClamp);
        foreach (var (_, xOffset) in eyes)
        {
            _ctx.RSSetViewport(new Viewport(xOffset, 0, halfW, fullH, 0, 1));
            _ctx.Draw(4, 0);
        }
        // Unbinds the overlay view so ShowOsd or ClearOsd can dispose it while it is not bound in
        // the pipeline.
        _ctx.PSSetShaderResource(0, null);
        _ctx.OMSetBlendState(null, new Color4(0, 0, 0, 0));
        _ctx.OMSetDepthStencilState(_depthLess);
    }

    /// <summary>Ring texture size, 0 until the first frame was ingested.</summary>
    public int RingWidth => _colorW;

    public int RingHeight => _colorH;

    /// <summary>Sequence of the newest color frame in the ring, 0 while
    /// starved — the "decoded" metric, not what Render actually presents.</summary>
    public ulong NewestSeq
    {
        // Newest means the most recently ingested slot, not the largest sequence.
        get { lock (_colorLock) return _latestSlot >= 0 ? _colorRingSeqs[_latestSlot] : 0UL; }
    }

    /// <summary>
    /// Color SRV + sequence of the frame Render would warp right now given
    /// the same MovieSync preference — consumers must match depth by this
    /// sequence, not pair newest-depth with newest-color across the GPU/CPU
    /// queue lag (off by one frame, fails the A/B wobble and mis-fades parity
    /// checks).
    /// </summary>
    public (ID3D11ShaderResourceView srv, ulong seq)? ColorFrame(ulong preferSeq)
    {
        lock (_colorLock)
        {
            // preferSeq 0 means "newest". It is not looked up, because cleared slots also hold 0.
            // An unknown sequence falls back to the newest slot.
            int s = preferSeq != 0 ? Array.IndexOf(_colorRingSeqs, preferSeq) : -1;
            if (s < 0) s = _latestSlot;
            if (s < 0) return null;
            var srv = _colorRingSrvs[s];
            return srv == null ? null : (srv, _colorRingSeqs[s]);
        }
    }

    /// <summary>
    /// Shaders, states and buffers are created once here. The ring, intermediates and warp depth
    /// are created on first use.
    /// </summary>
    public StereoRenderer()
    {
        GraphicsDevice.EnsureInitialized();
        _device = GraphicsDevice.Device;
        _ctx = GraphicsDevice.Context;

        // --- warp VS/PS ----------------------------------------------------
        const string warpHlsl = @"
cbuffer WarpUniforms : register(b0)
{
    float eyeSign;
    float strength;     // max disparity, fraction of image width
    float convergence;  // depth at zero parallax
    float invert;
    float edgeBand;     // disparity falloff band at the frame border
    float depthTexel;   // 1 / depth texture width
    float fitX;         // aspect-fit NDC scale (pillar/letterbox)
    float fitY;
};

Texture2D<float> depthTex : register(t0);
SamplerState linearClamp : register(s0);

struct VOut
{
    float4 pos : SV_Position;
    float2 uv : TEXCOORD0;
};

VOut warpVertex(float2 ndc : POSITION)
{
    float2 uv = float2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
    // NO freeze band at the top (every treatment tried on macOS backfired);
    // bottom keeps its historical 2% clamp.
    float2 duv = float2(uv.x, min(uv.y, 0.98));
    // One-sided background bias: 3 taps toward the eye's shift direction so
    // the disocclusion stretch smears background, not the subject's edge.
    float d = 0.0;
    [unroll]
    for (int k = 0; k <= 2; ++k)
    {
        float off = float(k) * depthTexel * eyeSign;
        float2 sp = clamp(duv + float2(off, 0.0), 0.0, 1.0);
        float t = depthTex.SampleLevel(linearClamp, sp, 0);
        t = lerp(t, 1.0 - t, invert);
        d = max(d, t);
    }
    // Disparity fades to zero at the LEFT/RIGHT borders only - top/bottom
    // fades create per-eye shear (proven on macOS).
    float distEdge = min(uv.x, 1.0 - uv.x);
    float fade = smoothstep(0.0, edgeBand, distEdge);
    float disparity = (d - convergence) * strength * fade;
    VOut o;
    // z = inverted depth + LESS depth test: where the warp folds the mesh
    // over itself the NEAR surface must win in both eyes.
    o.pos = float4((ndc.x + eyeSign * disparity * 2.0) * fitX,
                   ndc.y * fitY,
                   clamp(1.0 - d, 0.001, 0.999), 1.0);
    o.uv = uv;
    return o;
}

Texture2D<float4> colorTex : register(t0);
SamplerState colorSampler : register(s0); // anisotropic 8, mip linear

float4 warpFragment(VOut i) : SV_Target
{
    return colorTex.Sample(colorSampler, i.uv);
}
";

        var warpVsBytes = CompileShader(warpHlsl, "warpVertex", "vs_5_0");
        var warpPsBytes = CompileShader(warpHlsl, "warpFragment", "ps_5_0");
        _warpVs = _device.CreateVertexShader(warpVsBytes);
        _warpPs = _device.CreatePixelShader(warpPsBytes);

        // --- blit VS/PS (ring-copy path) --
        // Full-screen triangle sampling the source with a render filter —
        // collapses to CopySubresourceRegion at 1:1; otherwise this pass IS
        // the downscale (linear average), replacing the 4-tap compute round
        // trip (WGC sources lack UNORDERED_ACCESS, so CS needs an extra copy).
        const string blitHlsl = @"
Texture2D<float4> src : register(t0);
SamplerState linearClamp : register(s0);

struct VOut
{
    float4 pos : SV_Position;
    float2 uv : TEXCOORD0;
};

VOut blitVertex(uint vid : SV_VertexID)
{
    VOut o;
    float2 uv = float2((vid << 1) & 2, vid & 2);
    o.pos = float4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, 0, 1);
    o.uv = uv;
    return o;
}

float4 blitPixel(VOut i) : SV_Target
{
    return src.Sample(linearClamp, i.uv);
}
";
        _blitVs = _device.CreateVertexShader(CompileShader(
            blitHlsl, "blitVertex", "vs_5_0"));
        _blitPs = _device.CreatePixelShader(CompileShader(
            blitHlsl, "blitPixel", "ps_5_0"));

        _warpLayout = _device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
        }, warpVsBytes);

        // --- compute shaders --------
        const string computeHlsl = @"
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
        _smoothCs = _device.CreateComputeShader(CompileShader(
            computeHlsl, "smoothDepth", "cs_5_0"));
        _dilateCs = _device.CreateComputeShader(CompileShader(
            computeHlsl, "dilateDepth", "cs_5_0"));
        _voidMaskCs = _device.CreateComputeShader(CompileShader(
            computeHlsl, "voidMask", "cs_5_0"));
        _bridgeCs = _device.CreateComputeShader(CompileShader(
            computeHlsl, "bridgeVoid", "cs_5_0"));
        _jbuCs = _device.CreateComputeShader(CompileShader(
            computeHlsl, "jbuUpsample", "cs_5_0"));

        _linearClamp = _device.CreateSamplerState(new SamplerDescription(
            Filter.MinMagMipLinear, TextureAddressMode.Clamp,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));
        _anisoClamp = _device.CreateSamplerState(new SamplerDescription(
            Filter.Anisotropic, TextureAddressMode.Clamp,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 8, ComparisonFunction.Never, float.MinValue, float.MaxValue));
        // NO biased depth-buffer tricks (dead on macOS, backfired integrated):
        // steering is the pixel SHADER's job.
        _depthLess = _device.CreateDepthStencilState(new DepthStencilDescription(
            true, DepthWriteMask.All, ComparisonFunction.Less));

        // --- OSD quad ----------------------------
        const string osdHlsl = @"
cbuffer OsdUniforms : register(b0)
{
    float4 rect;   // left, top, right, bottom in NDC
    float alpha;   // fade alpha (multiplies the premultiplied texel)
    float3 _pad;
};

Texture2D<float4> osdTex : register(t0);
SamplerState linearClamp : register(s0);

struct VOut
{
    float4 pos : SV_Position;
    float2 uv : TEXCOORD0;
};

VOut osdVertex(uint vid : SV_VertexID)
{
    // Strip order TL, TR, BL, BR.
    float2 uv = float2(vid & 1, (vid >> 1) & 1);
    VOut o;
    o.pos = float4(lerp(rect.x, rect.z, uv.x), lerp(rect.y, rect.w, uv.y), 0.0, 1.0);
    o.uv = uv;
    return o;
}

float4 osdPixel(VOut i) : SV_Target
{
    return osdTex.Sample(linearClamp, i.uv) * alpha;
}
";
        _osdVs = _device.CreateVertexShader(CompileShader(osdHlsl, "osdVertex", "vs_5_0"));
        _osdPs = _device.CreatePixelShader(CompileShader(osdHlsl, "osdPixel", "ps_5_0"));
        // Constant buffer sizes must be multiples of 16 bytes: OsdUniforms and WarpUniforms are
        // 32, JbuUniforms 16. Field order must match the HLSL cbuffer layout; OsdUniforms' Left,
        // Top, Right, Bottom are rect.x, y, z, w.
        _osdCb = _device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<OsdUniforms>(),
            BindFlags.ConstantBuffer, ResourceUsage.Default));
        _depthOff = _device.CreateDepthStencilState(new DepthStencilDescription(
            false, DepthWriteMask.Zero, ComparisonFunction.Always));
        var osdBlend = new BlendDescription();
        osdBlend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One, DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _osdBlend = _device.CreateBlendState(osdBlend);

        // --- mesh: 1024x576 grid, pitch 1025 --------------------------------
        _rasterizer = _device.CreateRasterizerState(new RasterizerDescription(
            CullMode.None, FillMode.Solid));
        // 1025x577 vertices for a 1024x576 cell grid, two floats each, matching the 8-byte stride
        // at IASetVertexBuffer. Row y = 0 is NDC -1, the bottom.
        var vertices = new float[1025 * 577 * 2];
        int v = 0;
        for (int y = 0; y <= 576; y++)
            for (int x = 0; x <= 1024; x++)
            {
                vertices[v++] = x / 1024f * 2 - 1;
                vertices[v++] = y / 576f * 2 - 1;
            }
        // 1024 × 576 × 6 = 3,538,944 indices, beyond 16-bit range, which is why the index buffer
        // uses R32_UInt.
        var indices = new uint[1024 * 576 * 6];
        uint pitch = 1025;
        int i = 0;
        for (uint y = 0; y < 576; y++)
            for (uint x = 0; x < 1024; x++)
            {
                // Two triangles per cell. Their winding does not matter because culling is off,
                // and the warp may flip triangles where the mesh folds.
                uint tl = y * pitch + x;
                indices[i++] = tl;
                indices[i++] = tl + 1;
                indices[i++] = tl + pitch;
                indices[i++] = tl + 1;
                indices[i++] = tl + pitch + 1;
                indices[i++] = tl + pitch;
            }
        _indexCount = indices.Length;

        unsafe
        {
            fixed (float* p = vertices)
                _vertexBuffer = _device.CreateBuffer(new BufferDescription(
                    (uint)(vertices.Length * 4), BindFlags.VertexBuffer,
                    ResourceUsage.Immutable),
                    new SubresourceData((IntPtr)p, 0, 0));
            fixed (uint* p = indices)
                _indexBuffer = _device.CreateBuffer(new BufferDescription(
                    (uint)(indices.Length * 4), BindFlags.IndexBuffer,
                    ResourceUsage.Immutable),
                    new SubresourceData((IntPtr)p, 0, 0));
        }

        _warpCb = _device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<WarpUniforms>(),
            BindFlags.ConstantBuffer, ResourceUsage.Default));
        _jbuCb = _device.CreateBuffer(new BufferDescription(
            (uint)Marshal.SizeOf<JbuUniforms>(),
            BindFlags.ConstantBuffer, ResourceUsage.Default));

        // 1x1 flat depth at 0.55 until compute frames exist.
        float[] flat = { 0.55f };
        unsafe
        {
            fixed (float* p = flat)
                _flatDepth = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = 1, Height = 1, MipLevels = 1, ArraySize = 1,
                    Format = Format.R32_Float,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
                }, new[] { new SubresourceData((IntPtr)p, 4) });
        }
        _flatDepthSrv = _device.CreateShaderResourceView(_flatDepth);
    }

    public void ResetForNewSession()
    {
        // Sequences are cleared but textures kept, so the ring reads as empty until the next
        // Ingest.
        lock (_colorLock) { Array.Clear(_colorRingSeqs); _latestSlot = -1; }
        _lastShownSeq = 0;
        Interlocked.Exchange(ref FreshFrameCount, 0);
        _cacheLow = null;
        ClearOsd();
    }

    // --- ring ingestion ("detached from source backbuffer") -------------
    //
    // Old path allocated a SRV over every captured backbuffer and drew it
    // into EVERY eye while on screen. Now one CopySubresourceRegion per source frame snapshots
    // it into the caller's ring and the sequence is queued for MovieSync
    // matching — matching SC stream present counts (~⅓ of ~190 polls/s)
    // to the ring demand; over-buffering here
    // showed up as per-session miss-rate offsets (same box, same build).
    // The renderer keeps no SRV or reference to the source.

    private readonly object _colorLock = new();
    private readonly ID3D11Texture2D?[] _colorRing = new ID3D11Texture2D?[8];
    private readonly ID3D11ShaderResourceView?[] _colorRingSrvs = new ID3D11ShaderResourceView?[8];
    private readonly ID3D11RenderTargetView?[] _colorRingRtvs = new ID3D11RenderTargetView?[8];
    private readonly ulong[] _colorRingSeqs = new ulong[8];
    private int _colorRingIndex;
    private int _latestSlot = -1;
    private int _colorW;
    private int _colorH;

    public void Ingest(ID3D11Texture2D src, int w, int h, ulong seq)
    {
        // Capture cap: square apertures ((216,0,3600,3600),
        // common on 4K panels) passed the old height cap alone and copied
        // full-res — 0.181 ms of unnecessary VPU.
        int outW = w, outH = h;
        // The volatile caps are read once, so both axes use the same snapshot.
        int capH = MaxCaptureHeight, capW = MaxCaptureWidth;
        double scale = 1.0;
        // The scale is the tighter of the two caps. Example: 3840x2160 with a 1080 height cap
        // gives 0.5, so 1920x1080. A 3600x3600 source with caps of 1920 wide and 1080 high gives
        // min(0.533, 0.3) = 0.3, so 1080x1080.
        if (capH > 0 && h > capH) scale = Math.Min(scale, (double)capH / h);
        if (capW > 0 && w > capW) scale = Math.Min(scale, (double)capW / w);
        if (scale < 1.0)
        {
            // Sizes are rounded to even numbers, never below 2. Example: 1366 × 0.5 = 683,
            // Math.Round(341.5) = 342 under banker's rounding, giving 684.
            outW = Math.Max(2, (int)Math.Round(w * scale / 2) * 2);
            outH = Math.Max(2, (int)Math.Round(h * scale / 2) * 2);
        }
        // Mip chain only while the ring is more than 1.25× oversampled for
        // the present eye, or the eye size is still unknown; otherwise the
        // ring keeps a single level.
        int pw = PresentEyeWidth, ph = PresentEyeHeight;
        // Example: a 1920x1080 ring for a 960x1080 eye is 2×, so it gets mips. 1200x1080 for 960
        // is exactly 1.25×, so one level. An unknown eye size (0) keeps mips.
        bool wantMips = pw <= 0 || ph <= 0
            || Math.Max((double)outW / pw, (double)outH / ph) > 1.25;

        // Holds the device lock only across the GPU work.
        lock (GraphicsDevice.Lock)
        {
            // Any size or mip-mode change rebuilds all 8 slots and clears their sequences. After
            // that no frame from the old geometry can be matched or shown.
            if (_colorW != outW || _colorH != outH || _colorMips != wantMips)
            {
                _colorMips = wantMips;
                for (int k = 0; k < _colorRing.Length; k++)
                {
                    _colorRingRtvs[k]?.Dispose();
                    _colorRingSrvs[k]?.Dispose();
                    _colorRing[k]?.Dispose();
                    // MipLevels 0 requests the full chain. GenerateMips requires both the
                    // render-target and shader-resource binds set here.
                    _colorRing[k] = _device.CreateTexture2D(new Texture2DDescription
                    {
                        Width = (uint)outW, Height = (uint)outH, MipLevels = (uint)(!wantMips ? 1 : 0),
                        ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                        MiscFlags = wantMips ? ResourceOptionFlags.GenerateMips : 0
                    });
                    _colorRingSrvs[k] = _device.CreateShaderResourceView(_colorRing[k]);
                    _colorRingRtvs[k] = _device.CreateRenderTargetView(_colorRing[k]);
                }
                _colorW = outW; _colorH = outH;
                _colorRingIndex = 0;
                lock (_colorLock) { Array.Clear(_colorRingSeqs); _latestSlot = -1; }
            }
            int dst = _colorRingIndex;
            // Round-robin: each ingest overwrites the oldest slot, so MovieSync can only match the
            // last 8 ingested sequences.
            _colorRingIndex = (_colorRingIndex + 1) % _colorRing.Length;
            var ringTex = _colorRing[dst]!;

            if (outW == w && outH == h)
            {
                // Same-format same-size: plain I/O-style memcpy, no shaders
                // (never CopyResource across sizes).
                _ctx.CopySubresourceRegion(ringTex, 0, 0, 0, 0, src, 0,
                    new Box(0, 0, 0, w, h, 1));
            }
            else
            {
                // Downscale pass: the ring texture IS the render target.
                using var srcSrv = _device.CreateShaderResourceView(src);
                _ctx.OMSetRenderTargets(_colorRingRtvs[dst]!, null);
                _ctx.RSSetViewport(new Viewport(0, 0, outW, outH, 0, 1));
                _ctx.RSSetState(_rasterizer);
                _ctx.IASetInputLayout(null);
                _ctx.IASetPrimitiveTopology(
                    Vortice.Direct3D.PrimitiveTopology.TriangleList);
                _ctx.VSSetShader(_blitVs);
                _ctx.PSSetShader(_blitPs);
                _ctx.PSSetShaderResource(0, srcSrv);
                _ctx.PSSetSampler(0, _linearClamp);
                // Three vertices from SV_VertexID form one triangle covering the whole viewport,
                // so no vertex buffer or input layout is needed.
                _ctx.Draw(3, 0);
                _ctx.PSSetShaderResource(0, null);
                // Unbinding the ring target lets the same texture be bound as a shader resource by
                // GenerateMips and Render.
                _ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
            }

            // Real views over reduced textures need a mip chain or point samples
            // alias between supersampled source pixels.
            if (_colorMips)
                _ctx.GenerateMips(_colorRingSrvs[dst]!);

            // The sequence is published last, so readers never match a slot before its copy is
            // queued.
            lock (_colorLock)
            {
                _colorRingSeqs[dst] = seq;
                _latestSlot = dst;
            }
        }
    }

    public bool HasFrame { get { lock (_colorLock) return _latestSlot >= 0; } }

    // --- render -----------------------------------------------------------

    public unsafe void Render(DepthTexture lowDepth, Vector2 depthShift,
        ID3D11RenderTargetView rtv, int targetW, int targetH)
    {
        // Params is a struct, so this copy keeps one render's values consistent even if Params is
        // replaced during the call.
        var p = Params;

        // MovieSync: prefer the frame whose sequence matches the resolved
        // (depth, shift) pair; otherwise the newest frame (steady state).
        int slot; ulong frameSeq = 0; ulong shownSeq = 0;
        lock (_colorLock)
        {
            slot = _latestSlot;
            // Exact match on the service's newest depth sequence first;
            // otherwise the frame four sequences behind the newest color,
            // while it is still in the ring.
            if (p.MovieSync && slot >= 0)
            {
                // Called while _colorLock is held, so Ingest's publish step and ColorFrame wait
                // for it to return.
                ulong pairSeq = LatestDepthSeq?.Invoke() ?? 0;
                if (pairSeq != 0)
                {
                    // A zero sequence never reaches this lookup, so cleared slots, which also hold
                    // 0, cannot be matched.
                    int exact = Array.IndexOf(_colorRingSeqs, pairSeq);
                    if (exact >= 0) { slot = exact; frameSeq = pairSeq; Interlocked.Increment(ref SyncExactCount); }
                }
                if (frameSeq == 0)
                {
                    // Counted once per render whenever no exact pair is found, whether or not the
                    // fallback frame is still in the ring.
                    Interlocked.Increment(ref SyncFallbackCount);
                    ulong newestSeq = 0;
                    foreach (ulong s in _colorRingSeqs) newestSeq = Math.Max(newestSeq, s);
                    // Fallback pair is the frame four sequences behind the newest color. Example:
                    // with newest 120 it picks the slot holding 116 if that is still among the 8
                    // ring slots. Otherwise slot stays on the newest frame and frameSeq stays 0,
                    // so no provider lookup happens. The > 4 guard keeps the ulong subtraction
                    // from wrapping and from asking for sequence 0, the empty-slot marker.
                    if (newestSeq > 4)
                    {
                        int f = Array.IndexOf(_colorRingSeqs, newestSeq - 4);
                        if (f >= 0) { slot = f; frameSeq = newestSeq - 4; }
                    }
                }
            }
            // shownSeq is the sequence of the slot about to be shown, 0 for a slot never filled.
            // It only drives the cadence counter below.
            if (slot >= 0) shownSeq = _colorRingSeqs[slot];
        }
        // No frame ingested yet: return before touching the target, which is left uncleared.
        if (slot < 0) return;
        // Cadence tick: counts each render that shows a color frame the
        // previous render did not.
        if (shownSeq != 0 && shownSeq != _lastShownSeq)
        {
            _lastShownSeq = shownSeq;
            Interlocked.Increment(ref FreshFrameCount);
        }

        // Depth texture + its own shift for the paired frame when the
        // provider has one; otherwise the caller's low-res depth and shift.
        DepthTexture? low = lowDepth;
        Vector2 shift = depthShift;
        // The provider is asked only when a specific sequence was chosen. A null answer keeps the
        // caller's depth and shift.
        if (frameSeq != 0)
        {
            if (DepthProvider?.Invoke(frameSeq) is { } h) { low = h.Item1; shift = h.Item2; }
        }

        lock (GraphicsDevice.Lock)
        {
            var color = _colorRing[slot]!;
            var srv = _colorRingSrvs[slot];
            // Ring textures and views are only replaced under GraphicsDevice.Lock, so they are
            // read here, inside it.
            if (color == null || srv == null) return;
            int colorW = _colorW, colorH = _colorH;

            // Without any depth the 1x1 flat texture at 0.55 is used. With the default Convergence
            // of 0.55 that gives (0.55 - 0.55) × strength = 0 disparity, a flat picture.
            ID3D11ShaderResourceView depthSrv = _flatDepthSrv;
            float depthWidth = 1;
            if (low != null)
            {
                EnsureIntermediates(low.Width, low.Height, colorW, colorH);
                RunComputeChain(low, srv, shift, p.MovieSync);
                depthSrv = _refinedSrv!;
                // DepthTexel follows the refined map, which is half the ring width. Example: a
                // 1920-wide ring gives 960 and a tap step of 1/960.
                depthWidth = Math.Max(_refined!.Description.Width, 1);
            }

            EnsureWarpDepth(targetW, targetH);
            _ctx.ClearRenderTargetView(rtv, new Color4(0, 0, 0, 1));
            // Cleared to 1 for the LESS test. Vertex z is clamped to [0.001, 0.999], so every
            // first fragment passes, and a later one wins only when it is nearer (larger depth).
            // The two eyes use disjoint viewports, so they never test against each other.
            _ctx.ClearDepthStencilView(_warpDsv!, DepthStencilClearFlags.Depth, 1, 0);
            _ctx.OMSetRenderTargets(rtv, _warpDsv);
            _ctx.OMSetDepthStencilState(_depthLess);
            _ctx.RSSetState(_rasterizer);
            _ctx.IASetInputLayout(_warpLayout);
            _ctx.IASetPrimitiveTopology(
                Vortice.Direct3D.PrimitiveTopology.TriangleList);
            _ctx.IASetVertexBuffer(0, _vertexBuffer, sizeof(float) * 2);
            _ctx.IASetIndexBuffer(_indexBuffer, Format.R32_UInt, 0);
            _ctx.VSSetShader(_warpVs);
            _ctx.VSSetConstantBuffer(0, _warpCb);
            _ctx.VSSetShaderResource(0, depthSrv);
            _ctx.VSSetSampler(0, _linearClamp);
            _ctx.PSSetShader(_warpPs);
            _ctx.PSSetShaderResource(0, srv);
            _ctx.PSSetSampler(0, _anisoClamp);

            float halfW = targetW / 2f, fullH = targetH;
            // Scaled by the depth-vs-motion cap.
            float dispStrength = p.Strength * Math.Clamp(MotionDepthScale, 0.2f, 1f);
            // Edge band in UV is three times CropStrength, held to [0.03, 0.08]. The default 0.015
            // gives 0.045, so disparity reaches full strength 4.5% of the width in from each side
            // border.
            float edgeBand = Math.Clamp(p.CropStrength * 3f, 0.03f, 0.08f);
            float swap = p.SwapEyes ? -1f : 1f;

            // Pillar/letterbox fit per eye unless stretching.
            float colorSrcAspect = (float)colorW / Math.Max(colorH, 1);
            float eyeAspect = halfW / fullH;
            float fitX = 1f, fitY = 1f;
            // Fit keeps the aspect by shrinking one axis. Example: a 1920x1080 ring (1.78) into a
            // 960x1080 eye (0.89) gives fitX = min(2, 1) = 1 and fitY = min(0.5, 1) = 0.5, a
            // letterbox at half height. RatioMode 1 leaves both at 1 and stretches.
            if (p.RatioMode != 1)
            {
                fitX = Math.Min(colorSrcAspect / eyeAspect, 1f);
                fitY = Math.Min(eyeAspect / colorSrcAspect, 1f);
            }

            Span<(float eyeSign, float xOffset)> eyes = stackalloc (float, float)[2];
            // The second value is the viewport's X: the first eye draws into the left
            // half, the second at halfW. SwapEyes flips both signs, so disparity moves the other
            // way in each half.
            eyes[0] = (swap, 0f);
            eyes[1] = (-swap, halfW);

            foreach (var (eyeSign, xOffset) in eyes)
            {
                var u = new WarpUniforms
                {
                    EyeSign = eyeSign, Strength = dispStrength,
                    Convergence = p.Convergence,
                    Invert = p.InvertDepth ? 1 : 0, EdgeBand = edgeBand,
                    DepthTexel = 1f / depthWidth, FitX = fitX, FitY = fitY,
                };
                // Each eye rewrites the same constant buffer before its draw. Immediate-context
                // updates and draws run in submission order, so each draw sees its own values.
                _ctx.UpdateSubresource(u, _warpCb);
                _ctx.RSSetViewport(new Viewport(xOffset, 0, halfW, fullH, 0, 1));
                _ctx.DrawIndexed((uint)_indexCount, 0, 0);
            }

            _ctx.VSSetShaderResource(0, null);
            _ctx.PSSetShaderResource(0, null);
            LastTargetHeight = targetH;
            // Wide heuristic: width/height ≥ 3.2 → horizontal
            // line ratios; SBS eye width = target width.
            bool wide = (float)targetW / Math.Max(targetH, 1) >= 3.2f;
            // Drawn last, after the warp, with the same eye list. The per-eye shift is ignored
            // there, so the overlay sits at zero parallax in both halves.
            DrawOsd(halfW, fullH, wide, eyes);
            _ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
        }
    }

    /// <summary>Renderer's live window height (written on its own thread after
    /// resize) — the metrics thread scales pill bitmaps by it.</summary>
    public volatile int LastTargetHeight;

    private void RunComputeChain(DepthTexture low, ID3D11ShaderResourceView colorSrv,
        Vector2 shift, bool movieSync)
    {
        int w = low.Width, h = low.Height;
        // Group counts round up to whole groups of 16: a 518-wide map needs 33 groups. The shaders
        // drop the threads that fall past the edge.
        int wg = (w + 15) / 16, hg = (h + 15) / 16;
        _ctx.CSSetSampler(0, _linearClamp);

        // Compute dedup: smoothed/dilated recompute only on a new
        // (lowDepth, MovieSync) input; bridge/void/JBU always rerun against
        // the current color frame.
        long gen = Volatile.Read(ref low.Generation);
        // Dedup identity is the same DepthTexture object, the same Generation and the same
        // MovieSync flag. Generation is read volatilely, so a producer that refills the same
        // texture object still forces a recompute. DisposeLowRes and ResetForNewSession null
        // _cacheLow, so freshly created intermediates are never read before they are written.
        bool unchanged = ReferenceEquals(_cacheLow, low)
            && _cacheGen == gen && _cacheMovie == movieSync;
        if (!unchanged)
        {
            _ctx.CSSetShader(_smoothCs);
            _ctx.CSSetShaderResource(0, low.Srv);
            _ctx.CSSetUnorderedAccessView(0, _smoothedUav);
            _ctx.Dispatch((uint)wg, (uint)hg, 1);
            // Each pass's UAV is unbound before the next pass binds the same texture as an input.
            // D3D11 does not allow one resource to be bound both ways at once.
            UnbindCs();

            // MovieSync skips dilation: movie edges are genuine luminance
            // steps and dilation doubled stretch width - the displayed
            // ghost band on macOS.
            if (!movieSync)
            {
                _ctx.CSSetShader(_dilateCs);
                _ctx.CSSetShaderResource(0, _smoothedSrv);
                _ctx.CSSetUnorderedAccessView(0, _dilatedUav);
                _ctx.Dispatch((uint)wg, (uint)hg, 1);
                UnbindCs();
            }

            _cacheLow = low; _cacheGen = gen; _cacheMovie = movieSync;
        }
        // MovieSync reads the smoothed map because dilation is skipped there. Flipping MovieSync
        // breaks the dedup identity above, so _dilated is always refilled before it is read here.
        var baseSrv = movieSync ? _smoothedSrv : _dilatedSrv;

        // Pass 2: void mask — flatness alone decides (max-min < 0.04).
        _ctx.CSSetShader(_voidMaskCs);
        // The void mask runs at low-depth resolution but samples the color view through normalized
        // coordinates, so any ring size works.
        _ctx.CSSetShaderResource(0, colorSrv);
        _ctx.CSSetUnorderedAccessView(0, _voidMaskUav);
        _ctx.Dispatch((uint)wg, (uint)hg, 1);
        UnbindCs();

        // Pass 3: bridge any vertical void run.
        _ctx.CSSetShader(_bridgeCs);
        _ctx.CSSetShaderResource(0, baseSrv);
        _ctx.CSSetShaderResource(1, _voidMaskSrv);
        _ctx.CSSetUnorderedAccessView(0, _bridgedUav);
        _ctx.Dispatch((uint)wg, (uint)hg, 1);
        UnbindCs();

        // Pass 4: joint bilateral upsample + edge snap at guide resolution,
        // sampling depth L(uv + offset - shift) (global-motion compensation).
        var ju = new JbuUniforms { Shift = shift };
        _ctx.UpdateSubresource(ju, _jbuCb);
        _ctx.CSSetShader(_jbuCs);
        _ctx.CSSetConstantBuffer(0, _jbuCb);
        _ctx.CSSetShaderResource(0, _bridgedSrv);
        _ctx.CSSetShaderResource(1, colorSrv);
        _ctx.CSSetUnorderedAccessView(0, _refinedUav);
        // JBU runs at the refined size, half the ring, not at the low-depth size.
        int refW = (int)_refined!.Description.Width, refH = (int)_refined.Description.Height;
        _ctx.Dispatch((uint)((refW + 15) / 16), (uint)((refH + 15) / 16), 1);
        UnbindCs();
    }

    private void UnbindCs()
    {
        _ctx.CSSetShaderResource(0, null);
        _ctx.CSSetShaderResource(1, null);
        _ctx.CSSetUnorderedAccessView(0, (ID3D11UnorderedAccessView?)null);
    }

    // --- intermediates (recreated when depth or color geometry changes) ---

    private ID3D11Texture2D? _smoothed, _dilated, _bridged, _voidMask, _refined;
    private ID3D11ShaderResourceView? _smoothedSrv, _dilatedSrv, _bridgedSrv,
        _voidMaskSrv, _refinedSrv;
    private ID3D11UnorderedAccessView? _smoothedUav, _dilatedUav, _bridgedUav,
        _voidMaskUav, _refinedUav;
    private readonly ID3D11Texture2D _flatDepth;
    private readonly ID3D11ShaderResourceView _flatDepthSrv;

    private void EnsureIntermediates(int lowW, int lowH, int colorW, int colorH)
    {
        // Refined depth is half the ring in each axis, at least 1. Example: a 1920x1080 ring gives
        // 960x540.
        int refW = Math.Max(colorW / 2, 1), refH = Math.Max(colorH / 2, 1);
        // Low-res textures follow the depth size and the refined texture follows the ring size.
        // Each set is rebuilt only when its own size changes.
        if (_smoothed == null
            || _smoothed.Description.Width != (uint)lowW
            || _smoothed.Description.Height != (uint)lowH)
        {
            DisposeLowRes();
            var desc = new Texture2DDescription
            {
                Width = (uint)lowW, Height = (uint)lowH, MipLevels = 1,
                ArraySize = 1, Format = Format.R32_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            };
            _smoothed = _device.CreateTexture2D(desc);
            _dilated = _device.CreateTexture2D(desc);
            _bridged = _device.CreateTexture2D(desc);
            // The same description is reused with only the format changed. The mask holds 0 or 1,
            // stored exactly in R8_UNorm, and the bridge tests it against 0.5.
            desc.Format = Format.R8_UNorm;
            _voidMask = _device.CreateTexture2D(desc);

            _smoothedSrv = _device.CreateShaderResourceView(_smoothed);
            _dilatedSrv = _device.CreateShaderResourceView(_dilated);
            _bridgedSrv = _device.CreateShaderResourceView(_bridged);
            _voidMaskSrv = _device.CreateShaderResourceView(_voidMask);
            _smoothedUav = _device.CreateUnorderedAccessView(_smoothed);
            _dilatedUav = _device.CreateUnorderedAccessView(_dilated);
            _bridgedUav = _device.CreateUnorderedAccessView(_bridged);
            _voidMaskUav = _device.CreateUnorderedAccessView(_voidMask);
        }

        if (_refined == null
            || _refined.Description.Width != (uint)refW
            || _refined.Description.Height != (uint)refH)
        {
            _refinedUav?.Dispose(); _refinedSrv?.Dispose(); _refined?.Dispose();
            _refined = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)refW, Height = (uint)refH, MipLevels = 1,
                ArraySize = 1, Format = Format.R16_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            });
            _refinedSrv = _device.CreateShaderResourceView(_refined);
            _refinedUav = _device.CreateUnorderedAccessView(_refined);
        }
    }

    private void DisposeLowRes()
    {
        _smoothedUav?.Dispose(); _dilatedUav?.Dispose(); _bridgedUav?.Dispose(); _voidMaskUav?.Dispose();
        _smoothedSrv?.Dispose(); _dilatedSrv?.Dispose(); _bridgedSrv?.Dispose(); _voidMaskSrv?.Dispose();
        _smoothed?.Dispose(); _dilated?.Dispose(); _bridged?.Dispose(); _voidMask?.Dispose();
        _smoothed = _dilated = _bridged = _voidMask = null;
        _smoothedSrv = _dilatedSrv = _bridgedSrv = _voidMaskSrv = null;
        _smoothedUav = _dilatedUav = _bridgedUav = _voidMaskUav = null;
        // New textures hold no smoothed result, so the dedup cache is dropped to force the next
        // RunComputeChain to refill them.
        _cacheLow = null;
    }

    // --- warp depth (eye-sized, recreated on resize) ------------------------

    private ID3D11Texture2D? _warpDepth;
    private ID3D11DepthStencilView? _warpDsv;

    /// <summary>
    /// Sized to the whole target; both eyes share it.
    /// </summary>
    private void EnsureWarpDepth(int w, int h)
    {
        if (_warpDepth != null
            && _warpDepth.Description.Width == (uint)w
            && _warpDepth.Description.Height == (uint)h) return;
        _warpDsv?.Dispose();
        _warpDepth?.Dispose();
        _warpDepth = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.D32_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil,
        });
        _warpDsv = _device.CreateDepthStencilView(_warpDepth);
    }

    /// <summary>
    /// Views are disposed before the textures they were created from.
    /// </summary>
    public void Dispose()
    {
        DisposeLowRes();
        _refinedUav?.Dispose(); _refinedSrv?.Dispose(); _refined?.Dispose();
        _warpDsv?.Dispose(); _warpDepth?.Dispose();
        for (int k = 0; k < _colorRing.Length; k++)
        {
            _colorRingRtvs[k]?.Dispose(); _colorRingSrvs[k]?.Dispose(); _colorRing[k]?.Dispose();
        }
        _blitVs.Dispose(); _blitPs.Dispose();
        _flatDepthSrv.Dispose(); _flatDepth.Dispose();
        _warpCb.Dispose(); _jbuCb.Dispose();
        _vertexBuffer.Dispose(); _indexBuffer.Dispose();
        _linearClamp.Dispose(); _anisoClamp.Dispose(); _depthLess.Dispose(); _rasterizer.Dispose();
        _warpVs.Dispose(); _warpPs.Dispose(); _warpLayout.Dispose();
        _smoothCs.Dispose(); _dilateCs.Dispose(); _voidMaskCs.Dispose();
        _bridgeCs.Dispose(); _jbuCs.Dispose();
        lock (_osdLock) { _osdSrv?.Dispose(); _osdTex?.Dispose(); _osdSrv = null; _osdTex = null; }
        _osdVs.Dispose(); _osdPs.Dispose(); _osdCb.Dispose(); _osdBlend.Dispose(); _depthOff.Dispose();
    }

    public struct RenderParams
    {
        public float Strength, Convergence;
        public bool InvertDepth, SwapEyes;
        public float CropStrength;
        /// <summary>Movie mode: skip dilation; the displayed frame is
        /// matched to the depth job by SEQUENCE, not frame-monotonic pairing.</summary>
        public bool MovieSync;
        /// <summary>Present ratio mode (0=fit, 1=stretch): fit pillar- or
        /// letterboxes each eye in the vertex stage.</summary>
        public int RatioMode;

        public static RenderParams Default => new()
        {
            Strength = 0.012f, Convergence = 0.55f, CropStrength = 0.015f,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JbuUniforms
    {
        public Vector2 Shift;
        public Vector2 Pad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct OsdUniforms
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
        public float Alpha;
        public float Pad0;
        public float Pad1;
        public float Pad2;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WarpUniforms
    {
        public float EyeSign, Strength, Convergence, Invert;
        public float EdgeBand, DepthTexel, FitX, FitY;
    }
}
