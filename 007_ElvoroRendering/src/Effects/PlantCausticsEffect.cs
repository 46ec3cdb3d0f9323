/*
 * Builds a translucent sun-dapple overlay as an SkSL runtime shader. Twelve hashed leaf ellipses
 * hang from the top edge near the left or right side. Their summed coverage forms a shadow mask,
 * and the gaps that mask leaves become golden light that fades out toward the bottom. The source
 * is compiled once into a static effect that EffectShader returns, and AddUniforms contributes
 * only the theme value through AddDark.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// Foliage leaves block direct sunlight. The bright negative spaces between and
// around them are caustics — light refracted and concentrated through those
// gaps. Render as shadow shapes: leaf blobs darken and broken light patches
// emerge at the perimeter of each shadow. Origin: top ceiling, both side
// gutters, subtle wind sway.
internal sealed class PlantCausticsEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// Per pixel, each of 12 leaves gets a hashed centre. Before sway, side 0.03 gives cx
    /// 0.023–0.243, side 0.97 gives 0.757–0.977, and cy runs from −0.06 to 0.24. Width is 0.05–0.13
    /// and height 2.2–2.9 times that. Pixels beyond leafH*0.9+0.02 skip the leaf. Inside that
    /// reach, the tilted, noise-warped elliptical distance through smoothstep(0.10, 0.88) adds 1
    /// near the centre, falling to 0. The clamped sum drives both layers: an open pixel gets dapple
    /// 1, and a fully covered one about 0.18^3.2 ≈ 0.004. Dark theme multiplies shadow opacity by
    /// zero.
    /// </summary>
    private static readonly string SkSl = """
uniform float2 iResolution;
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
    // Native Skia coords: Y=0 top, Y=1 bottom — no inversion
    float2 uv = fragCoord / iResolution;
    float  aspect = iResolution.x / iResolution.y;

    float globalSwayX = sin(iTime * 0.33) * 0.022;
    float globalSwayY = cos(iTime * 0.24) * 0.011;

    float shadowAccum = 0.0;

    for (int i = 0; i < 12; i++) {
        float fi = float(i);

        // Alternate between left/right gutter placement
        float sidePlacement = (hash(fi * 3.7) > 0.5) ? 0.03 : 0.97;

        // Leaves hang from the TOP ceiling in native coords (Y≈0 = top)
        float cx = mix(sidePlacement, hash(fi * 7.3), 0.22) + globalSwayX;
        float cy = hash(fi * 11.9) * 0.30 - 0.06 + globalSwayY; // near Y=0 (top edge)

        float2 center = float2(cx, cy);
        float2 d      = (uv - center) * float2(aspect, 1.0);

        float leafW = hash(fi * 5.9) * 0.08 + 0.05;
        float leafH = leafW * (hash(fi * 14.2) * 0.7 + 2.2);

        // The silhouette fades out at length(rw/(leafW,leafH)) = 0.88, whose
        // farthest reach from the centre is leafH*0.88 along the long axis;
        // the edge warp adds <=0.016. Rotation below preserves length, so
        // reject on |d| (the vast lower-screen majority) before the noise()
        // warp and the smoothstep silhouette.
        float reach = leafH * 0.9 + 0.02;
        if (dot(d, d) >= reach * reach) continue;

        float flutter  = hash(fi * 2.1) * 0.55 + 0.28;
        float wobble   = sin(iTime * flutter + fi * 1.5) * 0.052;

        float angle = (sidePlacement < 0.5) ? -0.48 + wobble : 0.48 - wobble;
        float c = cos(angle), s = sin(angle);
        float2 r = float2(d.x * c + d.y * s, -d.x * s + d.y * c);

        // FBM edge turbulence: leaf silhouettes have organic serrated edges
        float warp = noise(r * 14.0 + float2(iTime * 0.3, fi)) * 0.016;
        float2 rw  = r + float2(warp, warp * 0.5);

        float leafShape = 1.0 - smoothstep(0.10, 0.88, length(rw / float2(leafW, leafH)));
        shadowAccum += clamp(leafShape, 0.0, 1.0);
    }

    shadowAccum = clamp(shadowAccum, 0.0, 1.0);

    // Bright caustic patches emerge in the negative space between leaves
    float leafNoise   = noise(uv * 5.5 + float2(0.0, iTime * 0.025)) * 0.18 + 0.82;
    float dapple      = pow(1.0 - shadowAccum * leafNoise, 3.2);

    // Fade caustics toward the bottom (away from the light source) — pulled
    // up slightly from 0.50, barely past where this started (0.45).
    dapple *= smoothstep(1.0, 0.3, uv.y);

    // Sunbeam highlight stays golden in both themes.
    float3 sunbeamDark  = float3(1.00, 0.95, 0.80);
    float3 sunbeamLight = float3(0.88, 0.70, 0.28);
    float3 sunbeamColor = mix(sunbeamLight, sunbeamDark, iDark);
    float  opacity      = dapple * (0.10 + 0.20 * iIntensity);
    opacity = clamp(opacity, 0.0, 0.45);


    // Real dappled daylight is contrast between bright gaps AND the dark leaf
    // shadow between them — this effect only ever drew the bright half, so on a
    // light backdrop the highlight had nothing to contrast against and washed
    // out. shadowAccum (the leaf silhouette mask) already exists; give it an
    // actual, clearly brown low-alpha presence instead of only shaping where
    // light isn't.
    // A dark, low-saturation brown diluted at low alpha over a light backdrop
    // doesn't read as "brown" at all — the per-channel gap (R vs B) shrinks
    // proportionally with alpha, so it just looks like a neutral grey darkening
    // (this is what "why is it white/grey" was: darkening the raw colour alone
    // doesn't help when alpha dilutes away the hue). Fix is a genuinely
    // saturated sienna brown AND meaningfully more opacity, not just a darker
    // RGB triple.
    float3 shadowColor   = float3(0.42, 0.24, 0.09);
    float  shadowOpacity = clamp(shadowAccum * (0.10 + 0.16 * iIntensity), 0.0, 0.38)
                          * (1.0 - iDark);

    // Premultiplied "shadow under, dapple over" composite in one pass.
    float  outAlpha = clamp(opacity + shadowOpacity * (1.0 - opacity), 0.0, 1.0);
    float3 outColor = sunbeamColor * opacity + shadowColor * shadowOpacity * (1.0 - opacity);

    return half4(half3(outColor), half(outAlpha));
}
""";

    // Compiled once per app domain.
    private static readonly SKRuntimeEffect Shader = AmbientEffectBase.CompileShader(SkSl, nameof(PlantCausticsEffect));

    /// <summary>
    /// Every instance returns the same compiled effect, so draws differ only in their uniforms, and
    /// all motion comes from iTime. Across intensity 0–1 the sunbeam opacity runs 0.10–0.30 and the
    /// shadow opacity 0.10–0.26, so the 0.45 and 0.38 caps only bind above intensity 1.75. At
    /// intensity 0.5, open top-of-screen sky gets alpha 0.2, and a fully covered leaf pixel in
    /// light theme gets about 0.18.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    // Brightness of the sunbeam tint is tuned per theme (warm light against a
    // lit backdrop vs. a white highlight against a dark one).
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark) => AddDark(u, isDark);
}
