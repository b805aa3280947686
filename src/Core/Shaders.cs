namespace Selrivio.Core
{
    /// <summary>HLSL shader sources, compiled at runtime.</summary>
    public static class Shaders
    {
        /// <summary>Stereo warp: one frame is converted into left/right eye views
        /// by displacing each mesh vertex along +/-X by a fraction of the depth
        /// under it.</summary>
        public const string Warp = @"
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

        /// <summary>Plain fullscreen copy (screen path). Oversized triangle - no
        /// vertex buffer.</summary>
        public const string Blit = @"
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

        /// <summary>Depth-enhancement compute kernels. smoothDepth smooths depth
        /// noise with a 5x5 bilateral, dilate grows it one texel, voidMask marks
        /// featureless texels, bridgeVoid stretches depth across vertical void
        /// runs, and jbuUpsample does a 5x5 joint bilateral upsample with edge
        /// snap.</summary>
        public const string Compute = @"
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

        /// <summary>Fading-OSD rect strip: four triangle-strip vertices in NDC,
        /// corner = ((vid &amp; 1), (vid &gt;&gt; 1) &amp; 1) (TL, TR, BL, BR). The overlay
        /// texture is premultiplied-alpha.</summary>
        public const string Osd = @"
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
    }
}
