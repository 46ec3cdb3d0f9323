/*
 * Draws the spring scene with two SkSL runtime shaders. The background lays noisy god rays,
 * fanning from a point above the top edge, under twelve soft, warped bokeh blossoms. The
 * foreground scatters ten tiny sparkles that rise slowly up the view. Both shaders read iDark to
 * choose between light and dark palettes and to strengthen the light-theme output, so AddUniforms
 * supplies it to either layer. The compiled effects are static and reached through the BgShader
 * and FgShader overrides.
 */
namespace Elvoro.Rendering.Effects.Season;

/// <summary>
/// Spring: background — prismatic god rays + huge sparse bokeh; foreground — slim
/// bright sparkles.
/// </summary>
internal sealed class SpringEffect : DualLayerEffectBase
{
    /// <summary>
    /// rayAng, taken from atan(x, y), measures the angle from the downward axis through the origin
    /// at (0.5, -0.15). Noise shifts it by up to 0.12 radians, and three rectified sines at angular
    /// frequencies 13, 7.5 and 20 layer into beams that fade out by distance 1.4. With iDark = 0
    /// the ray gain is 0.22*2.8 = 0.616 times intensity. Blossom colour is the weighted average
    /// bokehSum/bokehAlphaSum, so overlaps blend hue without brightening, and lean*0.6 caps the
    /// warm share at 60%. The 0.70 clamp rescales colour too, so a raw alpha of 1.4 becomes 0.70
    /// with colour halved.
    /// </summary>
    private static readonly string BackgroundSkSl = @"uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float hash(float n) { return fract(sin(n) * 43758.5453); }

float hash2f(float2 p) { return fract(sin(dot(p, float2(127.1, 311.7))) * 43758.5453); }
float noise(float2 p) {
    float2 i = floor(p); float2 f = fract(p);
    float2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash2f(i),               hash2f(i + float2(1,0)), u.x),
               mix(hash2f(i + float2(0,1)), hash2f(i + float2(1,1)), u.x), u.y);
}

