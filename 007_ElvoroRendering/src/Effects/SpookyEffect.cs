/*
 * Paints a particle overlay as a premultiplied SkSL shader. Up to fourteen tumbling chip-shaped
 * flakes drift down, up to eighteen small glowing motes drift up, and a slow low-frequency noise
 * glow sits behind both. Each particle's position, size, speed, tone and, for flakes, angle come
 * from hashes of its loop index. Pixels outside a particle's reach skip it before its heavier
 * shape math. Intensity decides how many particles exist, how fast they move and how opaque each
 * layer is, while iDark selects palettes. The effect is compiled once into a static shared
 * instance, and AddUniforms contributes only the theme value.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// Ghost-hunter flavour: angular soot/ash chips tumble down while a second
// element — glowing green-cyan mote dust —
// drifts up. The flakes are rough rotated RECTANGLES/chips (SDF boxes masked
// to be only mostly solid, chalky + soot-toned) rather than smooth circles, so
// the field reads as angular soot, slowly tumbling, "straight-line angly".
// Per-flake colour varies (warm soot ↔ cool ash, light ↔ dark), and the
// motes sit on a faint, slowly drifting ambient mood light.
internal sealed class SpookyEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// A flake index is present when its fixed hash reaches 1−mix(0.35, 1, intensity). A fixed
    /// subset shows at intensity 0 and every flake at 1, since step(0, h) is 1, so raising
    /// intensity only adds flakes. Each falls at 0.004–0.014 screen heights per unit of iTime,
    /// times 0.5–1.05, and wraps via fract. Its shape is the min-union of three rotated box SDFs.
    /// Colour enters a coverage-weighted average, so overlapping flakes blend rather than brighten.
    /// Motes use indices offset by 50 for distinct hashes. At their msz·9 cutoff the bloom term is
    /// exp(−4.5)·0.35 ≈ 0.004.
    /// </summary>
    private static readonly string SkSl = """
uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float sat(float x) { return clamp(x, 0.0, 1.0); }

float2 safeResolution() { return max(iResolution, float2(1.0)); }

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

float boxSdf(float2 p, float2 b) {
    float2 d = abs(p) - b;
    return length(max(d, 0.0)) + min(max(d.x, d.y), 0.0);
}

half4 main(float2 fragCoord) {
    float2 res = safeResolution();
    float2 uv = fragCoord / res;
    float aspect = res.x / res.y;

    float intensity = sat(iIntensity);

    // ── Angular soot flakes ───────────────────────────────────────────
    // Chunky chalky chips that tumble slowly and settle downward. In Skia
    // coords y grows down, so fract(base + t*speed) drifts the flake down.
    float soot = 0.0;
    float3 sootColor = float3(0.0);
    for (int i = 0; i < 14; i++) {
        float fi = float(i);

        // Density cull: intensity decides how many flakes are present, not
        // how much geometry each pixel walks.
        float spawn = step(1.0 - mix(0.35, 1.0, intensity), hash(fi * 91.31));
        if (spawn < 0.5) continue;

        float fx = hash(fi * 7.3);
        float speed = (hash(fi * 3.1) * 0.010 + 0.004) * mix(0.5, 1.05, intensity);
        float py = fract(hash(fi * 13.7) + iTime * speed);

        // Gentle lateral drift so they don't fall in dead-straight columns.
        float sway = sin(iTime * 0.20 + fi * 2.3) * 0.020
                   + sin(iTime * 0.11 + fi * 5.1) * 0.010;

        float2 pos = float2(fx + sway, py);
        float2 d = (uv - pos) * float2(aspect, 1.0);

        float size = hash(fi * 5.9) * 0.018 + 0.010;

        // Elongation: some flakes are near-square, some are long rectangles.
        float longness = mix(0.55, 1.85, hash(fi * 6.6));

        // The chip cluster + soft edge fades out by roughly size*(longness+1);
        // reject beyond that before the rotate / three-box SDF / chalk noise.
        // Rotation preserves length so |d| stands in for the rotated coord.
        float reach = size * (longness + 1.3);
        if (dot(d, d) >= reach * reach) continue;

        // Slow tumble — kept low so flakes read as holding an angle
        // ("straight-line angly") rather than spinning like pinwheels.
        float angle = hash(fi * 23.1) * 6.2831853
                    + iTime * (0.06 + hash(fi * 37.3) * 0.10);
        float c = cos(angle), s = sin(angle);
        float2 r = float2(d.x * c + d.y * s, -d.x * s + d.y * c);

        // Irregular soot chunk: three overlapping boxes at slight offsets and
        // aspects — a main body plus two stacked chips — so the silhouette
        // reads as a rough angular flake / long rectangle rather than one
        // clean square.
        float2 b1 = float2(size * mix(0.42, 0.78, hash(fi * 4.4)),
                           size * longness * mix(0.55, 0.90, hash(fi * 5.5)));
        float chip1 = boxSdf(r, b1);
        float chip2 = boxSdf(r - float2(size * 0.30, -size * 0.22),
                             float2(b1.x * 0.72, b1.y * 0.60));
        float chip3 = boxSdf(r - float2(-size * 0.26, size * 0.30),
                             float2(b1.x * 0.58, b1.y * 0.85));
        float sdf = min(min(chip1, chip2), chip3);

        // Crisp-ish edge keeps the corners angular rather than blobby.
        float shape = 1.0 - smoothstep(0.0, size * 0.14, sdf);

        // Chalky powder: break up the solid fill with fine noise so a flake
        // reads as matte soot, not a painted shape.
        float chalk = 0.70 + 0.30 * noise(r * 26.0 + fi);
        float bright = hash(fi * 17.1) * 0.40 + 0.60;

        // Per-flake colour: warm soot ↔ cool ash, and light chalk ↔ dark
        // cinder, so the field isn't one flat grey. Accumulated as premul
        // (colour weighted by coverage) into a running colour + coverage.
        float coverage = clamp(shape, 0.0, 1.0) * chalk * bright;
        float warmCool = hash(fi * 29.3);
        float3 warmSoot = mix(float3(0.34, 0.30, 0.27), float3(0.84, 0.80, 0.74), iDark);
        float3 coolAsh  = mix(float3(0.30, 0.32, 0.35), float3(0.76, 0.81, 0.88), iDark);
        float3 flakeTone = mix(warmSoot, coolAsh, warmCool) * mix(0.72, 1.15, hash(fi * 31.7));

        soot += coverage;
        sootColor += flakeTone * coverage;
    }
    // Coverage-weighted average flake colour (guard the empty case).
    sootColor = soot > 0.001 ? sootColor / soot : float3(0.0);

    // ── Second element: fine dust drifting UP ─────────────────────────
    // A contrasting layer to the falling flakes — tiny motes rising and
    // swaying, like fine ash lifting on the warm air. In Skia coords y grows
    // down, so subtracting time drifts them upward.
    float motes = 0.0;
    for (int j = 0; j < 18; j++) {
        float fj = float(j) + 50.0;

        float spawn = step(1.0 - mix(0.40, 0.96, intensity), hash(fj * 91.31));
        if (spawn < 0.5) continue;

        float mx = hash(fj * 7.3);
        float mspeed = (hash(fj * 3.1) * 0.008 + 0.005) * mix(0.5, 1.05, intensity);
        float my = fract(hash(fj * 13.7) - iTime * mspeed); // minus → rises
        float msway = sin(iTime * 0.22 + fj * 3.1) * 0.018;

        float2 md = (uv - float2(mx + msway, my)) * float2(aspect, 1.0);
        float msz = hash(fj * 5.9) * 0.0035 + 0.0015;

        float reach = msz * 9.0;
        float mdd = dot(md, md);
        if (mdd >= reach * reach) continue;

        // Core + a wider soft bloom so the motes actually glow rather than
        // sitting as hard dots.
        float mg = exp(-mdd / (msz * msz * 3.0))
                 + exp(-mdd / (msz * msz * 18.0)) * 0.35;
        motes += mg * (hash(fj * 17.1) * 0.5 + 0.5);
    }

    soot = clamp(soot, 0.0, 1.0);
    motes = clamp(motes, 0.0, 1.0);

    // Flake colour is the per-flake weighted average built above.
    float3 flakeColor = soot > 0.001 ? sootColor
                      : mix(float3(0.34, 0.33, 0.33), float3(0.80, 0.81, 0.82), iDark);

    // The rising motes glow a distinct ghostly spectral green-cyan, setting
    // them apart from the grey soot flakes.
    float3 moteColor = mix(float3(0.16, 0.30, 0.27), float3(0.52, 0.90, 0.76), iDark);

    // Ambient mood light: a faint, slow cool glow drifting across the scene so
    // it isn't just particles on black — soft atmosphere, kept very translucent.
    float amb = noise(uv * float2(1.3 * aspect, 1.3) + float2(iTime * 0.02, iTime * 0.012));
    float ambGlow = smoothstep(0.5, 0.92, amb);
    float3 ambColor = mix(float3(0.10, 0.13, 0.18), float3(0.16, 0.21, 0.29), iDark);
    float ambAlpha = ambGlow * 0.06 * mix(1.3, 1.0, iDark);

    // Light theme needs more coverage to register against its own backdrop.
    float lift = mix(1.7, 1.0, iDark);
    float flakeAlpha = soot  * mix(0.12, 0.24, intensity) * lift;
    float moteAlpha  = motes * mix(0.10, 0.18, intensity) * lift;

    // Premultiplied back-to-front composite: ambient glow, then glowing motes,
    // then the soot flakes on top.
    float outAlpha = ambAlpha;
    float3 outColor = ambColor * ambAlpha;

    outAlpha = moteAlpha + outAlpha * (1.0 - moteAlpha);
    outColor = moteColor * moteAlpha + outColor * (1.0 - moteAlpha);

    outAlpha = flakeAlpha + outAlpha * (1.0 - flakeAlpha);
    outColor = flakeColor * flakeAlpha + outColor * (1.0 - flakeAlpha);

    outAlpha = clamp(outAlpha, 0.0, mix(0.60, 0.72, iDark));
    return half4(half3(outColor), half(outAlpha));
}
""";

    // Compiled once per app domain.
    private static readonly SKRuntimeEffect Shader = AmbientEffectBase.CompileShader(SkSl, nameof(SpookyEffect));

    /// <summary>
    /// Shared compiled effect. Inside it, flakeAlpha is soot × 0.12–0.24 (by intensity) × lift, and
    /// moteAlpha is motes × 0.10–0.18 × lift. Lift is 1.7 in light theme and 1.0 in dark. At
    /// intensity 1 in light theme that is up to 0.408 and 0.306, with ambient at most 0.078.
    /// Composited with the over operator, a full mote over glow gives 0.360, and a full flake on
    /// top gives 0.621. The cap then trims that to 0.60, or 0.72 in dark theme.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    /// <summary>
    /// Passes the theme flag to the base helper AddDark. In the shader, iDark is a 0–1 weight. It
    /// swaps the soot, ash, mote and ambient palettes and the fallback flake colour. It also
    /// switches the opacity lift from 1.7 to 1.0 and moves the alpha cap from 0.60 to 0.72.
    /// </summary>
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark) => AddDark(u, isDark);
}
