using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Rendering.Core;

/// <summary>
/// Records the one-time animation entrance a card should play.
/// </summary>
public readonly record struct Entrance
{
    /// <param name="fromScale">
    /// Uniform scale to apply to the card about <see cref="Anchor"/>, eased to 1 over the entrance.
    /// <c>2</c> = drop-in (oversized, settles), <c>0</c> = grow-in (from nothing).
    /// </param>
    /// <param name="anchor">
    /// The diagram-space point scaling is anchored to. Null = scale about the card's own center.
    /// </param>
    /// <param name="delayMs">Milliseconds after mount before the entrance starts (stagger).</param>
    /// <param name="durationMs">Duration in ms. Null = default duration.</param>
    /// <param name="fade">When true, opacity is eased from transparent to opaque over the same window.</param>
    public Entrance(
        double fromScale,
        Rect? anchor = null,
        double delayMs = 0,
        double? durationMs = null,
        bool fade = true)
    {
        FromScale = fromScale;
        Anchor = anchor;
        DelayMs = delayMs;
        DurationMs = durationMs;
        Fade = fade;
    }

    /// <summary>
    /// Scale eased to 1 over the entrance; 1 means no size change.
    /// </summary>
    public double FromScale { get; init; }

    /// <summary>
    /// Null scales about the card's own centre.
    /// </summary>
    public Rect? Anchor { get; init; }

    public double DelayMs { get; init; }

    /// <summary>
    /// Null uses the default duration; 0 is what Signal passes.
    /// </summary>
    public double? DurationMs { get; init; }

    public bool Fade { get; init; }

    /// <summary>A drop-in: oversized, settling to natural size.</summary>
    public static Entrance DropIn(double delayMs = 0) => new(2.0, delayMs: delayMs);

    /// <summary>A grow-in: from nothing to natural size.</summary>
    public static Entrance GrowIn(double delayMs = 0) => new(0.0, delayMs: delayMs);

    /// <summary>A drop-in scaled about the given anchor.</summary>
    public static Entrance DropInFrom(Rect anchor, double delayMs = 0)
        => new(2.0, anchor, delayMs);

    /// <summary>A grow-in scaled about the given anchor.</summary>
    public static Entrance GrowInFrom(Rect anchor, double delayMs = 0)
        => new(0.0, anchor, delayMs);

    /// <summary>A positional refresh for cards already settled on the canvas.</summary>
    public static Entrance ResizeFrom(Rect anchor, double delayMs = 0)
        => new(1.0, anchor, delayMs, 360.0, false);

    /// <summary>A momentary signal with no scaling, fade or duration.</summary>
    public static Entrance Signal()
        => new(1.0, null, 0, 0, false);
}
