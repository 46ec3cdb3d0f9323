/*
 * Draws the summer scene with two SkSL runtime shaders. The background sums four translucent
 * layers: drifting fbm dapples, domain-warped caustic lines, heat-shimmer bands and a sparse set
 * of dust specks. Each layer adds colour*alpha and alpha to running totals, and a theme-dependent
 * alpha ceiling is applied at the end. The foreground draws fifteen rising, glowing motes. Both
 * shaders blend deeper light-theme colours and larger multipliers toward the dark-theme values
 * through iDark, so AddUniforms supplies it to either layer. The compiled effects are cached
 * statics exposed through BgShader and FgShader.
 */
namespace Elvoro.Rendering.Effects.Season;

/// <summary>
/// Summer: background — soft drifting dappled light, ocean caustic softness,
/// heat shimmer, gentle warm dust motes; foreground — bright heavily-blurred
/// sun-dot glows.
/// </summary>
internal sealed class SummerEffect : DualLayerEffectBase
{
    /// <summary>
    /// A resolution under one pixel falls back to 1280 by 720, keeping the uv divide away from
    /// zero. fbm sums five noise octaves whose amplitudes start at 0.5 and shrink by 0.52 each
    /// time, about 1.0 in total, so its result stays roughly within 0 to 1. softCaustics keeps only
    /// the places where the mean magnitude of three crossing sines is near zero, then thins them
    /// with pow 2.05. verticalMask runs from near 1 at the top to about 0.69 at the bottom, while
    /// the shimmer fades from full at uv.y ≤ 0.15 to zero at the bottom. Dust distances use plain
    /// uv, matching dustMote.
    /// </summary>
    private static readonly string BackgroundSkSl = @"uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float sat(float x) { return clamp(x, 0.0, 1.0); }

float hash2f(float2 p) { return fract(sin(dot(p, float2(127.1, 311.7))) * 43758.5453); }
float noise(float2 p) {
    float2 i = floor(p); float2 f = fract(p);
    float2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash2f(i),               hash2f(i + float2(1,0)), u.x),
               mix(hash2f(i + float2(0,1)), hash2f(i + float2(1,1)), u.x), u.y);
}

float fbm(float2 p) {
    float v = 0.0;
    float a = 0.5;

    for (int i = 0; i < 5; i++) {
        v += noise(p) * a;
        p = p * 2.08 + float2(0.31, 0.47);
        a *= 0.52;
    }

    return v;
}

float softCaustics(float2 p, float t) {
    float2 warp = float2(
        fbm(p * 3.2 + float2(t * 0.045, 0.0)),
        fbm(p * 3.0 - float2(0.0, t * 0.038))
    ) - 0.5;

    p += warp * 0.32;

    float a = sin(p.x * 9.5 + sin(p.y * 3.8 + t * 0.38));
    float b = sin((p.x + p.y) * 7.4 - t * 0.30);
    float c = sin((p.x - p.y) * 8.2 + t * 0.34);

    float waves = abs(a + b + c) / 3.0;

    float caustic = 1.0 - smoothstep(0.10, 0.52, waves);
    caustic = pow(caustic, 2.05);

    float cloud = fbm(p * 0.85 + float2(t * 0.012, t * 0.007));
    caustic = mix(caustic, caustic * cloud, 0.18);

    return caustic;
}

float dustMote(float2 uv, float2 pos, float size) {
    float d = length((uv - pos) / float2(size, size));
    return 1.0 - smoothstep(0.15, 1.0, d);
}

