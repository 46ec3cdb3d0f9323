/*
 * Draws the autumn scene with two SkSL runtime shaders: a background of small golden motes
 * drifting upward over a faint parchment wash that appears only in light theme, and a foreground
 * of spinning, noise-warped leaves falling down the view. Both shaders are compiled once into
 * static effects and exposed through the BgShader and FgShader overrides. AddUniforms supplies the
 * dark-theme uniform to the background pass only. Each shader returns premultiplied output,
 * meaning colour already multiplied by alpha, alongside that alpha.
 */
namespace Elvoro.Rendering.Effects.Season;

/// <summary>
/// Autumn: background — slow tiny golden motes (Gaussian bloom);
/// foreground — organic warped "cozy autumn" leaves.
/// </summary>
internal sealed class AutumnEffect : DualLayerEffectBase
{
    /// <summary>
    /// Each of the fifteen motes takes fixed per-index values from hash: a column, a rise speed of
    /// 0.003 to 0.013 of the height per unit of iTime, a radius of 0.002 to 0.009 and a brightness
    /// of 0.5 to 1. Subtracting iTime*speed inside fract makes y shrink and wrap, so each mote
    /// climbs and re-enters at the bottom. At the cut-off, the bloom is exp(-64/9)*0.30, about
    /// 0.00025. The wash goes under the motes by the over rule; with iDark = 0 and intensity 1 it
    /// sits at 0.125 to 0.14 alpha.
    /// </summary>
    private static readonly string BackgroundSkSl = @"uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float hash(float n) { return fract(sin(n) * 43758.5453); }

half4 main(float2 fragCoord) {
    float2 uv     = fragCoord / iResolution;
    float  aspect = iResolution.x / iResolution.y;

    float motes = 0.0;
    for (int i = 0; i < 15; i++) {
        float  fi    = float(i);
        float  px    = hash(fi * 7.3);
        float  speed = hash(fi * 3.1) * 0.010 + 0.003;
        float  sway  = sin(iTime * 0.38 + fi * 2.1) * 0.024
                      + sin(iTime * 0.19 + fi * 5.3) * 0.010;
        float  py    = fract(hash(fi * 13.7) - iTime * speed);
        float2 pos   = float2(px + sway, py);
        float  size  = hash(fi * 5.9) * 0.007 + 0.002;
        float2 d     = (uv - pos) * float2(aspect, 1.0);
        float  dd    = dot(d, d);
        // The bloom's Gaussian tail is the widest term; past |d| = size*8 it and the
        // core are both far below one 8-bit level, so those pixels can skip the two
        // exp() calls entirely with no visible change.
        float  reach = size * 8.0;
        if (dd >= reach * reach) continue;
        float  core  = exp(-dd / (size * size) * 2.8);
        float  bloom = exp(-dd / (size * size * 9.0)) * 0.30;
        motes       += (core + bloom) * (hash(fi * 17.1) * 0.50 + 0.50);
    }
    motes = clamp(motes, 0.0, 1.0);

    // Already a fairly saturated orange-gold and was left alone through the earlier light-theme
    // pass since it read fine as-is, but pushed a bit richer/more golden here per request.
    float3 moteColorDark  = float3(1.00, 0.78, 0.32);
    float3 moteColorLight = float3(0.80, 0.56, 0.08);
    float3 moteColor      = mix(moteColorLight, moteColorDark, iDark);
    float  moteAlpha = motes * iIntensity * 0.52;

    // Warm neutral base wash, light theme only: a dark theme's own backdrop already gives the
    // orange motes/leaves something moody and warm to sit in, but a light theme's cream/white
    // canvas gives them nothing — a soft, low-contrast parchment tint underneath provides that
    // same cozy grounding. Fades out completely as iDark rises, so dark theme is untouched.
    float washVary    = 0.85 + 0.15 * sin(uv.x * 2.3 + iTime * 0.03) * cos(uv.y * 1.7 - iTime * 0.02);
    float3 washColor  = float3(0.80, 0.66, 0.44);
    float  washOpacity = (0.09 + 0.05 * washVary) * (1.0 - iDark) * clamp(iIntensity, 0.0, 1.0);

    float  outAlpha = moteAlpha + washOpacity * (1.0 - moteAlpha);
    float3 outColor = moteColor * moteAlpha + washColor * washOpacity * (1.0 - moteAlpha);
    return half4(half3(outColor), half(outAlpha));
}";

