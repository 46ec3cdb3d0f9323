/*
 * Draws drifting fog behind content from one SkSL runtime shader, which is compiled once into a
 * static SKRuntimeEffect and exposed through EffectShader. AddUniforms supplies only the dark
 * value, through AddDark. In the shader, intensity is clamped to 0..1. Its square root lowers the
 * thresholds that two fbm noise layers must clear, so more of the screen fills, while its raw
 * value lowers opacity. iDark chooses the fog tint, the opacity multiplier and the opacity cap.
 * The front layer is composited over the back layer before the shader returns premultiplied
 * colour.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// Drifting background fog: two layers of soft, slow-moving wisps rendered behind content.
internal sealed class FogEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// Worked case at intensity 0.25: coverageIntensity is 0.5, so thBack = 0.45 and thFront =
    /// 0.57. The fbm value, at most 0.55 + 0.275 + 0.1375 = 0.9625, must pass 0.44 or 0.56 before a
    /// layer shows. base is 0.34 × 0.93 = 0.316 when iDark is 1, and 2.4 times that, 0.759, when
    /// iDark is 0. With aFront 0.3 and aBack 0.2, the over-composite gives 0.3 + 0.2 × 0.7 = 0.44,
    /// before the cap of 0.62 (light) or 0.52 (dark). Time is scaled by 0.02, so the back layer
    /// moves 0.026 noise units per time unit.
    /// </summary>
    private const string SkSl = """
        uniform float2 iResolution;
        uniform float  iTime;
        uniform float  iIntensity;
        uniform float  iDark;

        float hash2f(float2 p) { return fract(sin(dot(p, float2(127.1, 311.7))) * 43758.5453); }
        float noise(float2 p) {
            float2 i = floor(p); float2 f = fract(p);
            float2 u = f * f * (3.0 - 2.0 * f);
            return mix(mix(hash2f(i),               hash2f(i + float2(1,0)), u.x),
                       mix(hash2f(i + float2(0,1)), hash2f(i + float2(1,1)), u.x), u.y);
        }

        // 3-octave FBM: enough structure for wispy tendrils without photoreal
        // volumetric smoke detail.
        float fbm(float2 p) {
            float v = 0.0, a = 0.55;
            float2 shift = float2(100.0, 0.0);
            for (int i = 0; i < 3; i++) {
                v += a * noise(p);
                p  = p * 2.10 + shift;
                a *= 0.500;
            }
            return v;  // range ~[0, 1]
        }

        half4 main(float2 fragCoord) {
            // Native Skia coords: Y=0 top, Y=1 bottom — no inversion
            float2 uv = fragCoord / iResolution;
            float  aspect = iResolution.x / iResolution.y;
            float  t = iTime * 0.02;
            float  intensity = clamp(iIntensity, 0.0, 1.0);
            float  coverageIntensity = sqrt(intensity);

            // Intensity controls how MUCH fog there is, not just its opacity: a lower
            // setting raises the wisp threshold so fewer strands clear it (more open
            // sky), a higher setting lowers it so the clouds fill in.
            float  thBack  = mix(0.60, 0.30, coverageIntensity);
            float  thFront = mix(0.70, 0.44, coverageIntensity);

            // Shared gentle curl so the wisps aren't dead-straight bands.
            float2 warp = float2(fbm(uv * float2(2.0 * aspect, 2.0) + t),
                                 fbm(uv * float2(2.0 * aspect, 2.0) + float2(5.2, -t))) - 0.5;

            // TWO distinct cloud layers, horizontally-stretched into drifting wisps
            // (x compressed, y expanded = wide thin tendrils). A broad, slow bank
            // behind; finer, faster wisps in front — the parallax between them reads
            // as depth / distinct cloud strata rather than one flat sheet.
            float2 pBack = float2(uv.x * aspect * 0.9, uv.y * 2.6);
            pBack.x += t * 1.3;
            pBack.y += sin(t * 1.1 + uv.x * 2.5) * 0.15;
            pBack += warp * float2(0.6, 0.9);
            float back = smoothstep(thBack - 0.01, thBack + 0.41, fbm(pBack));

            float2 pFront = float2(uv.x * aspect * 1.5, uv.y * 5.5);
            pFront.x += t * 2.7;
            pFront.y += sin(t * 1.7 + uv.x * 3.5) * 0.20;
            pFront += warp * float2(0.8, 1.1);
            float front = smoothstep(thFront - 0.01, thFront + 0.37, fbm(pFront));

            // Dark canvases lift into soft grey; light pages receive a warm charcoal
            // shadow veil instead of pale fog. iDark is 0 for light and 1 for dark.
            float3 fogOnDark  = float3(0.86, 0.86, 0.84);
            float3 fogOnLight = float3(0.26, 0.24, 0.22);
            float3 cloudColor = mix(fogOnLight, fogOnDark, iDark);

            // Higher intensity fills more of the scene via the thresholds above while
            // lowering local contrast, so denser fog envelops instead of whitening it.
            float base   = 0.34 * mix(1.0, 0.72, intensity) * mix(2.4, 1.0, iDark);
            float aBack  = back  * base * 0.65;
            float aFront = front * base;

            // Composite front over back (premultiplied); back layer slightly dimmer for depth.
            float opacity = aFront + aBack * (1.0 - aFront);
            opacity = clamp(opacity, 0.0, mix(0.62, 0.52, iDark));
            float3 col = cloudColor * (aFront + 0.85 * aBack * (1.0 - aFront));

            return half4(half3(col), half(opacity));
        }
        """;

    /// <summary>
    /// Static readonly, so the source is compiled once when the type initializes, and every
    /// instance shares the resulting effect.
    /// </summary>
    private static readonly SKRuntimeEffect Shader = CompileShader(SkSl, nameof(FogEffect));

    /// <summary>
    /// Hands the single compiled fog shader to the base class.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    /// <summary>
    /// Only the dark value is added here. The shader uses iDark as a blend weight for its tint, its
    /// opacity multiplier and its opacity cap.
    /// </summary>
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark)
        => AddDark(u, isDark);
}
