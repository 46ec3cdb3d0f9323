/*
 * Renders rain on a window pane as a premultiplied SkSL overlay. A theme-blended vertical
 * gradient, fbm fog, three fixed warm glows and three vertical reflection bands form the glass.
 * Meandering rain columns add drops, thin streams, trails, static droplets and sparse warm
 * sparkles. Intensity controls how many columns and droplets appear, how large and fast they are,
 * and how opaque the rain is. Dark and light themes build separate colour and alpha results, which
 * iDark blends at the end. The effect is compiled once and shared, and AddUniforms contributes
 * only the theme value.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// Glass pane reflections layered under an animated rain shader. Warm tints
// appear around lit areas behind the glass, muted cool reflections within
// the pane. Subtle — the effect is ambient light
// committed to the glass, not a screenshot of the outside world.
internal sealed class RainyWindowEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// Intensity maps to density and speed in two stages. Intensity 0 gives density 0.10 and motion
    /// 0.012, 0.35 gives 0.35 and 0.05, and 1 gives 1.0 and 0.65. Density sets 8–38 columns across
    /// the aspect-scaled width, or 18.5 at 0.35. Each column is re-indexed after its noise meander
    /// and draws only when its hash reaches 1−density, with speed 0.35–1.10. Static droplets use an
    /// 8–26 grid and appear where their hash reaches 0.998, falling to 0.92 as density rises. Rain
    /// alpha is also scaled by min(1, 2·density), so it is 0.2 at intensity 0.
    /// </summary>
    private static readonly string SkSl = """
uniform float2 iResolution;
uniform float  iTime;
uniform float  iIntensity;
uniform float  iDark;

float sat(float x) { return clamp(x, 0.0, 1.0); }

float3 sat3(float3 x) {
    return clamp(x, float3(0.0), float3(1.0));
}

float hash21(float2 p) { 
    return fract(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453); 
}

float noise(float2 p) {
    float2 i = floor(p);
    float2 f = fract(p);
    float2 u = f * f * (4.0 - 3.0 * f);

    return mix(
        mix(hash21(i), hash21(i + float2(1.0, 0.0)), u.x),
        mix(hash21(i + float2(0.0, 1.0)), hash21(i + float2(1.0, 1.0)), u.x),
        u.y
    );
}

float fbm(float2 p) {
    float v = 0.4;
    float a = 0.9;

    v += noise(p) * a; p *= 2.02; a *= 0.5;
    v += noise(p) * a; p *= 2.03; a *= 0.5;
    v += noise(p) * a;

    return v;
}

half4 main(float2 fragCoord) {
    float2 res = iResolution;

    if (res.x < 1.0 || res.y < 1.0) {
        res = float2(1280.0, 720.0);
    }

    float2 uv = fragCoord / res;

    float aspect = res.x / res.y;
    float2 st = uv;
    st.x *= aspect;

    float intensity = sat(iIntensity);

    // Low intensity now actually means fewer streams, fewer drops, and slower motion.
    float lowIntensity = smoothstep(0.05, 0.35, intensity);
    float highIntensity = smoothstep(0.35, 1.0, intensity);
    float density = mix(0.10, 0.35, lowIntensity);
    density = mix(density, 1.0, highIntensity);

    // Preserve the former minimum motion at 35%, while allowing the lowest
    // intensity setting to settle into a much slower drizzle.
    float motion = mix(0.012, 0.05, lowIntensity);
    motion = mix(motion, 0.65, highIntensity);
    float rainTime = iTime * motion;
    float fogTime = iTime * 0.12;
    float sparkleTime = iTime;

    // ------------------------------------------------------------
    // Background wash: warm grey-blue night glass in dark theme,
    // pale overcast daylight glass in light theme (was a hardcoded
    // dark navy fill regardless of theme — that forced a permanent
    // dark rectangle over a light backdrop).
    // ------------------------------------------------------------

    float3 bgTopDark = float3(0.035, 0.070, 0.080);
    float3 bgMidDark = float3(0.105, 0.135, 0.145);
    float3 bgBotDark = float3(0.155, 0.175, 0.175);

    // First pass left these close enough in luminance to a light theme's own
    // cream background that the wash was effectively invisible (a colour that
    // nearly matches the backdrop has nothing to contrast with, same lesson as
    // the other effects) — darkened to a visible overcast grey.
    float3 bgTopLight = float3(0.58, 0.62, 0.66);
    float3 bgMidLight = float3(0.66, 0.69, 0.71);
    float3 bgBotLight = float3(0.72, 0.73, 0.72);

    float3 bgTop = mix(bgTopLight, bgTopDark, iDark);
    float3 bgMid = mix(bgMidLight, bgMidDark, iDark);
    float3 bgBot = mix(bgBotLight, bgBotDark, iDark);

    float3 col = mix(bgTop, bgMid, smoothstep(0.0, 0.65, uv.y));
    col = mix(col, bgBot, smoothstep(0.35, 1.0, uv.y) * 0.55);

    float fog =
        fbm(uv * float2(1.7, 2.5) + float2(0.0, fogTime * 0.18)) * 0.65 +
        fbm(uv * float2(4.5, 6.5) - float2(fogTime * 0.08, 0.0)) * 0.35;

    // Muted — the glass-fog wash reads as ambient "intensity" on its own,
    // independent of the rain density knobs above.
    col = mix(col, float3(0.205, 0.245, 0.255), fog * 0.10);

    // Big soft yellow diffuse lights behind the glass. The glow positions
    // (uv anchors), anisotropic scale vectors, exp falloff rates (3.3/4.0/5.2)
    // and weights (0.26/0.15/0.08), plus the reflection band centres/widths
    // and the warm/cool tint colours below, are all empirically tuned for a
    // rainy-night-window look rather than derived from any physical model.
    // Weights trimmed (were 0.26/0.15/0.08) — the warm window-lights wash
    // behind the glass read as its own source of "intensity" regardless of
    // how much rain was actually falling.
    float warmGlowA =
        exp(-length((uv - float2(0.72, 0.38)) * float2(1.25, 0.95)) * 3.3) * 0.34;

    float warmGlowB =
        exp(-length((uv - float2(0.28, 0.70)) * float2(1.8, 1.15)) * 4.0) * 0.20;

    float warmGlowC =
        exp(-length((uv - float2(0.54, 0.86)) * float2(1.3, 1.8)) * 5.2) * 0.11;

    float warmGlow = warmGlowA + warmGlowB + warmGlowC;
    warmGlow *= 0.94 + 0.06 * sin(sparkleTime * 0.7);

    col += warmGlow * float3(0.90, 0.54, 0.20);

    // Glass pane reflection bands — brought up so the glass reads as lit, not flat.
    float reflection =
        pow(sat(1.0 - abs(uv.x - 0.17) / 0.23), 5.0) * 0.080 +
        pow(sat(1.0 - abs(uv.x - 0.82) / 0.19), 5.0) * 0.062 +
        pow(sat(1.0 - abs(uv.x - 0.50) / 0.38), 8.0) * 0.035;

    reflection *= 0.96 + 0.04 * sin(sparkleTime * 0.35 + uv.y * 3.0);

    col += reflection * float3(0.25, 0.31, 0.33);
    col += reflection * warmGlow * float3(0.18, 0.10, 0.035);

    // ------------------------------------------------------------
    // Original rain structure, intensity-controlled
    // ------------------------------------------------------------

    // Lowered column-count ceiling — the old max (60) read as a near-solid
    // sheet of streaks at full intensity; fewer columns keeps individual
    // streams readable instead of a dense wall of rain.
    float numCols = mix(8.0, 38.0, density);
    float2 gridSpace = st * float2(numCols, 1.0);

    float colId = floor(gridSpace.x);
    float colRand = hash21(float2(colId, 1.0));

    float meander =
        noise(float2(colId * 0.8, uv.y * 3.5 + rainTime * 0.045)) * 0.9;

    gridSpace.x += meander;

    colId = floor(gridSpace.x); 
    colRand = hash21(float2(colId, 1.0)); 

    float active = step(1.0 - density, colRand);

    float xOffset = fract(gridSpace.x) - 0.5;

    float speed = 0.35 + colRand * 0.75;
    float yOffset = rainTime * speed + hash21(float2(colId, 2.0)) * 10.0;
    float yWrap = fract(gridSpace.y - yOffset) - 0.5;

    float2 dropPos = float2(xOffset, yWrap);

    dropPos.y += abs(dropPos.x) * 0.6;

    float dropRadius = mix(0.22, 0.40, density) * (0.5 + colRand * 0.5);
    float dropMask =
        smoothstep(dropRadius, dropRadius * 0.36, length(dropPos)) *
        active;

    float streamWidth = dropRadius * 0.25;
    float stream = smoothstep(streamWidth, streamWidth * 0.1, abs(xOffset));

    float streamFade = noise(float2(colId, uv.y * 8.0 - rainTime * 0.75));
    stream *= smoothstep(0.3, 0.8, streamFade) * active;

    float trail = smoothstep(streamWidth * 1.5, streamWidth * 0.3, abs(xOffset));
    trail *= step(0.0, yWrap);
    trail *= smoothstep(0.6, 0.0, yWrap) * active;

    // Static droplets also respect density — grid ceiling lowered alongside
    // numCols so the static-droplet layer doesn't itself carry the "wall of
    // water" intensity independent of the streaming rain.
    float2 staticGrid = st * float2(
        mix(8.0, 26.0, density),
        mix(8.0, 26.0, density)
    );

    float2 staticId = floor(staticGrid);
    float staticRand = hash21(staticId);
    float2 staticPos = fract(staticGrid) - 0.5;

    float staticMask = smoothstep(0.3, 0.1, length(staticPos));
    staticMask *= step(mix(0.998, 0.92, density), staticRand);
    staticMask *= smoothstep(streamWidth * 1.5, streamWidth * 3.0, abs(xOffset));
    staticMask *= 0.85 + 0.15 * sin(sparkleTime * 0.8 + staticRand * 20.0);

    // Fade the round droplet dots in DAY mode only — they read too harshly on
    // a bright backdrop; dark theme keeps them at full strength.
    float dayDots = mix(0.42, 1.0, iDark);
    float water = max(dropMask * dayDots, max(stream, max(trail, staticMask * 0.6 * dayDots)));

    float edgeHighlight =
        smoothstep(
            dropRadius * 0.9,
            dropRadius * 0.16,
            length(dropPos - float2(-0.03, -0.03))
        ) * dropMask;

    float streamSheen =
        pow(sat(1.0 - abs(xOffset) * 3.5), 4.0) *
        stream *
        smoothstep(0.25, 0.90, streamFade);

    float warmWater =
        warmGlow * water * 0.45 +
        reflection * water * 0.20 +
        edgeHighlight * warmGlow * 0.80;

    // Boosted in light theme: with the background wash gone entirely, these
    // streak/drop terms are now the ONLY thing carrying the effect, and the
    // old weights (tuned back when a background wash did most of the work)
    // were too faint on their own to read against a light canvas.
    // Weights trimmed down (were 0.23/0.16/0.08) — the whole rain layer read
    // too intense/opaque even at moderate density.
    float alpha =
        (water * 0.16 +
        edgeHighlight * 0.11 +
        streamSheen * 0.055) * mix(1.45, 1.0, iDark);

    alpha *= min(1.0, density * 2.0);
    alpha = sat(alpha);

    float3 coolGlass = float3(0.52, 0.64, 0.69);
    float3 warmGlass = float3(0.95, 0.66, 0.32);

    float3 waterColor = mix(coolGlass, warmGlass, sat(warmWater));

    col *= 1.0 - stream * 0.025;
    col += waterColor * alpha;

    float sparkleCell = hash21(floor(st * 16.0) + float2(9.0, 31.0));
    float sparkle =
        step(0.972, sparkleCell) *
        water *
        warmGlow *
        (0.55 + 0.45 * sin(sparkleTime * 1.2 + sparkleCell * 20.0));

    col += sparkle * float3(0.90, 0.55, 0.22) * 0.22;

    col = mix(col, float3(0.065, 0.080, 0.090), 0.045);
    col += float3(0.010, 0.008, 0.003);

    float waterAlpha = sat(alpha + sparkle * 0.18 * mix(1.4, 1.0, iDark));

    // The warm window lights + glass reflections get their own soft alpha so
    // they glow as ambient light behind the glass even between raindrops — now
    // in BOTH themes (the light-theme colour path below folds the warm glow
    // into rainColorLight so the lights show there too).
    // Warm lights + reflections glow as ambient light behind the glass in DARK
    // theme only (the light-theme path rebuilds colour from rainColorLight and
    // ignores col), so this is gated by iDark.
    float ambientAlpha = (warmGlow * 1.6 + reflection * 0.8) * iDark;
    float finalAlpha = sat(waterAlpha + ambientAlpha);

    // Everything above (col) was built by layering additive warm/cool tints
    // onto a base wash — that math assumes a dark base, where the additive
    // tints read as vivid highlights. With the background wash gone, col's
    // base IS now a light grey for light theme, and it dominates the display
    // at rain pixels: the intended water colour gets diluted into that light
    // grey instead of standing out. Light theme skips col's layered base
    // entirely and builds its rain colour straight from a darker, more
    // saturated, more distinctly BLUE water tint than dark theme's own
    // (per request) plus a touch of sparkle warmth — no light-toned
    // atmosphere underneath it to wash things out. Dark theme is untouched.
    float3 coolGlassLight = float3(0.30, 0.34, 0.34);
    float3 warmGlassLight = float3(0.58, 0.40, 0.19);
    float dayWarmth = sat(0.14 + warmWater * 0.86);
    float3 waterColorLight = mix(coolGlassLight, warmGlassLight, dayWarmth);
    float3 rainColorLight = waterColorLight
        + sparkle * float3(0.35, 0.20, 0.05) * 0.5;

    // Daylight gets a separate, faint wet-glass atmosphere instead of navy
    // geometry floating on bare white. Night keeps its established composition.
    float dayAmbientAlpha = sat(warmGlow * 0.12 + reflection * 0.18);
    float3 dayAmbientColor = mix(
        float3(0.78, 0.76, 0.71),
        float3(0.92, 0.66, 0.31),
        sat(warmGlow * 1.4));
    float dayAlpha = sat(
        waterAlpha + dayAmbientAlpha * (1.0 - waterAlpha));
    float3 dayPremultiplied = rainColorLight * waterAlpha
        + dayAmbientColor * dayAmbientAlpha * (1.0 - waterAlpha);
    float3 darkPremultiplied = sat3(col) * finalAlpha;
    float3 finalPremultiplied = mix(
        dayPremultiplied,
        darkPremultiplied,
        iDark);
    float outputAlpha = mix(dayAlpha, finalAlpha, iDark);

    return half4(
        half3(sat3(finalPremultiplied)),
        half(outputAlpha));
}
""";

    // Compiled once per app domain.
    private static readonly SKRuntimeEffect Shader = AmbientEffectBase.CompileShader(SkSl, nameof(RainyWindowEffect));

    /// <summary>
    /// Shared compiled effect: all animation comes from the uniforms. Inside the shader, a
    /// resolution under one pixel on either axis is replaced by 1280×720, so the division stays
    /// finite. The dark output is sat3(col)·finalAlpha, where finalAlpha adds glow and reflection
    /// ambient alpha scaled by iDark. The light output ignores col. It layers the tinted water at
    /// waterAlpha over a faint beige-to-amber ambient using the over operator. Intermediate iDark
    /// values blend both colour and alpha linearly.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    // Cool vs. warm window-light tint differs per theme; the shader picks the
    // matching palette internally off iDark.
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark) => AddDark(u, isDark);
}