half4 main(float2 fragCoord) {
    float2 uv     = fragCoord / iResolution;
    float  aspect = iResolution.x / iResolution.y;

    float3 color = float3(0.0);
    float  alpha = 0.0;

    // ── GOD RAYS FROM TOP-CENTRE ──────────────────────────────────────────
    float2 rayOrig = float2(0.5, -0.15);
    float2 toPixel = uv - rayOrig;
    float  rayDist = length(toPixel * float2(aspect, 1.0));
    float  rayAng  = atan(toPixel.x, toPixel.y);

    float noisyAng = rayAng + noise(float2(rayAng * 2.0, iTime * 0.08)) * 0.12;
    float rays  = max(0.0, sin(noisyAng * 13.0 + iTime * 0.12)) * 0.60
                + max(0.0, sin(noisyAng *  7.5 - iTime * 0.09)) * 0.35
                + max(0.0, sin(noisyAng * 20.0 + iTime * 0.18)) * 0.15;
    rays *= (1.0 - smoothstep(0.0, 1.4, rayDist));
    // Base coefficient (0.22) matches the pre-session dark-theme brightness exactly — the
    // ""too faint at max"" complaint was specifically about light theme (cream backdrop in the
    // reported screenshot), so the fix is a bigger light-only multiplier, not a base bump that
    // would brighten dark theme too, which was never reported as a problem.
    rays *= iIntensity * 0.22 * mix(2.8, 1.0, iDark);

    // Near-white/pale-green rays glow against a dark canvas but vanish into a light theme's own
    // background at any opacity; light theme gets a golden-green — sunlight mixed with foliage,
    // rather than a flat green.
    float3 rayColorDark  = float3(0.96, 1.00, 0.84);
    float3 rayColorLight = float3(0.72, 0.78, 0.34);
    float3 rayColor      = mix(rayColorLight, rayColorDark, iDark);
    color += rayColor * rays;
    alpha += rays;

    // ── BOKEH BLOSSOMS ────────────────────────────────────────────────────
    // Every blossom was the exact same flat colour before, which read as cheap/plasticky
    // (uniform solid dots) — each one now mixes independently between a green and a warm
    // gold-blush lean, so the cluster reads as varied little blossoms, not one stamped shape.
    float3 bokehGreenDark = float3(0.86, 1.00, 0.76);
    float3 bokehGreenLight = float3(0.58, 0.82, 0.40);
    float3 bokehWarmDark  = float3(1.00, 0.92, 0.66);
    float3 bokehWarmLight = float3(0.86, 0.62, 0.30);

    float3 bokehSum  = float3(0.0);
    float  bokehAlphaSum = 0.0;
    for (int i = 0; i < 12; i++) {
        float fi    = float(i);
        float px    = hash(fi * 7.3);
        float py    = hash(fi * 11.9);
        float size  = hash(fi * 5.3) * 0.042 + 0.016;
        float drift = sin(iTime * 0.17 + fi * 2.1) * 0.012
                    + sin(iTime * 0.09 + fi * 5.7) * 0.006;
        float2 d = (uv - float2(px + drift, py)) * float2(aspect, 1.0);

        // The wide falloff term reaches dist = size*2.8, and the noise warp can pull the
        // sample point in by at most ~0.28*size, so a blossom contributes nothing past
        // |d| = size*3.3. Reject before the two per-pixel noise() calls — the whole point,
        // since those two samples are this loop's entire cost.
        float reachB = size * 3.3;
        if (dot(d, d) >= reachB * reachB) continue;

        float warpA = noise(uv * 12.0 + float2(fi * 0.7, iTime * 0.05)) - 0.5;
        float warpB = noise(uv * 7.0  + float2(fi * 1.3, iTime * 0.07)) - 0.5;
        float2 warped = d + float2(warpA, warpB) * size * 0.55;

        float dist = length(warped);
        float b    = (1.0 - smoothstep(0.0, size, dist))
                   + (1.0 - smoothstep(0.0, size * 2.8, dist)) * 0.20;
        b *= (hash(fi * 17.1) * 0.45 + 0.45);

        float lean = hash(fi * 29.3);
        float3 green = mix(bokehGreenLight, bokehGreenDark, iDark);
        float3 warm  = mix(bokehWarmLight, bokehWarmDark, iDark);
        float3 thisBokehColor = mix(green, warm, lean * 0.6);

        bokehSum += thisBokehColor * b;
        bokehAlphaSum += b;
    }
    float bokeh = clamp(bokehAlphaSum, 0.0, 1.0);
    float3 bokehColor = bokehAlphaSum > 0.001 ? bokehSum / bokehAlphaSum : float3(0.0);
    // 0.35 base matches the pre-session dark-theme brightness; light-only multiplier does the
    // rest, same reasoning as the god rays above.
    float  bokehAlpha = bokeh * iIntensity * 0.35 * mix(2.8, 1.0, iDark);
    color += bokehColor * bokehAlpha;
    alpha += bokehAlpha;

    float clampedAlpha = clamp(alpha, 0.0, 0.70);
    float3 finalColor  = color * (clampedAlpha / max(alpha, 0.001));
    return half4(half3(finalColor), half(clampedAlpha));
}";

    /// <summary>
    /// Ten sparkles rise at 0.001 to 0.005 of the height per unit of iTime, with radii of 0.001 to
    /// 0.005. Each is a Gaussian exp(-mdd/(2.5*msz²)) scaled by a brightness of 0.5 to 1. At the
    /// 4.5*msz cut-off the Gaussian is exp(-8.1), about 0.0003. In light theme, alpha is boosted
    /// 1.5x and a deeper gold is used, so with iDark = 0 at full intensity the peak alpha is
    /// 0.42*1.5 = 0.63.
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
    for (int j = 0; j < 10; j++) {
        float fj   = float(j);
        float mpx  = hash(fj * 19.7);
        float mspy = hash(fj * 4.3) * 0.004 + 0.001;
        float mpy  = fract(hash(fj * 31.1) - iTime * mspy);
        float msw  = sin(iTime * 0.22 + fj * 3.1) * 0.020;
        float2 md  = (uv - float2(mpx + msw, mpy)) * float2(aspect, 1.0);
        float  msz = hash(fj * 11.3) * 0.004 + 0.001;
        float  mdd = dot(md, md);
        // Past |md| = msz*4.5 the Gaussian is below one 8-bit level; skip the exp().
        float  reach = msz * 4.5;
        if (mdd >= reach * reach) continue;
        motes += exp(-mdd / (msz * msz * 2.5))
               * (hash(fj * 7.7) * 0.5 + 0.5);
    }
    motes = clamp(motes, 0.0, 1.0);

    float3 moteColorDark  = float3(0.98, 0.98, 0.68);
    float3 moteColorLight = float3(0.86, 0.68, 0.14);
    float3 moteColor      = mix(moteColorLight, moteColorDark, iDark);
    float  moteAlpha = motes * iIntensity * 0.42 * mix(1.5, 1.0, iDark);
    return half4(half3(moteColor * moteAlpha), half(moteAlpha));
}";

    /// <summary>
    /// As in the other seasons, these statics are initialised once per type and must come after the
    /// SkSL strings they compile.
    /// </summary>
    private static readonly SkiaSharp.SKRuntimeEffect BackgroundShader =
        CompileShader(BackgroundSkSl, nameof(SpringEffect) + ".BG");

    private static readonly SkiaSharp.SKRuntimeEffect ForegroundShader =
        CompileShader(ForegroundSkSl, nameof(SpringEffect) + ".FG");

    protected override SkiaSharp.SKRuntimeEffect BgShader => BackgroundShader;
    protected override SkiaSharp.SKRuntimeEffect FgShader => ForegroundShader;

    /// <summary>
    /// Both SkSL programs declare iDark, so it is supplied regardless of which layer is being
    /// drawn.
    /// </summary>
    protected override void AddUniforms(SkiaSharp.SKRuntimeEffectUniforms u, bool isDark, EffectLayer layer)
        => AddDark(u, isDark);
}