half4 main(float2 fragCoord) {
    float2 res = iResolution;

    if (res.x < 1.0 || res.y < 1.0) {
        res = float2(1280.0, 720.0);
    }

    float2 uv = fragCoord / res;
    float aspect = res.x / res.y;

    float t = iTime;
    float intensity = sat(iIntensity);

    float3 color = float3(0.0);
    float alpha = 0.0;

    // ------------------------------------------------------------
    // Soft summer dappled light
    // ------------------------------------------------------------

    // Pattern space is the whole WINDOW, not just the pane a user
    // happens to be looking at (so it stays stable as a pane resizes)
    // — but at the old low frequency, one narrow pane could land
    // entirely inside a single slow-varying fbm lobe and see the
    // warmth pool at one edge instead of ""flowing"" across its view.
    // Doubled frequency so any given slice sees several oscillations.
    float2 dappleUV = uv * float2(3.4 * aspect, 3.2);
    dappleUV += float2(t * 0.012, t * 0.007);

    float d1 = fbm(dappleUV);
    float d2 = fbm(dappleUV * 1.55 + float2(2.4, 1.1));

    float dapple = d1 * 0.65 + d2 * 0.35;
    dapple = smoothstep(0.24, 0.88, dapple);

    float verticalMask = mix(0.68, 1.0, smoothstep(1.10, -0.10, uv.y));
    dapple *= verticalMask;

    // Pale warm-yellow reads as hazy summer light against a dark
    // canvas, but at this low an alpha it barely tints a light theme's
    // own background at all — light theme gets a deeper, more
    // saturated gold plus a touch more coverage.
    float3 warmSunDark  = float3(1.00, 0.9, 0.4);
    float3 warmSunLight = float3(0.85, 0.62, 0.08);
    float3 warmSun      = mix(warmSunLight, warmSunDark, iDark);

    float dappleAlpha = dapple * 0.250 * intensity * mix(1.6, 1.0, iDark);
    color += warmSun * dappleAlpha;
    alpha += dappleAlpha;

    // ------------------------------------------------------------
    // Gentler caustic softness
    // ------------------------------------------------------------

    float2 cUv = uv * float2(4.6 * aspect, 3.8);
    cUv += float2(t * 0.014, -t * 0.010);

    float caustics = softCaustics(cUv, t);

    caustics *= mix(0.35, 1.0, smoothstep(0.10, 0.85, dapple));

    float causticAlpha = caustics * 0.050 * intensity * mix(1.6, 1.0, iDark);
    float3 causticColor = mix(float3(0.75, 0.42, 0.06), float3(0.800, 0.447, 0.094), iDark);

    color += causticColor * causticAlpha;
    alpha += causticAlpha;

    // ------------------------------------------------------------
    // Heat shimmer bands
    // ------------------------------------------------------------

    // Lower frequencies + a gentler weight so the shimmer reads as a
    // soft heat-haze rather than obvious sliding bright/dark bars.
    float shimmer =
        sin(uv.x * 9.0 + t * 0.9) *
        sin(uv.x * 4.0 - t * 0.6) *
        noise(float2(uv.x * 3.0, t * 0.18));

    shimmer *= smoothstep(1.0, 0.15, uv.y);

    float shimmerAlpha = abs(shimmer) * 0.022 * intensity * mix(1.6, 1.0, iDark);
    float3 shimmerColor = mix(float3(0.78, 0.55, 0.10), float3(1.0, 0.82, 0.45), iDark);

    color += shimmerColor * shimmerAlpha;
    alpha += shimmerAlpha;

    // ------------------------------------------------------------
    // Warm floating dust motes
    // ------------------------------------------------------------

    float dust = 0.0;

    for (int i = 0; i < 18; i++) {
        float fi = float(i);

        // Density cull hoisted ahead of the position math: a mote
        // that fails it used to compute its SDF and then multiply by
        // zero.
        if (step(0.72, hash2f(float2(fi, 12.4))) < 0.5) continue;

        float2 base = float2(
            hash2f(float2(fi, 1.7)),
            hash2f(float2(fi, 9.3))
        );

        float2 drift = float2(
            sin(t * 0.12 + fi * 2.1),
            cos(t * 0.09 + fi * 1.6)
        ) * 0.018;

        float2 pos = fract(base + drift);

        float size = mix(0.0025, 0.0075, hash2f(float2(fi, 4.2)));

        // dustMote is exactly zero once |uv-pos| >= size; skip those.
        float2 md = uv - pos;
        float reach = size * 1.05;
        if (dot(md, md) >= reach * reach) continue;

        dust += dustMote(uv, pos, size);
    }

    dust = sat(dust);

    float dustAlpha = dust * 0.065 * intensity * mix(1.6, 1.0, iDark);
    float3 dustColor = mix(float3(0.88, 0.64, 0.10), float3(1.000, 0.733, 0.239), iDark);

    color += dustColor * dustAlpha;
    alpha += dustAlpha;

    // ------------------------------------------------------------
    // Final transparent overlay
    // ------------------------------------------------------------

    // Every term above is individually pale-on-purpose (they're meant
    // to layer into a soft haze on a dark canvas); that same softness
    // reads as almost nothing on a light theme's own background even
    // with the deeper hues above, so lift the overall ceiling too.
    alpha = clamp(alpha, 0.0, mix(0.55, 0.34, iDark));

    float3 finalColor = color * (alpha / max(alpha, 0.001));

    return half4(half3(finalColor), half(alpha));
}";

    /// <summary>
    /// Fifteen motes rise at 0.002 to 0.009 of the height per unit of iTime and sway by up to
    /// 0.038. Each is a sharp core plus a wider glow at 0.28 strength, scaled by a brightness of
    /// 0.5 to 1. At the 7*size cut-off the glow is exp(-49/8)*0.28, about 0.0006, which is below
    /// one 8-bit level. Light theme multiplies alpha by 1.25, giving a peak of 0.48*1.25 = 0.60 at
    /// full intensity.
    /// </summary>
    private static readonly string ForegroundSkSl = @"uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float hash(float n) { return fract(sin(n) * 43758.5453); }

