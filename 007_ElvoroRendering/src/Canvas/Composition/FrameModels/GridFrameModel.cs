/*
 * Draws a dot grid across the whole surface with an SkSL runtime shader whose compiled effect is
 * static and shared by every instance. Handle updates the retained size, camera, palette and
 * visibility from incoming messages, and Render turns them into shader uniforms and fills one
 * surface-sized rectangle. Both calls and Dispose run under one lock. Once disposed, Handle
 * returns false and Render draws nothing.
 */
using SkiaSharp;

using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.Rendering.Canvas.Composition.FrameModels;

/// <summary>
/// Paints the primary substrate as a full-surface fragment program. Its only
/// retained state is presentation data; the substrate has no scene and does
/// not animate.
/// </summary>
public sealed class GridFrameModel : IDisposable
{
    /// <summary>
    /// Each pixel is mapped into world space, snapped to the nearest multiple of the spacing and
    /// mapped back, and its coverage falls off over plus or minus uAa around the radius. For
    /// example, with spacing 10, scale 2 and offset 0, frag x 23 gives world 11.5, nearest 10,
    /// screen 20 and distance 3. Major dots are composited over minor dots with premultiplied
    /// source-over.
    /// </summary>
    private const string GridSkSl = """
uniform float2 uResolution;
uniform float2 uOffset;
uniform float  uScale;
uniform float  uMinorSpacing;
uniform float  uMajorSpacing;
uniform float  uMinorRadius;
uniform float  uMajorRadius;
uniform float4 uMinorColor;
uniform float4 uMajorColor;
uniform float  uShowMinor;
uniform float  uAa;

float dotCoverage(float2 frag, float spacing, float radius) {
    float2 world   = (frag - uOffset) / uScale;
    float2 nearest = floor(world / spacing + 0.5) * spacing;
    float2 screen  = nearest * uScale + uOffset;
    float  d       = distance(frag, screen);
    return 1.0 - smoothstep(radius - uAa, radius + uAa, d);
}

half4 premul(float4 color, float coverage) {
    float a = color.a * coverage;
    return half4(half3(color.rgb) * half(a), half(a));
}

half4 main(float2 fragCoord) {
    half4 outc = half4(0.0);
    if (uShowMinor > 0.5) {
        outc = premul(uMinorColor,
            dotCoverage(fragCoord, uMinorSpacing, uMinorRadius));
    }

    half4 major = premul(uMajorColor,
        dotCoverage(fragCoord, uMajorSpacing, uMajorRadius));
    return major + outc * (half(1.0) - major.a);
}
""";

    /// <summary>Immutable, process-lifetime shader — never disposed.</summary>
    private static readonly SKRuntimeEffect GridEffect = Compile();

    /// <summary>
    /// These buffers are overwritten at the start of every Render rather than being allocated per
    /// frame.
    /// </summary>
    private readonly float[] _majorColor = new float[4];
    private readonly float[] _minorColor = new float[4];
    private readonly float[] _offset = new float[2];
    private readonly SKPaint _paint = new() { BlendMode = SKBlendMode.SrcOver };
    private readonly FrameMessagePrelude _prelude = new();
    private readonly float[] _resolution = new float[2];
    /// <summary>
    /// Guards every mutable field, so a message, a frame and disposal never interleave.
    /// </summary>
    private readonly object _lifetimeGate = new();

    private PaletteMsg _palette = new(
        CanvasGridConstants.FallbackMinorDotColor,
        CanvasGridConstants.FallbackMajorDotColor);

    private bool _visible = true;
    private bool _disposed;
    /// <summary>
    /// Created lazily on the first drawn frame and reused; every uniform is added again each frame.
    /// </summary>
    private SKRuntimeEffectUniforms? _uniforms;

