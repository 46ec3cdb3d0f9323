/*
 * Paints an animated, background-only warm glow in SkSL: a cream day field, three drifting soft
 * lobes, a textured mound near the bottom edge, seven heat pockets, a moving ribbon, up to twenty
 * sparks and up to twelve tumbling cinders. The shader source string is compiled once into a
 * static runtime effect. The class hands that effect to its base through EffectShader and adds the
 * theme flag in AddUniforms. Every layer is composited in a fixed back-to-front order, so later
 * layers sit over earlier ones. The theme input is used as a blend weight between a daylight
 * palette and a dark palette.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

/// <summary>
/// A calm indirect hearth behind the writing surface.
/// The shader is deliberately background-only: no flames, wood, text contamination,
/// or object that competes with the editor content.
/// </summary>
internal sealed class FireplaceEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// Coordinates put y = 0 at the bottom edge, and x is centred and scaled by aspect, so shapes
    /// keep their proportions at any window size. safeResolution keeps resolution at least 1, which
    /// avoids dividing by zero on an empty surface. softLobe is full strength up to normalized
    /// distance 0.34 and fades to zero at 1.0. hearthHeight runs from 0.68 at intensity 0 to 1.0 at
    /// intensity 1, so weaker settings give a flatter glow. Each layer is composited "over" as
    /// premultiplied colour: color*a + previous*(1-a). The returned half4 is therefore
    /// premultiplied, with alpha clamped to 0..1.
    /// </summary>
    private static readonly string SkSl = @"uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float sat(float x) { return clamp(x, 0.0, 1.0); }

float2 safeResolution() { return max(iResolution, float2(1.0)); }

float hash2f(float2 p) { return fract(sin(dot(p, float2(127.1, 311.7))) * 43758.5453); }
float noise(float2 p) {
    float2 i = floor(p); float2 f = fract(p);
    float2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash2f(i),               hash2f(i + float2(1,0)), u.x),
               mix(hash2f(i + float2(0,1)), hash2f(i + float2(1,1)), u.x), u.y);
}

float hash(float n) { return fract(sin(n) * 43758.5453); }

float softLobe(float2 point, float2 center, float2 scale, float warp) {
    float fieldDistance = length((point - center) / scale) + warp;
    return 1.0 - smoothstep(0.34, 1.0, fieldDistance);
}

half4 main(float2 fragCoord) {
    float2 res = safeResolution();
    float2 uv = fragCoord / res;
    float aspect = res.x / res.y;
    float intensity = sat(iIntensity);
    float t = iTime;

    // Bottom-origin coordinates suit an indirect hearth source. The broad field
    // centers sit below the viewport, so only their overlapping shoulders show.
    float2 p = float2((uv.x - 0.5) * aspect, 1.0 - uv.y);
    float hearthHeight = mix(0.68, 1.0, smoothstep(0.0, 1.0, intensity));
    float slowTime = t * 0.055;
    float contourNoise = noise(
        float2(p.x * 1.25 + slowTime, p.y * 2.2 - slowTime * 0.34));
    float warp = (contourNoise - 0.5) * 0.055;

    float driftA = sin(slowTime * 0.72) * 0.08;
    float driftB = sin(slowTime * 0.49 + 2.1) * 0.10;
    float driftC = sin(slowTime * 0.61 + 4.2) * 0.06;

    float lobeA = softLobe(
        p,
        float2(-0.48 + driftA, -0.19),
        float2(0.94, 0.48 * hearthHeight),
        warp);
    float lobeB = softLobe(
        p,
        float2(0.06 + driftB, -0.12),
        float2(1.18, 0.58 * hearthHeight),
        -warp * 0.65);
    float lobeC = softLobe(
        p,
        float2(0.57 + driftC, -0.21),
        float2(0.82, 0.43 * hearthHeight),
        warp * 0.82);

    // A shallow moving ribbon keeps the lower edge lively without drawing
    // flames. It follows the hearth field rather than becoming a flat orange band.
    float ribbonCenter = 0.045 * hearthHeight
        + 0.018 * sin(p.x * 3.2 + slowTime * 1.9)
        + 0.010 * sin(p.x * 6.1 - slowTime * 1.2);
    float ribbon = exp(
        -pow(abs(p.y - ribbonCenter) / (0.050 * hearthHeight), 2.0));
    ribbon *= smoothstep(0.32 * hearthHeight, 0.0, p.y);

    // A broad, bounded hearth mound gives the effect an obvious source instead
    // of reading as a full-width orange wash. Its overlapping fields stay abstract.
    float bodyDrift = sin(slowTime * 0.58 + 0.7) * 0.055;
    float hearthBody = softLobe(
        p,
        float2(bodyDrift, 0.015),
        float2(aspect * 0.62, 0.31 * hearthHeight),
        warp * 0.34);
    float bodyCoarse = noise(float2(
        p.x * 2.45 - slowTime * 0.40,
        p.y * 3.1 + slowTime * 0.18));
    float bodyFine = noise(float2(
        p.x * 5.8 + slowTime * 0.23,
        p.y * 7.2 - slowTime * 0.31));
    float bodyEdgeBand = 4.0 * hearthBody * (1.0 - hearthBody);
    hearthBody = sat(hearthBody
        + (bodyFine - 0.5) * mix(0.06, 0.10, iDark) * bodyEdgeBand);
    float bodyTexture = mix(
        0.72 + bodyCoarse * 0.16 + bodyFine * 0.08,
        0.64 + bodyCoarse * 0.20 + bodyFine * 0.10,
        iDark);
    float negativePocket = smoothstep(0.54, 0.78,
        noise(float2(p.x * 2.15 - slowTime * 0.28,
            p.y * 4.4 + slowTime * 0.14)));
    negativePocket *= smoothstep(0.31 * hearthHeight, 0.025, p.y);
    bodyTexture *= mix(1.0, mix(0.78, 0.68, iDark), negativePocket);
    hearthBody *= bodyTexture;

    float energy = mix(0.38, 1.0, intensity);
    float themeStrength = mix(1.55, 1.08, iDark);

    float3 deepColor = mix(
        float3(0.42, 0.100, 0.130),
        float3(0.64, 0.105, 0.045),
        iDark);
    float3 copperColor = mix(
        float3(0.68, 0.28, 0.15),
        float3(0.88, 0.29, 0.055),
        iDark);
    float3 amberColor = mix(
        float3(0.91, 0.56, 0.22),
        float3(1.00, 0.66, 0.12),
        iDark);
    float3 goldColor = mix(
        float3(0.99, 0.76, 0.38),
        float3(1.00, 0.82, 0.25),
        iDark);

    // Daylight receives one continuous reflected-light field so its cool
    // upper background and warm lower hearth meet through a long cream-to-peach fade.
    float dayDepth = 1.0 - smoothstep(0.08 * hearthHeight, 0.92 * hearthHeight, p.y);
    float3 dayFieldColor = mix(
        float3(0.97, 0.89, 0.81),
        float3(0.98, 0.74, 0.60),
        dayDepth * 0.72);
    float dayFieldAlpha = (1.0 - iDark) * energy
        * mix(0.065, 0.135, dayDepth);

    float alphaA = lobeA * 0.060 * energy * themeStrength;
    float alphaB = lobeB * 0.082 * energy * themeStrength;
    float alphaC = lobeC * 0.052 * energy * themeStrength;
    float bodyAlpha = hearthBody * 0.190 * energy * themeStrength
        * mix(0.90, 1.05, bodyFine)
        * mix(1.15, 1.0, iDark);
    float ribbonAlpha = ribbon * 0.070 * energy * themeStrength
        * mix(0.80, 1.0, iDark);
    float3 bodyColor = mix(
        deepColor, copperColor, 0.42 + bodyCoarse * 0.18);
    bodyColor = mix(bodyColor, amberColor, bodyFine * 0.10);

    // Uneven heat pockets break the hearth into separate, slowly breathing
    // sources. Their wide distribution keeps warmth visible beside a centered editor.
    float pocketAlpha = 0.0;
    float3 pocketPremultipliedColor = float3(0.0);
    for (int pocketIndex = 0; pocketIndex < 7; pocketIndex++) {
        float pocket = float(pocketIndex);
        float pocketLane = hash(pocket * 13.7 + 2.4);
        float pocketDrift = sin(
            slowTime * mix(0.38, 0.74, hash(pocket * 8.1))
            + pocket * 1.91) * 0.055;
        float2 pocketCenter = float2(
            (pocketLane - 0.5) * aspect * 1.62 + pocketDrift,
            mix(0.018, 0.135, hash(pocket * 17.3)) * hearthHeight);
        float2 pocketScale = float2(
            mix(0.20, 0.43, hash(pocket * 5.9)),
            mix(0.085, 0.19, hash(pocket * 11.1)) * hearthHeight);
        float pocketDistance = length((p - pocketCenter) / pocketScale);
        float pocketNoise = noise(float2(
            p.x * 4.2 + pocket * 2.7 - slowTime * 0.31,
            p.y * 6.0 + slowTime * 0.23));
        pocketDistance += (pocketNoise - 0.5) * 0.26;
        float pocketShape = 1.0 - smoothstep(0.28, 1.0, pocketDistance);
        pocketShape *= mix(0.56, 1.0,
            0.5 + 0.5 * sin(slowTime * 1.7 + pocket * 2.2));
        float pocketHeat = hash(pocket * 23.9);
        float3 localPocketColor = mix(
            copperColor, amberColor, 0.28 + pocketHeat * 0.30);
        float pocketContribution = pocketShape * 0.105 * energy
            * themeStrength * mix(1.24, 1.0, iDark);
        pocketPremultipliedColor += localPocketColor * pocketContribution;
        pocketAlpha += pocketContribution;
    }
    pocketAlpha = sat(pocketAlpha);
    float3 pocketColor = pocketPremultipliedColor
        / max(pocketAlpha, 0.0001);

    float outAlpha = dayFieldAlpha;
    float3 outColor = dayFieldColor * dayFieldAlpha;

    outColor = deepColor * alphaA
        + outColor * (1.0 - alphaA);
    outAlpha = alphaA
        + outAlpha * (1.0 - alphaA);

    outColor = copperColor * alphaB
        + outColor * (1.0 - alphaB);
    outAlpha = alphaB
        + outAlpha * (1.0 - alphaB);

    outColor = deepColor * alphaC
        + outColor * (1.0 - alphaC);
    outAlpha = alphaC
        + outAlpha * (1.0 - alphaC);

    outColor = bodyColor * bodyAlpha
        + outColor * (1.0 - bodyAlpha);
    outAlpha = bodyAlpha
        + outAlpha * (1.0 - bodyAlpha);

    outColor = pocketColor * pocketAlpha
        + outColor * (1.0 - pocketAlpha);
    outAlpha = pocketAlpha
        + outAlpha * (1.0 - pocketAlpha);

    outColor = amberColor * ribbonAlpha
        + outColor * (1.0 - ribbonAlpha);
    outAlpha = ribbonAlpha
        + outAlpha * (1.0 - ribbonAlpha);

    float windPulse = 0.075 * sin(t * 0.035)
        + 0.035 * sin(t * 0.013 + 1.8);

    // Fine gold and copper motes are quick, round accents. They cross the
    // frame in short lives, with only a restrained bloom around the hot core.
    for (int sparkIndex = 0; sparkIndex < 20; sparkIndex++) {
        float spark = float(sparkIndex);
        float sparkSpawn = step(
            1.0 - mix(0.21, 0.66, intensity),
            hash(spark * 31.7 + 4.1));
        if (sparkSpawn < 0.5) continue;

        float sparkLife = fract(
            hash(spark * 7.9) + t * mix(0.034, 0.072, intensity));
        float sparkLane = fract(
            spark * 0.61803398875 + hash(spark * 13.3) * 0.27);
        float sparkSourceX = (sparkLane - 0.5) * aspect * 1.46;
        float sparkSway = sin(t * 0.34 + spark * 2.7) * 0.014;
        float2 sparkPosition = float2(
            sparkSourceX + sparkSway + windPulse * sparkLife * sparkLife,
            0.025 + sparkLife * mix(0.33, 0.57, hash(spark * 3.7)));
        float sparkSize = mix(0.0016, 0.0035, hash(spark * 23.5));
        float sparkDistance = length(p - sparkPosition) / sparkSize;
        float sparkCore = 1.0 - smoothstep(0.42, 0.82, sparkDistance);
        float sparkGlow = exp(-sparkDistance * sparkDistance * 0.42)
            * mix(0.19, 0.29, hash(spark * 11.9));
        float sparkFade = smoothstep(0.0, 0.055, sparkLife)
            * smoothstep(1.0, 0.42, sparkLife);
        float sparkFlicker = 0.76
            + 0.24 * sin(t * 1.3 + spark * 4.7);
        float sparkAlpha = (sparkCore + sparkGlow) * sparkFade
            * sparkFlicker * mix(0.17, 0.52, intensity)
            * mix(1.42, 1.0, iDark);
        float3 sparkColor = mix(
            mix(copperColor, amberColor, 0.66),
            goldColor,
            hash(spark * 29.7) * 0.68);
        outColor = sparkColor * sparkAlpha
            + outColor * (1.0 - sparkAlpha);
        outAlpha = sparkAlpha
            + outAlpha * (1.0 - sparkAlpha);
    }

    // Darker cinders tumble through convection. Their irregular, softly integrated
    // silhouettes read as restrained warm ash rather than shiny outlined fragments.
    for (int cinderIndex = 0; cinderIndex < 12; cinderIndex++) {
        float cinder = float(cinderIndex);
        float cinderSpawn = step(
            1.0 - mix(0.14, 0.54, intensity),
            hash(cinder * 43.1 + 7.4));
        if (cinderSpawn < 0.5) continue;

        float cinderLife = fract(
            hash(cinder * 6.3) + t * mix(0.015, 0.034, intensity));
        float cinderLane = fract(
            cinder * 0.61803398875 + hash(cinder * 17.7) * 0.31 + 0.18);
        float cinderSourceX = (cinderLane - 0.5) * aspect * 1.34;
        float cinderOrbit = sin(
            t * mix(0.12, 0.24, hash(cinder * 21.3))
            + cinder * 3.1) * mix(0.018, 0.052, cinderLife);
        float2 cinderPosition = float2(
            cinderSourceX + cinderOrbit
                + windPulse * cinderLife * cinderLife * 1.18,
            0.030 + cinderLife * mix(0.31, 0.49, hash(cinder * 9.5)));
        float2 cinderDelta = p - cinderPosition;
        float cinderTumble = t * mix(0.18, 0.42, hash(cinder * 15.1))
            * mix(-1.0, 1.0, step(0.5, hash(cinder * 27.9)))
            + cinder * 2.43;
        float cinderCosine = cos(cinderTumble);
        float cinderSine = sin(cinderTumble);
        float2 cinderRotated = float2(
            cinderDelta.x * cinderCosine + cinderDelta.y * cinderSine,
            -cinderDelta.x * cinderSine + cinderDelta.y * cinderCosine);
        float cinderSizeVariation = hash(cinder * 4.9);
        float cinderSize = mix(
            0.0062,
            0.0184,
            cinderSizeVariation * cinderSizeVariation);
        float2 cinderScale = float2(
            cinderSize * mix(0.75, 1.46, hash(cinder * 8.7)),
            cinderSize * mix(0.58, 1.12, hash(cinder * 12.5)));
        float cinderDistance = length(cinderRotated / cinderScale);
        float cinderGrain = noise(
            cinderRotated / max(cinderSize, 0.0001) * 1.72
            + float2(cinder * 2.1, cinderLife * 3.4));
        float cinderAngle = atan(cinderRotated.y, cinderRotated.x);
        float cinderRoughness = sin(cinderAngle * 3.0 + cinder * 1.7) * 0.10
            + sin(cinderAngle * 5.0 - cinder * 2.3) * 0.055;
        cinderDistance += (cinderGrain - 0.5) * 0.34 + cinderRoughness;
        float cinderBody = 1.0 - smoothstep(0.62, 1.08, cinderDistance);
        float cinderFade = smoothstep(0.0, 0.12, cinderLife)
            * smoothstep(1.0, 0.58, cinderLife);
        float cinderBodyAlpha = cinderBody * cinderFade
            * mix(0.12, 0.29, intensity)
            * mix(1.18, 1.0, iDark);
        float cinderHeat = hash(cinder * 18.7);
        float3 cinderBodyColor = cinderHeat < 0.30
            ? mix(float3(0.20, 0.055, 0.045), deepColor, 0.40)
            : (cinderHeat < 0.61
                ? mix(float3(0.26, 0.105, 0.060), deepColor, 0.48)
                : (cinderHeat < 0.90
                    ? mix(deepColor, copperColor, 0.30)
                    : mix(copperColor, amberColor, 0.28)));
        outColor = cinderBodyColor * cinderBodyAlpha
            + outColor * (1.0 - cinderBodyAlpha);
        outAlpha = cinderBodyAlpha
            + outAlpha * (1.0 - cinderBodyAlpha);
    }

    return half4(half3(outColor), half(sat(outAlpha)));
}";

    /// <summary>
    /// The compile happens once, when the type is initialized, and every instance shares the
    /// resulting effect. SkSl is declared above this field on purpose. Static initializers run in
    /// textual order, so if this field moved above SkSl, the string would still be null when
    /// CompileShader ran. In the pocket loop, each pocket's alpha is summed and clamped, and its
    /// premultiplied colour is divided by max(alpha, 0.0001). That gives a weighted average colour
    /// and avoids dividing by zero where no pocket reaches.
    /// </summary>
    private static readonly SKRuntimeEffect Shader =
        CompileShader(SkSl, nameof(FireplaceEffect));

    /// <summary>
    /// Returns the one static compiled effect rather than compiling per instance or per frame. The
    /// sparks and cinders inside it are driven only by hashes of their loop index and by time, so
    /// they are stable between frames. For example, a spark is drawn when its hash is at least 1 -
    /// mix(0.21, 0.66, intensity). At intensity 0.5 that threshold is 0.565, and at intensity 1 it
    /// falls to 0.34, so more indices qualify. Spark life is fract(hash + t * rate), with a rate of
    /// up to 0.072 per time unit. That means one rise repeats about every 13.9 units.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    /// <summary>
    /// This override adds no iResolution, iTime or iIntensity values itself; it contributes only
    /// the theme flag. In the shader, iDark is a mix weight. At 0 the day field is visible and
    /// pockets, sparks and cinders get extra gain, for example 1.24, 1.42 and 1.18. At 1 the day
    /// field alpha is multiplied by zero and the warmer dark colours are used. themeStrength also
    /// falls, from 1.55 in daylight to 1.08 in the dark theme.
    /// </summary>
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark)
    {
        // The boolean is the only per-draw input this class supplies. Changing the palette or how
        // the effect responds to the theme therefore means editing the SkSL mixes on iDark, not
        // this method. The cinder colour is picked from four bands by its heat hash: below 0.30
        // and below 0.61 give dark ash tints, below 0.90 gives deep-to-copper, and the rest gives
        // copper-to-amber. For example, a hash of 0.75 lands in the third band.
        AddDark(u, isDark);
    }
}