half4 main(float2 fragCoord) {
    float2 uv     = fragCoord / iResolution;
    float  aspect = iResolution.x / iResolution.y;

    float motes = 0.0;
    for (int i = 0; i < 15; i++) {
        float fi    = float(i);
        float px    = hash(fi * 7.3);
        float speed = hash(fi * 3.1) * 0.007 + 0.002;
        float sway  = sin(iTime * 0.26 + fi * 2.1) * 0.026
                    + sin(iTime * 0.13 + fi * 5.1) * 0.012;
        float py    = fract(hash(fi * 13.7) - iTime * speed);
        float2 pos  = float2(px + sway, py);
        float  size = hash(fi * 5.9) * 0.006 + 0.002;
        float2 d    = (uv - pos) * float2(aspect, 1.0);
        float  dd   = dot(d, d);
        // The wide glow term is negligible past |d| = size*7; skip
        // the two exp() calls beyond it.
        float  reach = size * 7.0;
        if (dd >= reach * reach) continue;
        float  core = exp(-dd / (size * size) * 2.5);
        float  glow = exp(-dd / (size * size * 8.0)) * 0.28;
        motes      += (core + glow) * (hash(fi * 17.1) * 0.50 + 0.50);
    }
    motes = clamp(motes, 0.0, 1.0);

    float3 moteColorDark  = float3(1.00, 0.88, 0.44);
    float3 moteColorLight = float3(0.86, 0.66, 0.12);
    float3 moteColor      = mix(moteColorLight, moteColorDark, iDark);
    float  moteAlpha = motes * iIntensity * 0.48 * mix(1.25, 1.0, iDark);
    return half4(half3(moteColor * moteAlpha), half(moteAlpha));
}";

    /// <summary>
    /// The SkSL strings above are initialised first by textual order, so this compile sees their
    /// text. The effect is then reused by every instance.
    /// </summary>
    private static readonly SkiaSharp.SKRuntimeEffect BackgroundShader =
        CompileShader(BackgroundSkSl, nameof(SummerEffect) + ".BG");

    private static readonly SkiaSharp.SKRuntimeEffect ForegroundShader =
        CompileShader(ForegroundSkSl, nameof(SummerEffect) + ".FG");

    /// <summary>
    /// These hand back the cached effects, so no compile happens per frame.
    /// </summary>
    protected override SkiaSharp.SKRuntimeEffect BgShader => BackgroundShader;
    protected override SkiaSharp.SKRuntimeEffect FgShader => ForegroundShader;

    /// <summary>
    /// Both the background and foreground SkSL declare iDark, so the uniform is added for every
    /// layer.
    /// </summary>
    protected override void AddUniforms(SkiaSharp.SKRuntimeEffectUniforms u, bool isDark, EffectLayer layer)
        => AddDark(u, isDark);
}
