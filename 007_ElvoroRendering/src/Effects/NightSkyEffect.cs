/*
 * Draws a night sky in two layers. A background SkSL shader paints a star field, a faint nebula
 * and, when iDark is 0, a dusk wash; the foreground shader returns transparent for every pixel.
 * Both shaders compile once into static effects, exposed through BgShader and FgShader.
 * AddUniforms receives the layer and adds the dark value only for the background, the one shader
 * that declares iDark. In the background shader, iDark blends every colour between twilight and
 * night. Intensity sets how many grid cells hold a star and how strong the wash and nebula are.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// Ambient night sky — full night on the dark editor, restrained early twilight on the light
// editor. A sparse jittered star field layered behind the text, a faint nebula and, on the
// light theme, a translucent dusk wash. The foreground layer draws nothing.
internal sealed class NightSkyEffect : DualLayerEffectBase
{
    private const string HashGlsl = "float hash(float2 p) { return fract(sin(dot(p, float2(123.45, 678.90))) * 43758.5453123); }";

    /// <summary>
    /// Stars use a grid of 14 cells per unit of height; a cell holds a star when its hash exceeds
    /// 0.90 − reveal. With iDark 1, reveal is 0.10 × intensity, so intensity 1 gives a threshold of
    /// 0.80, lighting roughly one cell in five. With iDark 0 and intensity 1, reveal is 0.13,
    /// giving a threshold of 0.77. Luminance scales by (seed − thresh) / (1 − thresh), so each star
    /// fades in from zero as the threshold passes it. Stars with a blink hash of 0.68 or more blink
    /// fully on and off. Intensity at or below 0.001 returns transparent early, and alpha is capped
    /// at 0.62 (twilight) or 0.90 (night).
    /// </summary>
    private const string BackgroundSkSl = """
        uniform float2 iResolution;
        uniform float  iTime;
        uniform float  iIntensity;
        uniform float  iDark;

        float hash(float2 p) { return fract(sin(dot(p, float2(123.45, 678.90))) * 43758.5453123); }
        float2 hash22Star(float2 p) {
            float x = fract(sin(dot(p, float2(41.7, 289.3))) * 24634.6345);
            float y = fract(sin(dot(p, float2(269.5, 183.3))) * 15731.7431);
            return float2(x, y);
        }

        float softNoise(float2 p) {
            float2 i = floor(p);
            float2 f = fract(p);
            float2 u = f * f * (3.0 - 2.0 * f);
            return mix(mix(hash(i + float2(0.0,0.0)), hash(i + float2(1.0,0.0)), u.x),
                       mix(hash(i + float2(0.0,1.0)), hash(i + float2(1.0,1.0)), u.x), u.y);
        }

        // Multi-octave value noise for a finer, less blocky nebula than a single softNoise sample.
        float nebFbm(float2 p) {
            float v = 0.0, a = 0.55;
            for (int i = 0; i < 5; i++) {
                v += a * softNoise(p);
                p = p * 2.03 + float2(37.1, 17.7);
                a *= 0.5;
            }
            return v;
        }

        // One jittered star field. `cells` sets density, `thresh` how many cells hold a star. The
        // pixel walks its own cell PLUS the eight neighbours, so a star's soft halo bleeds across cell
        // boundaries instead of being clipped at them — that clipping was the faint square outline
        // around each star. Each star is hash-placed inside its cell (no lattice), with per-star size,
        // brightness, twinkle phase and a subtle blue/warm tint. Layering several of these at
        // non-multiple densities is what reads as depth rather than one grid.
        float3 starField(float2 uv, float aspect, float cells, float thresh, float t,
                         float sizeMin, float sizeMax, float weight, float darkAmount) {
            float2 g = uv * float2(cells * aspect, cells);
            float2 gi = floor(g);
            float2 gf = fract(g);

            float3 acc = float3(0.0);
            for (int y = -1; y <= 1; y++) {
                for (int x = -1; x <= 1; x++) {
                    float2 nid = gi + float2(float(x), float(y));
                    float seed = hash(nid);
                    if (seed <= thresh) continue;

                    // Star position inside its own cell, expressed relative to this pixel's cell. Full-cell
                    // jitter (×1.0) lets stars sit anywhere — including near/over cell edges, which the 3×3
                    // neighbour walk resolves — so the placement never reads as a regular lattice.
                    float2 jit = (hash22Star(nid) - 0.5) * 1.0;
                    float2 starLocal = float2(float(x), float(y)) + 0.5 + jit;
                    float dist = length(gf - starLocal);

                    float sizeVary = mix(sizeMin, sizeMax, hash(nid + float2(5.1, 9.7)));
                    float bright = mix(0.45, 1.35, hash(nid + float2(13.3, 2.2)));
                    // Twinkle is the sky's main life (no drift, no shooting stars), so it's fairly obvious:
                    // a deeper gentle swing for most stars, and more stars that blink fully on/off.
                    float ph = sin(t * mix(0.16, 0.52, hash(nid + float2(2.7, 8.1))) + seed * 6.2831853);
                    float gentle = 0.58 + 0.42 * ph;                    // deeper twinkle
                    float blink = smoothstep(-0.05, 0.85, ph);          // stronger on/off swing
                    float isBlinker = step(0.68, hash(nid + float2(6.4, 1.9))); // more blinkers
                    float twinkle = mix(gentle, blink, isBlinker);

                    float core = exp(-dist / sizeVary);
                    // Halo kept tight (×2.2) so it decays to zero INSIDE the 3x3 window even for the bigger
                    // stars — a wider bloom leaks past the window edge and clips into a faint box outline.
                    float halo = exp(-dist / (sizeVary * 2.2)) * 0.30;
                    float lum = (core + halo) * twinkle * bright * (seed - thresh) / (1.0 - thresh);

                    // Full night keeps restrained periwinkle/champagne light. Early twilight uses deeper
                    // periwinkle and dusty rose so stars contrast a pale editor without becoming white pinpoints.
                    float tint = hash(nid + float2(19.3, 4.4));
                    float3 cool = mix(float3(0.25, 0.30, 0.59), float3(0.73, 0.77, 0.94), darkAmount);
                    float3 warm = mix(float3(0.59, 0.26, 0.44), float3(0.98, 0.88, 0.70), darkAmount);
                    float3 col = mix(cool, warm, tint);
                    acc += col * lum;
                }
            }
            return acc * weight;
        }

        // Ultra-fine pinpoint dust: a very dense, very small single-cell layer. Its glow radius is far
        // under half a cell, so it never reaches a boundary and needs no neighbour walk — cheap detail
        // that lifts the apparent resolution.
        float3 starDust(float2 uv, float aspect, float cells, float thresh, float t, float weight) {
            float2 g = uv * float2(cells * aspect, cells);
            float2 id = floor(g);
            float2 local = fract(g) - 0.5;
            float seed = hash(id);
            if (seed <= thresh) return float3(0.0);
            float2 jit = (hash22Star(id) - 0.5) * 0.95;
            float dist = length(local - jit);
            float size = mix(0.018, 0.034, hash(id + float2(5.1, 9.7)));
            float tw = 0.74 + 0.26 * sin(t * mix(0.16, 0.48, hash(id + float2(3.0, 7.0))) + seed * 6.2831853);
            float lum = exp(-dist / size) * tw * (seed - thresh) / (1.0 - thresh);
            return float3(0.82, 0.88, 1.0) * lum * weight;
        }

        half4 main(float2 fragCoord) {
            float2 uv = fragCoord / iResolution;
            float aspect = iResolution.x / iResolution.y;
            if (iIntensity <= 0.001) return half4(0.0);

            // Light theme is early twilight rather than literal daylight: a translucent periwinkle-to-dusty-
            // rose wash lets the theme surface breathe through. Dark theme stays open, full night.
            float twilight = 1.0 - iDark;
            float horizon = smoothstep(0.08, 1.0, uv.y);
            float3 duskColor = mix(float3(0.385, 0.43, 0.715), float3(0.68, 0.395, 0.60), horizon);
            float duskAlpha = twilight * sqrt(iIntensity) * mix(0.28, 0.18, horizon);

            // ── Component 1: a handful of soft, larger stars ──────────────────────
            // Simplified to match the airy, few-elements feel of the seasonal effects: no fine pinpoint
            // dust, fewer + bigger stars in lots of open black. Intensity controls COUNT only (threshold
            // tightens); present stars keep full brightness.
            float reveal = mix((0.085 + 0.045 * iIntensity * iIntensity) * iIntensity,
                               0.10 * iIntensity, iDark);
            float starWeight = mix(1.12, 1.15, iDark);
            float3 stars = starField(uv, aspect, 14.0, 0.90 - reveal, iTime, 0.075, 0.150,
                                     starWeight, iDark);

            // ── Component 2: faint nebula wisps ───────────────────────────────────
            float2 nebUv = uv * float2(1.8 * aspect, 1.8) + float2(iTime * 0.010, iTime * 0.005);
            float neb = nebFbm(nebUv);
            float nebForm = smoothstep(0.60, 0.95, neb);
            float3 nebCool = mix(float3(0.317, 0.349, 0.635), float3(0.14, 0.18, 0.38), iDark);
            float3 nebWarm = mix(float3(0.592, 0.296, 0.508), float3(0.26, 0.14, 0.40), iDark);
            float3 nebColor = mix(nebCool, nebWarm, neb);
            float nebAlpha = nebForm * 0.12 * mix(0.55, 1.0, iIntensity);

            float starLum = max(max(stars.r, stars.g), stars.b);
            float3 col = duskColor * duskAlpha + stars + nebColor * nebAlpha;
            float alpha = clamp(duskAlpha + starLum + nebAlpha, 0.0, mix(0.62, 0.90, iDark));
            return half4(half3(col), half(alpha));
        }
        """;

    private const string Hash22StarGlsl = """
        float2 hash22Star(float2 p) {
            float x = fract(sin(dot(p, float2(41.7, 289.3))) * 24634.6345);
            float y = fract(sin(dot(p, float2(269.5, 183.3))) * 15731.7431);
            return float2(x, y);
        }
        """;

    /// <summary>
    /// Foreground layer: returns transparent for every pixel. It declares no iDark uniform, only
    /// resolution, time and intensity.
    /// </summary>
    private const string ForegroundSkSl = """
        uniform float2 iResolution;
        uniform float  iTime;
        uniform float  iIntensity;

        half4 main(float2 fragCoord) {
            return half4(0.0);
        }
        """;

    /// <summary>
    /// Each layer's shader compiles once, at type initialization, under its own name, and all
    /// instances share both effects.
    /// </summary>
    private static readonly SKRuntimeEffect BackgroundShader =
        CompileShader(BackgroundSkSl, "NightSkyEffect.BG");
    /// <summary>
    /// Foreground counterpart, compiled the same way.
    /// </summary>
    private static readonly SKRuntimeEffect ForegroundShader =
        CompileShader(ForegroundSkSl, "NightSkyEffect.FG");

    /// <summary>
    /// Supplies the star, nebula and dusk shader for the background layer.
    /// </summary>
    protected override SKRuntimeEffect BgShader => BackgroundShader;
    /// <summary>
    /// Supplies the foreground shader, which draws nothing.
    /// </summary>
    protected override SKRuntimeEffect FgShader => ForegroundShader;

    /// <summary>
    /// The layer argument lets the two shaders receive different uniform sets.
    /// </summary>
    protected override void AddUniforms(
        SKRuntimeEffectUniforms u, bool isDark, EffectLayer layer)
    {
        // Only the background shader declares iDark, so the foreground layer gets no dark value
        // here.
        if (layer == EffectLayer.Background) AddDark(u, isDark);
    }
}
