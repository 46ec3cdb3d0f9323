/*
 * Renders rising wax blobs from one SkSL runtime shader, compiled once into a static
 * SKRuntimeEffect; AddUniforms adds only the dark value. For each pixel, the shader loops over 20
 * sources, two per pair. It sums each source's shaped Gaussian influence, the squares of its
 * lobes, an influence weighted by the pair's release phase, and influence-weighted colour. After
 * the loop, the cross-lobe part of the field boosts overlapping areas, and a narrow smoothstep
 * around 0.112 turns the field into a solid body. The blended colour is then multiplied by alpha.
 * Intensity sets the visible pair count, speed, blob radius and colour saturation.
 */
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// Lava lamp background: pairs of rounded waxy blobs rise slowly, occasionally
// gather and merge into one mass, then separate again. Intensity controls how
// many pairs are visible and how strongly they are coloured.
internal sealed class LavaLampEffect : BackgroundOnlyEffectBase
{
    /// <summary>
    /// pair = floor(i / 2), so sources 0 and 1 form pair 0 and sit on opposite sides through
    /// sideDirection. commonY runs from 1.24 to −0.24 as the smootherstep easedRise goes from 0 to
    /// 1, so blobs enter below the bottom edge and wrap above the top. Splitting keeps the
    /// centroid: with split 1, childWeight is 0.24, and the lobes sit 0.612 and 1.938 radii either
    /// side. field² − squaredLobeField leaves only cross products: two lobes of 0.1 give a shared
    /// value of 0.141, lifting the field from 0.2 to 0.37, while a lone 0.1 lobe stays below the
    /// 0.104 edge band.
    /// </summary>
    private const string SkSl = """
        uniform float2 iResolution;
        uniform float  iTime;
        uniform float  iIntensity;
        uniform float  iDark;

        float sat(float x) { return clamp(x, 0.0, 1.0); }

        float2 safeResolution() { return max(iResolution, float2(1.0)); }
        float blobInfluence(
            float2 delta,
            float radius,
            float2 inwardAxis,
            float mergeDeformation,
            float organicAspect,
            float organicBend) {
            float longitudinal = dot(delta, inwardAxis);
            float transverse = dot(
                delta,
                float2(-inwardAxis.y, inwardAxis.x));
            float inwardBlend = smoothstep(
                -0.35, 0.35, longitudinal / max(radius, 0.000001));
            float mergeStretch = mix(-0.10, 0.42, inwardBlend);
            float longitudinalScale = organicAspect
                + mergeDeformation * mergeStretch;
            float transverseScale = mix(
                1.0 - 0.45 * (organicAspect - 1.0),
                mix(0.90, 0.96, inwardBlend),
                mergeDeformation);
            float normalizedLongitudinal = longitudinal
                / max(radius * longitudinalScale, 0.000001);
            float bendEnvelope = 1.0 - sat(
                normalizedLongitudinal * normalizedLongitudinal);
            transverse -= radius * organicBend
                * bendEnvelope * bendEnvelope;
            float2 shapedDelta = float2(
                longitudinal / longitudinalScale,
                transverse / transverseScale);
            float squaredMetric = dot(shapedDelta, shapedDelta)
                / max(radius * radius, 0.000001);
            float softExtent = 1.0
                - smoothstep(2.10, 3.20, squaredMetric);
            return exp(-1.95 * squaredMetric) * softExtent;
        }

        float3 lightColorNight(float i) {
            float family = mod(i, 4.0);
            if (family < 0.5) return float3(0.88, 0.43, 0.42);
            if (family < 1.5) return float3(0.92, 0.58, 0.31);
            if (family < 2.5) return float3(0.90, 0.68, 0.34);
            return float3(0.78, 0.39, 0.54);
        }

        float3 lightColorDay(float i) {
            float family = mod(i, 4.0);
            if (family < 0.5) return float3(0.78, 0.32, 0.30);
            if (family < 1.5) return float3(0.82, 0.45, 0.22);
            if (family < 2.5) return float3(0.78, 0.55, 0.20);
            return float3(0.66, 0.28, 0.43);
        }

        float3 lightColor(float i, float dark) {
            return mix(lightColorDay(i), lightColorNight(i), dark);
        }

        half4 main(float2 fragCoord) {
            float2 res = safeResolution();
            float2 uv = fragCoord / res;
            float aspect = res.x / res.y;
            float2 p = float2(uv.x * aspect, uv.y);
            float intensity = sat(iIntensity);
            float intensityCurve = sqrt(intensity);
            float motionTime = iTime * mix(0.18, 0.24, intensityCurve);
            float fieldStrength = mix(0.56, 1.0, intensityCurve);
            // Low intensity begins as quiet wax rather than fully colored blobs; the
            // authored palette arrives progressively and is unchanged at full intensity.
            float colorStrength = mix(0.16, 0.92, intensity);
            float maximumDensityRamp = smoothstep(0.65, 0.98, intensity);
            float visiblePairCount = mix(1.0, 7.0, intensityCurve)
                + 2.0 * maximumDensityRamp;
            float shortAxisScale = min(aspect, 1.0);
            float baseRadius = mix(0.041, 0.055, intensityCurve)
                * shortAxisScale;

            float field = 0.0;
            float squaredLobeField = 0.0;
            float separationField = 0.0;
            float3 weightedColor = float3(0.0);
            float colorWeight = 0.0;
            for (int index = 0; index < 20; index++) {
                float i = float(index);
                float sizeSeed = fract((i + 1.0) * 0.618033989);
                float radiusScale = mix(0.74, 1.28, sizeSeed);
                float radius = baseRadius * radiusScale;
                float sourceMass = 1.0 / (radiusScale * radiusScale);
                float pair = floor(i * 0.5);
                float sideDirection = mod(i, 2.0) * 2.0 - 1.0;
                float presence = 1.0 - smoothstep(
                    visiblePairCount - 0.35,
                    visiblePairCount + 0.25,
                    pair);

                // Each sibling pair shares one lifecycle. Cohort-spaced seeds keep
                // every intensity tier distributed through the upward recycle.
                float cohort = floor(pair * 0.5);
                float cohortMember = mod(pair, 2.0) * 2.0 - 1.0;
                float lifecycleSeed = fract(
                    cohort * 0.381966011
                    + (cohortMember + 1.0) * 0.035);
                float phase = fract(
                    motionTime * 0.024 + lifecycleSeed);
                float easedRise = phase * phase * phase
                    * (phase * (phase * 6.0 - 15.0) + 10.0);
                float phaseSine = sin(phase * 3.1415927);
                float lifecycleEnvelope = phaseSine * phaseSine;
                float catchWave = sin(phase * 9.424778);
                float catchCloseness = 1.0 - smoothstep(
                    0.08, 0.52, abs(catchWave));
                float catchCycle = fract(phase * 3.0);
                float separationRetraction = catchCycle < 0.5
                    ? smoothstep(0.025, 0.18, catchCycle)
                    : 0.0;
                catchCloseness *= 1.0
                    - separationRetraction * 0.92;

                float pairLane = pair < 7.0
                    ? mix(0.08, 0.92, pair / 6.0)
                    : mix(0.14, 0.86, (pair - 7.0) / 2.0);

                // Neighboring pairs occasionally share a cheap cohort phase: gather
                // nonlinearly, dwell as one wax mass, then release together.
                float cohortParticipation = 1.0 - step(
                    5.5, pair);
                float cohortPhase = fract(
                    motionTime * 0.032 + cohort * 0.271);
                float cohortGather = smoothstep(
                    0.16, 0.50, cohortPhase)
                    * (1.0 - smoothstep(
                        0.64, 0.74, cohortPhase));
                cohortGather *= cohortGather
                    * cohortParticipation;
                float cohortRelease = smoothstep(
                    0.68, 0.76, cohortPhase)
                    * (1.0 - smoothstep(
                        0.82, 0.94, cohortPhase))
                    * cohortParticipation;
                float cohortCenter = mix(
                    0.15, 0.71, cohort / 2.0);
                pairLane = mix(
                    pairLane, cohortCenter, cohortGather * 0.68);
                float cohortTilt = mix(
                    -0.55, 0.55,
                    fract((cohort + 1.0) * 0.618033989));
                float outwardRoom = mix(
                    pairLane - 0.07,
                    0.93 - pairLane,
                    (cohortMember + 1.0) * 0.5);
                float cohortHorizontalImpulse = cohortMember
                    * cohortRelease
                    * min(0.070, max(0.015, outwardRoom * 0.70));
                float cohortVerticalImpulse = cohortMember
                    * cohortTilt * cohortRelease * 0.060;

                float breathing = 0.5 + 0.5 * sin(
                    motionTime * (0.031 + pair * 0.002)
                    + pair * 1.937);
                float pairSpread = mix(
                    mix(0.032, 0.050, breathing),
                    0.008,
                    catchCloseness);
                float laneWander = 0.015 * sin(
                    motionTime * 0.017 + pair * 2.117);
                float verticalExchange = 0.040
                    * catchWave * catchWave * catchWave
                    * lifecycleEnvelope;
                float commonY = 1.24 - easedRise * 1.48
                    + 0.045 * sin(
                        motionTime * 0.011 + pair * 1.713)
                        * phaseSine;
                float counterpartPhase = fract(
                    phase - cohortMember * 0.070);
                float counterpartRise = counterpartPhase
                    * counterpartPhase * counterpartPhase
                    * (counterpartPhase
                        * (counterpartPhase * 6.0 - 15.0)
                        + 10.0);
                float cohortY = (commonY
                    + 1.24 - counterpartRise * 1.48) * 0.5;
                commonY += clamp(
                    cohortY - commonY, -0.050, 0.050)
                    * cohortGather;
                float2 position = float2(
                    (pairLane + laneWander
                        + cohortHorizontalImpulse
                        + sideDirection * pairSpread) * aspect,
                    commonY + cohortVerticalImpulse
                        - sideDirection * verticalExchange * 1.48);
                float2 pairDelta = float2(
                    -sideDirection * pairSpread * 2.0 * aspect,
                    sideDirection * verticalExchange * 2.96);
                float pairDistance = max(length(pairDelta), 0.0001);
                float2 inwardAxis = pairDelta / pairDistance;
                float mergeDeformation = smoothstep(
                    0.30, 0.88, catchCloseness);
                float organicAspect = mix(1.08, 1.18, sizeSeed)
                    + (breathing - 0.5) * 0.06;
                float organicBend = ((sizeSeed - 0.5) * 0.18
                    + (breathing - 0.5) * 0.14)
                    * (1.0 - 0.72 * mergeDeformation);

                // One conserved source can bifurcate into two weighted Gaussian lobes.
                // Their weights sum to one and the offsets preserve the source centroid.
                float splitWave = 0.72 * sin(
                    motionTime * (0.024 + i * 0.0029) + i * 1.47)
                    + 0.28 * sin(
                        motionTime * (0.011 + i * 0.0013) + i * 2.31);
                float split = smoothstep(0.34, 0.88, splitWave);
                float mergeSuppression = smoothstep(
                    0.30, 0.72, catchCloseness);
                split *= 1.0 - mergeSuppression;
                float childWeight = split * 0.24;
                float splitAngle = i * 2.19
                    + motionTime * (0.010 + i * 0.0008);
                float2 splitDirection = float2(
                    cos(splitAngle),
                    sin(splitAngle));
                float splitDistance = radius * 2.55 * split;
                float2 mainPosition = position
                    - splitDirection * splitDistance * childWeight;
                float2 childPosition = position
                    + splitDirection * splitDistance * (1.0 - childWeight);
                float mainInfluence = blobInfluence(
                    p - mainPosition,
                    radius,
                    inwardAxis,
                    mergeDeformation,
                    organicAspect,
                    organicBend) * sourceMass * (1.0 - childWeight);
                float childInfluence = blobInfluence(
                    p - childPosition,
                    radius,
                    inwardAxis,
                    mergeDeformation,
                    organicAspect,
                    -organicBend) * sourceMass * childWeight;
                float lobePresence = presence * fieldStrength;
                mainInfluence *= lobePresence;
                childInfluence *= lobePresence;
                float influence = mainInfluence + childInfluence;
                float3 sourceColor = lightColor(i, iDark);
                float colorValue = dot(
                    sourceColor, float3(0.299, 0.587, 0.114));
                sourceColor = mix(
                    float3(colorValue), sourceColor, colorStrength);
                field += influence;
                squaredLobeField += mainInfluence * mainInfluence
                    + childInfluence * childInfluence;
                separationField += influence * cohortRelease;
                float localColorWeight = sqrt(influence);
                localColorWeight *= mix(
                    1.18, 1.0, sat(influence));
                weightedColor += sourceColor * localColorWeight;
                colorWeight += localColorWeight;
            }

            // Cross-lobe energy exists only where two masses share space. Promote a
            // substantial overlap into solid wax, but leave weak edge contact alone so
            // the joined mass keeps rounded shoulders instead of growing a flat bridge.
            float sharedField = sqrt(max(
                field * field - squaredLobeField, 0.0));
            float sharedConcentration = sharedField * smoothstep(
                0.035, 0.115, sharedField);
            float releasePressure = sat(
                separationField / max(field, 0.0001));
            sharedConcentration *= 1.0 - 0.78 * releasePressure;
            float liquidField = field + min(
                sharedConcentration * 1.20, 0.18);
            float3 blendedColor = weightedColor / max(colorWeight, 0.0001);
            // Edge softness: a wider smoothstep band here turns the blob boundary from a
            // crisp vector-like cutoff into a subtly feathered, liquid edge. Kept small so
            // the silhouette still reads as a defined body, not fog.
            float edgeMidpoint = 0.112;
            float edgeFeather = 0.008;
            float bodyMass = smoothstep(
                edgeMidpoint - edgeFeather,
                edgeMidpoint + edgeFeather,
                liquidField);
            float outAlpha = sat(
                bodyMass * mix(0.94, 0.97, iDark));
            float3 outColor = blendedColor * outAlpha;

            return half4(half3(outColor), half(outAlpha));
        }
        """;

    /// <summary>
    /// Static readonly: the shader is compiled once, when the type initializes, and all instances
    /// share the effect. The class name is passed along with the source.
    /// </summary>
    private static readonly SKRuntimeEffect Shader =
        CompileShader(SkSl, nameof(LavaLampEffect));

    /// <summary>
    /// Hands the compiled lava shader to the base class.
    /// </summary>
    protected override SKRuntimeEffect EffectShader => Shader;

    /// <summary>
    /// Only the dark value is added. In the shader, iDark blends the day and night palettes and
    /// moves the alpha scale from 0.94 to 0.97.
    /// </summary>
    protected override void AddUniforms(SKRuntimeEffectUniforms u, bool isDark)
        => AddDark(u, isDark);
}
