using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// The dot grid under a free canvas, drawn in world space under the pushed camera. Its spacing
/// follows <see cref="GridUniforms"/>, so the grid keeps a steady on-screen size as the camera
/// zooms: a major dot at every major step and, while they are far enough apart, minor dots at the
/// fifths between.
/// </summary>
internal sealed class GridShaderVisual : Control, ICameraLayer
{
    private static readonly Color DefaultMinor = CanvasGridConstants.FallbackMinorDotColor.ToAvaloniaColor();
    private static readonly Color DefaultMajor = CanvasGridConstants.FallbackMajorDotColor.ToAvaloniaColor();

    private Camera? _camera;
    private bool _visible = true;
    private IImmutableSolidColorBrush _minorBrush = new ImmutableSolidColorBrush(DefaultMinor);
    private IImmutableSolidColorBrush _majorBrush = new ImmutableSolidColorBrush(DefaultMajor);

    public GridShaderVisual()
    {
        IsHitTestVisible = false;
    }

    public Camera? CanvasVm
    {
        get => _camera;
        set
        {
            if (ReferenceEquals(_camera, value))
                return;
            if (_camera is not null)
                _camera.SnapshotChanged -= OnCameraSnapshotChanged;
            _camera = value;
            if (_camera is not null)
                _camera.SnapshotChanged += OnCameraSnapshotChanged;
            InvalidateVisual();
        }
    }

    /// <summary>Shows or hides the dots (the "show canvas grid dots" setting).</summary>
    public void SetVisible(bool visible)
    {
        if (_visible == visible)
            return;
        _visible = visible;
        InvalidateVisual();
    }

    /// <summary>Dot colours from the palette; null keeps the fallback for that dot kind.</summary>
    public void SetColors(Color? minor, Color? major)
    {
        _minorBrush = new ImmutableSolidColorBrush(minor ?? DefaultMinor);
        _majorBrush = new ImmutableSolidColorBrush(major ?? DefaultMajor);
        InvalidateVisual();
    }

    private void OnCameraSnapshotChanged(object? sender, EventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!_visible || Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        var offsetX = _camera?.OffsetX ?? 0;
        var offsetY = _camera?.OffsetY ?? 0;
        var scale = _camera?.Scale ?? 1;
        if (!double.IsFinite(scale) || scale <= 0)
            return;

        var uniforms = GridUniforms.Compute(scale);
        var step = uniforms.ShowMinor ? uniforms.MinorSpacing : uniforms.MajorSpacing;
        var perMajor = (long)Math.Round(uniforms.MajorSpacing / step);

        var firstColumn = (long)Math.Floor(-offsetX / scale / step);
        var lastColumn = (long)Math.Ceiling((Bounds.Width - offsetX) / scale / step);
        var firstRow = (long)Math.Floor(-offsetY / scale / step);
        var lastRow = (long)Math.Ceiling((Bounds.Height - offsetY) / scale / step);

        for (var row = firstRow; row <= lastRow; row++)
        {
            var y = (row * step * scale) + offsetY;
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                var x = (column * step * scale) + offsetX;
                var major = column % perMajor == 0 && row % perMajor == 0;
                var radius = major ? CanvasGridConstants.GridMajorDotRadius : CanvasGridConstants.GridMinorDotRadius;
                context.DrawEllipse(major ? _majorBrush : _minorBrush, null, new Point(x, y), radius, radius);
            }
        }
    }
}