    /// <summary>
    /// Seven leaves fall via fract(hash + iTime*lspd), with lspd from 0.002 to 0.009, and sway
    /// sideways by up to 0.077. Each has an lsize of 0.012 to 0.034 and spins from a random start
    /// at 0.15 to 0.40 radians per unit of iTime. leafSdf unions a narrow ellipse, 0.42 by 1 times
    /// lsize, with a smaller lobe offset by (0.18, 0.22) times lsize. Both are measured in each
    /// ellipse's normalised units. The rib adds up to 0.55 along local x = 0 and fades toward the
    /// ellipse edge.
    /// </summary>
    private static readonly string ForegroundSkSl = @"uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;

float hash(float n) { return fract(sin(n) * 43758.5453); }

float2 hash22(float2 p) {
    float3 q = fract(float3(p.xyx) * float3(443.897, 441.423, 437.195));
    q += dot(q, q.yzx + 19.19);
    return fract((q.xx + q.yz) * q.zy);
}

float noise(float2 p) {
    float2 i = floor(p), f = fract(p);
    float2 u = f * f * (3.0 - 2.0 * f);
    float2 h0 = hash22(i), h1 = hash22(i + float2(1,0));
    float2 h2 = hash22(i + float2(0,1)), h3 = hash22(i + float2(1,1));
    return mix(mix(h0.x, h1.x, u.x), mix(h2.x, h3.x, u.x), u.y);
}

float leafSdf(float2 d, float size) {
    float2 q1 = d / float2(size * 0.42, size);
    float  d1 = length(q1) - 1.0;
    float2 p2 = d - float2(size * 0.18, size * 0.22);
    float2 q2 = p2 / float2(size * 0.32, size * 0.70);
    float  d2 = length(q2) - 1.0;
    return min(d1, d2);
}

half4 main(float2 fragCoord) {
    float2 uv     = fragCoord / iResolution;
    float  aspect = iResolution.x / iResolution.y;

    float leaves = 0.0;
    for (int j = 0; j < 7; j++) {
        float  fj    = float(j);
        float  lx    = hash(fj * 11.3);
        float  lspd  = hash(fj * 5.7) * 0.007 + 0.002;
        float  swayX = sin(iTime * 0.14 + fj * 3.7) * 0.055
                      + sin(iTime * 0.28 + fj * 1.9) * 0.022;
        float  ly    = fract(hash(fj * 19.1) + iTime * lspd);
        float2 lpos  = float2(lx + swayX, ly);
        float  lsize = hash(fj * 7.3) * 0.022 + 0.012;

        float2 d  = (uv - lpos) * float2(aspect, 1.0);
        // A leaf spans at most ~lsize from its centre; the noise warp nudges the
        // sample point by <=0.018 and the edge smoothstep adds 0.004, so nothing
        // past |d| = lsize + 0.04 contributes. Reject before the noise() warp and
        // the two-ellipse SDF — rotation below preserves length, so |d| == |lr|.
        float reach = lsize + 0.04;
        if (dot(d, d) >= reach * reach) continue;

        float angle = hash(fj * 23.1) * 6.28 + iTime * (0.15 + hash(fj * 41.1) * 0.25);
        float c = cos(angle), s = sin(angle);
        float2 lr = float2(d.x * c + d.y * s, -d.x * s + d.y * c);

        float warp = noise(lr * 18.0 + float2(iTime * 0.5, fj)) * 0.018;
        float2 lw  = lr + float2(warp, warp * 0.5);

        float sdf  = leafSdf(lw, lsize);
        float leaf = 1.0 - smoothstep(-0.001, 0.004, sdf);
        float rib  = (1.0 - smoothstep(0.0, lsize * 0.08, abs(lw.x)))
                   * (1.0 - smoothstep(0.0, 1.0, length(lr / float2(lsize * 0.4, lsize))))
                   * 0.55;
        leaves += clamp(leaf + rib, 0.0, 1.0);
    }
    leaves = clamp(leaves, 0.0, 1.0);

    float3 leafColor = float3(0.95, 0.52, 0.12);
    float  leafAlpha = leaves * iIntensity * 0.60;
    return half4(half3(leafColor * leafAlpha), half(leafAlpha));
}";

    /// <summary>
    /// Static initialisers run in textual order, so the SkSL strings must stay declared above these
    /// fields or CompileShader would be handed null. Each effect is built once per type and shared
    /// by every instance.
    /// </summary>
    private static readonly SkiaSharp.SKRuntimeEffect BackgroundShader =
        CompileShader(BackgroundSkSl, nameof(AutumnEffect) + ".BG");

    private static readonly SkiaSharp.SKRuntimeEffect ForegroundShader =
        CompileShader(ForegroundSkSl, nameof(AutumnEffect) + ".FG");

    /// <summary>
    /// These return the cached statics, so reading them never triggers a recompile.
    /// </summary>
    protected override SkiaSharp.SKRuntimeEffect BgShader => BackgroundShader;
    protected override SkiaSharp.SKRuntimeEffect FgShader => ForegroundShader;

    /// <summary>
    /// The foreground SkSL declares only iResolution, iTime and iIntensity, so AddDark is called
    /// only for the background layer, whose shader declares iDark.
    /// </summary>
    protected override void AddUniforms(SkiaSharp.SKRuntimeEffectUniforms u, bool isDark, EffectLayer layer)
    {
        // Only the motes (background layer) use iDark — the foreground leaves read the
        // same warm colour regardless of the backdrop, so don't feed it the extra uniform.
        if (layer == EffectLayer.Background) AddDark(u, isDark);
    }
}
