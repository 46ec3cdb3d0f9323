/*
 * Draws falling snowflakes with a runtime shader for a background-only seasonal effect. The SkSL
 * source is compiled once into a static effect that every instance shares, and the base class
 * reads it through EffectShader, while AddUniforms passes the dark-theme flag along. Inside the
 * shader, up to 32 seeded flakes fall, sway and tumble. Intensity sets how many flakes appear and
 * how opaque they are, and the dark value picks the colour and the opacity cap. A resolution under
 * one pixel falls back to 1280 by 720, so uv and aspect never divide by zero.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects.Season;

/// <summary>
/// Supplies only the shader and its dark-theme uniform; everything else it needs comes from
/// BackgroundOnlyEffectBase.
/// </summary>
internal sealed class WinterEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// Each flake i takes its position, speed, size, brightness, spin and arm count from hash(i *
    /// k) with its own constant k, so every flake is the same from frame to frame and only iTime
    /// moves it. Density is pow(smoothstep(0.04, 1, intensity), 1.85). At intensity 0.04 or below
    /// density is 0, and since hash lies in [0, 1), step(1, hash) is 0 and no flake spawns. At 0.5
    /// density is about 0.25, so only flakes whose hash is about 0.75 or more appear, and at 1 all
    /// 32 do. The fract on py wraps a flake from the bottom edge back to the top.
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

        // SDF of one thin arm aligned along the y-axis.
        float armSdf(float2 p, float len, float wid) {
            float2 q = float2(abs(p.x) - wid, abs(p.y) - len);
            return length(max(q, 0.0)) + min(max(q.x, q.y), 0.0);
        }

        // Variable-arm snow crystal.
        // NOTE: because armSdf uses abs(p.y), each arm axis creates 2 visible spokes.
        // arms = 2 -> 4 spokes
        // arms = 3 -> 6 spokes
        // arms = 4 -> 8 spokes
        // arms = 5 -> 10 spokes
        // arms = 6 -> 12 spokes
        float crystalSdf(float2 p, float size, int arms, float angleOffset) {
            float d = 9999.0;

            for (int arm = 0; arm < 6; arm++) {
                if (arm < arms) {
                    float a = angleOffset + float(arm) * 3.14159265 / float(arms);

                    float c = cos(a);
                    float s = sin(a);

                    float2 r = float2(
                        p.x * c + p.y * s,
                        -p.x * s + p.y * c
                    );

                    // Slight arm-width variation per axis.
                    float armRand = hash(float(arm) * 19.7 + float(arms) * 4.1);
                    float armWidth = size * mix(0.075, 0.135, armRand);

                    d = min(d, armSdf(r, size, armWidth));
                }
            }

            return d;
        }

        half4 main(float2 fragCoord) {
            float2 res = iResolution;

            if (res.x < 1.0 || res.y < 1.0) {
                res = float2(1280.0, 720.0);
            }

            float2 uv = fragCoord / res;
            float aspect = res.x / res.y;

            float intensity = clamp(iIntensity, 0.0, 1.0);

            // Nonlinear density so low intensity is much emptier.
            float density = pow(smoothstep(0.04, 1.0, intensity), 1.85);

            float snow = 0.0;

            // Max possible flakes. Density decides how many are visible.
            for (int i = 0; i < 32; i++) {
                float fi = float(i);

                float spawn = step(1.0 - density, hash(fi * 91.31));

                // A culled flake (spawn == 0) used to still run the full arm-loop
                // SDF and then multiply the result by zero — pure waste that scaled
                // with how many flakes intensity had turned off. Skip it outright.
                if (spawn < 0.5) continue;

                float px = hash(fi * 7.3);

                float speed = hash(fi * 3.1) * 0.013 + 0.004;
                speed *= mix(0.35, 1.15, density);

                // In Skia coords, y increases downward, so this falls down.
                float py = fract(hash(fi * 13.7) + iTime * speed);

                // Lateral wobble.
                float swayA = sin(iTime * 0.28 + fi * 2.9) * 0.016;
                float swayB = noise(float2(fi * 0.3, iTime * 0.12)) * 0.020 - 0.010;

                float2 pos = float2(px + swayA + swayB, py);

                float size = hash(fi * 5.9) * 0.013 + 0.005;
                size *= mix(0.75, 1.20, hash(fi * 71.4));

                float2 d = (uv - pos) * float2(aspect, 1.0);

                // The soft corona reaches dist = size*2.8 out from an arm surface,
                // and an arm is at most `size` long, so a flake contributes nothing
                // past |d| = size*3.8 from its centre. Reject those pixels (the vast
                // majority) before the six-arm rotating SDF — rotation preserves
                // length, so |d| is the unrotated stand-in for |dr|. size*4.0 leaves
                // margin, so nothing visible is clipped.
                float reach = size * 4.0;
                if (dot(d, d) >= reach * reach) continue;

                float bright = hash(fi * 17.1) * 0.55 + 0.45;

                // Whole-flake tumble.
                float angle =
                    hash(fi * 23.1) * 6.2831853 +
                    iTime * (0.12 + hash(fi * 37.3) * 0.18);

                float c = cos(angle);
                float s = sin(angle);

                float2 dr = float2(
                    d.x * c + d.y * s,
                    -d.x * s + d.y * c
                );

                // Random internal arm count.
                // 2..6 axes, meaning 4..12 visible spokes.
                int arms = 2 + int(floor(hash(fi * 41.7) * 5.0));

                // Random internal structure angle, separate from tumble.
                float angleOffset = hash(fi * 53.2) * 6.2831853;

                float dist = crystalSdf(dr, size, arms, angleOffset);

                // Crisp crystalline core.
                float core = 1.0 - smoothstep(0.0, size * 0.15, dist);

                // Soft icy corona.
                float corona = (1.0 - smoothstep(0.0, size * 2.8, dist)) * 0.22;

                snow += (core + corona) * bright;
            }

            snow = clamp(snow, 0.0, 1.0);

            // Dark theme restored to (almost) the original icy near-white — the
            // previous pass pushed it bluer than wanted. Light theme keeps a clearly
            // blue tone (near-white would vanish into a white/cream canvas) but pulled
            // back from an over-saturated navy so it stands out without going heavy.
            float3 snowColorDark  = float3(0.87, 0.94, 1.00);
            float3 snowColorLight = float3(0.26, 0.48, 0.88);
            float3 snowColor      = mix(snowColorLight, snowColorDark, iDark);

            // Opacity increases with intensity/density (reverted — an inverted
            // version was tried and didn't read right).
            float opacity = pow(snow, 0.72) * (0.20 + 0.55 * density);
            opacity = clamp(opacity, 0.0, mix(0.48, 0.75, iDark));

            return half4(half3(snowColor * opacity), half(opacity));
        }
        """;

    /// <summary>
    /// A static initializer builds this, so the SkSL is compiled once per type and the same effect
    /// object serves every WinterEffect; nameof(WinterEffect) is passed to CompileShader together
    /// with the source.
    /// </summary>
    private static readonly SKRuntimeEffect Shader = CompileShader(SkSl, nameof(WinterEffect));

    /// <summary>
    /// Returning the shared static effect means every instance reports the same shader. Its output
    /// is premultiplied: rgb is the snow colour times opacity, and alpha is the opacity itself.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    /// <summary>
    /// isDark goes only to AddDark. In the shader, iDark acts as a mix weight: at 0 flakes use the
    /// blue light-theme colour with opacity capped at 0.48, and at 1 the near-white dark colour
    /// capped at 0.75.
    /// </summary>
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark)
        => AddDark(u, isDark);
}
