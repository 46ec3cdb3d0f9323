using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas;

/// <summary>
/// The eyedropper's interactive surface. Two implementations:
///   • <see cref="InAppDropperOverlay"/> — a child window of the picker sampling a
///     one-frame snapshot of the host window (works cross-platform).
///   • <see cref="DropperOverlay"/> — a topmost window over a Windows GDI screen
///     sample, for picking any on-screen colour. It can't read another process's
///     pixels cross-platform, so it stays Windows-only.
/// Both share this overlay chrome (cursor swatch, Esc-cancels).
/// </summary>
internal abstract class EyedropperOverlay : Window
{
    /// <summary>Invoked with the sampled colour just before the window closes; the owner
    /// copies it into its own state so it survives the close.</summary>
    public event Action<Color>? ColorPicked;

    /// <summary>The colour under the cursor as of the last pointer move.</summary>
    internal Color SampledColor { get; private set; }

    /// <summary>The cursor position in client coordinates, for the swatch placement.</summary>
    internal Point CursorPos { get; private set; }
    
    /// <summary>
    /// Returns the colour at the pointer. It is called on every move and again on the confirming
    /// click, so it must be cheap enough to run per pointer event.
    /// </summary>
    protected abstract Color SampleUnderPointer(PointerEventArgs e);

    /// <summary>
    /// Draw the content behind the swatch for this implementation — the captured
    /// snapshot (in-app overlay) or nothing (screen overlay).
    /// </summary>
    protected virtual void RenderBackdrop(DrawingContext context, Rect bounds)
    {
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Sample before the swatch is invalidated, so the next render draws the colour and
        // position together.
        SampledColor = SampleUnderPointer(e);
        CursorPos = e.GetPosition(this);
        (Content as SwatchControl)?.InvalidateVisual();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left click confirms. Other buttons leave the overlay open and the sample
        // unchanged.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Re-sample at the press point rather than trusting the last move, since the click may
            // land without a preceding move event.
            SampledColor = SampleUnderPointer(e);
            // Handlers run before Close, so the owner has the colour while the overlay still
            // exists. Escape never raises this event, so a cancel leaves the owner's colour
            // untouched.
            ColorPicked?.Invoke(SampledColor);
            Close();
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Mark the key handled so Escape does not also reach the picker window behind.
            e.Handled = true;
        }
    }

    /// <summary>Draws the backdrop, a cursor-following filled swatch and outline.</summary>
    private sealed class SwatchControl : Control
    {
        private const double SwatchSize = 36;
        private const double CursorOffset = 18;
        private const double OutlineThickness = 2;

        private readonly EyedropperOverlay _owner;

        public SwatchControl(EyedropperOverlay owner) => _owner = owner;

        /// <summary>
        /// The backdrop is drawn first so the swatch and outlines paint on top of it.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            _owner.RenderBackdrop(context, Bounds);

            Point pos = _owner.CursorPos;
            Color sampled = _owner.SampledColor;

            // Opaque swatch so the sample stays readable wherever it lands.
            var swatchRect = new Rect(pos.X + CursorOffset, pos.Y + CursorOffset, SwatchSize, SwatchSize);

            // Keep the swatch inside the overlay bounds so it doesn't float off-screen.
            if (swatchRect.Right > Bounds.Width)
                swatchRect = new Rect(pos.X - CursorOffset - SwatchSize, swatchRect.Y, SwatchSize, SwatchSize);
            // The bottom check runs after the right-edge flip, so near a corner both axes flip
            // independently. For example, the swatch then sits 18 to 54 units up and left of the
            // cursor.
            if (swatchRect.Bottom > Bounds.Height)
                swatchRect = new Rect(swatchRect.X, pos.Y - CursorOffset - SwatchSize, SwatchSize, SwatchSize);

            // The white outline sits on the swatch edge. The dark ring drawn next is inflated by
            // the pen thickness, so the two strokes sit side by side instead of overlapping.
            context.DrawRectangle(
                new SolidColorBrush(sampled, 1.0),
                new Pen(Brushes.White, OutlineThickness),
                swatchRect,
                radiusX: 4,
                radiusY: 4);

            // High-contrast dark outline so the swatch reads on any background.
            context.DrawRectangle(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(180, 0, 0, 0), 1.0), OutlineThickness),
                swatchRect.Inflate(OutlineThickness),
                radiusX: 5,
                radiusY: 5);
        }
    }
}