    public bool Handle(object message)
    {
        lock (_lifetimeGate)
        {
            if (_disposed)
            {
                return false;
            }

            // Messages the prelude recognises are consumed there, so the palette and visibility
            // checks never see them.
            if (_prelude.HandleCommon(message))
            {
                return true;
            }

            if (message is PaletteMsg palette)
            {
                _palette = palette;
                return true;
            }

            if (message is GridVisibilityMsg visibility)
            {
                _visible = visibility.Visible;
                return true;
            }

            return false;
        }
    }

    public void Render(SKCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        lock (_lifetimeGate)
        {
            // A zero size or a non-positive scale would make the shader divide by zero or draw
            // nothing useful, so the frame is skipped. GridEffect would be null if compilation
            // failed.
            if (_disposed
                || _prelude.Suspended
                || !_visible
                || GridEffect is null
                || _prelude.Width <= 0
                || _prelude.Height <= 0
                || _prelude.Camera.Scale <= 0)
            {
                return;
            }

            // The spacings and the minor-dot toggle are derived from the camera scale only.
            var uniforms = GridUniforms.Compute(_prelude.Camera.Scale);
            // A non-positive render scaling falls back to 1, giving an antialiasing band of half a
            // logical pixel. A scaling of 2 gives 0.25, so the band stays half a device pixel
            // wide.
            double renderScaling = _prelude.RenderScaling > 0 ? _prelude.RenderScaling : 1;
            float aa = (float)(0.5 / renderScaling);
            var runtimeUniforms = _uniforms ??= new SKRuntimeEffectUniforms(GridEffect);

            _resolution[0] = (float)_prelude.Width;
            _resolution[1] = (float)_prelude.Height;
            _offset[0] = (float)_prelude.Camera.OffsetX;
            _offset[1] = (float)_prelude.Camera.OffsetY;
            WriteColor(_minorColor, _palette.MinorDot);
            WriteColor(_majorColor, _palette.MajorDot);

            runtimeUniforms.Add("uResolution", _resolution);
            runtimeUniforms.Add("uOffset", _offset);
            runtimeUniforms.Add("uScale", (float)_prelude.Camera.Scale);
            runtimeUniforms.Add("uMinorSpacing", (float)uniforms.MinorSpacing);
            runtimeUniforms.Add("uMajorSpacing", (float)uniforms.MajorSpacing);
            runtimeUniforms.Add("uMinorRadius", (float)CanvasGridConstants.GridMinorDotRadius);
            runtimeUniforms.Add("uMajorRadius", (float)CanvasGridConstants.GridMajorDotRadius);
            runtimeUniforms.Add("uMinorColor", _minorColor);
            runtimeUniforms.Add("uMajorColor", _majorColor);
            runtimeUniforms.Add("uShowMinor", uniforms.ShowMinor ? 1f : 0f);
            runtimeUniforms.Add("uAa", aa);

            // The shader lives only for this draw, and clearing it from the paint afterwards keeps
            // the reused paint from holding a disposed shader.
            using var shader = GridEffect.ToShader(runtimeUniforms);
            _paint.Shader = shader;
            canvas.DrawRect(0, 0, (float)_prelude.Width, (float)_prelude.Height, _paint);
            _paint.Shader = null;
        }
    }

    /// <summary>The substrate is static; it never requests animation.</summary>
    public bool ShouldAnimate(long nowTicks) => false;

    public void Dispose()
    {
        lock (_lifetimeGate)
        {
            DisposeCore();
        }
    }

    /// <summary>
    /// Repeated calls return early, so the paint is disposed at most once.
    /// </summary>
    private void DisposeCore()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _paint.Dispose();
    }

    private static SKRuntimeEffect Compile()
    {
        // Any compilation error text is discarded.
        return SKRuntimeEffect.CreateShader(GridSkSl, out string _);
    }

    private static void WriteColor(float[] destination, VisualCore.Color.RgbaColor color)
    {
        // Channels from 0 to 255 are normalised to the 0 to 1 range the shader expects; for
        // example, 255 becomes 1.0 and 0 becomes 0.0.
        destination[0] = color.R / 255f;
        destination[1] = color.G / 255f;
        destination[2] = color.B / 255f;
        destination[3] = color.A / 255f;
    }
}
