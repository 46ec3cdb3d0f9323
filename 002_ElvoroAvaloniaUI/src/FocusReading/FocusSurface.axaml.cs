using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.FocusReading;

/// <summary>
/// Hosts Focus Mode: the facing document layer, the ambient background effects behind a tinted veil, and an overlay chrome strip above the body content.
/// </summary>
public sealed partial class FocusSurface : UserControl
{
    /// <summary>Identifies the <see cref="DimOpacity"/> avalonia property.</summary>
    public static readonly DirectProperty<FocusSurface, double> DimOpacityProperty =
        AvaloniaProperty.RegisterDirect<FocusSurface, double>(
            nameof(DimOpacity),
            surface => surface.DimOpacity,
            (surface, value) => surface.DimOpacity = value);

    /// <summary>Identifies the <see cref="ChromeContent"/> avalonia property.</summary>
    public static readonly StyledProperty<object?> ChromeContentProperty =
        AvaloniaProperty.Register<FocusSurface, object?>(nameof(ChromeContent));

    /// <summary>Identifies the <see cref="BodyContent"/> avalonia property.</summary>
    public static readonly StyledProperty<object?> BodyContentProperty =
        AvaloniaProperty.Register<FocusSurface, object?>(nameof(BodyContent));

    /// <summary>
    /// Same starting value as FocusDimControl, so a freshly bound pair agrees before any change is
    /// raised.
    /// </summary>
    private double _dimOpacity = 0.88;

    /// <summary>
    /// Initializes a new instance of the <see cref="FocusSurface"/> class.
    /// </summary>
    public FocusSurface()
    {
        InitializeComponent();

        // The ambient layers keep running even while effects are globally suspended.
        PartAmbient.IgnoreGlobalSuspend = true;
        // Both overlays need the flag; setting only one would freeze half of the ambient effect
        // during a global suspend.
        PartAmbientForeground.IgnoreGlobalSuspend = true;
    }

    /// <summary>
    /// Gets or sets a value indicating how strongly the background's veil (dim mode) covers it:
    /// 0 hides the veil, 1 covers the background fully.
    /// </summary>
    public double DimOpacity
    {
        get => _dimOpacity;
        set
        {
            // Clamp once and reuse it so the stored value and the visibility check cannot
            // disagree.
            var clamped = FocusVisualDefaults.ClampDimOpacity(value);
            SetAndRaise(DimOpacityProperty, ref _dimOpacity, clamped);
            // At 0 the veil is removed from rendering rather than drawn at zero opacity. Any input
            // the clamp turns into 0 hides it too.
            PartDim.IsVisible = clamped > 0;
        }
    }

    /// <summary>
    /// Gets or sets the content of the overlay chrome strip.
    /// </summary>
    public object? ChromeContent
    {
        get => GetValue(ChromeContentProperty);
        set => SetValue(ChromeContentProperty, value);
    }

    /// <summary>
    /// Gets or sets the content of the facing document.
    /// </summary>
    public object? BodyContent
    {
        get => GetValue(BodyContentProperty);
        set => SetValue(BodyContentProperty, value);
    }

    /// <summary>
    /// Gets the facing layer, painted with <see cref="SetFacingBrush"/>.
    /// </summary>
    public Border FacingLayer => PartFacing;

    /// <summary>
    /// Gets the dim veil layer, whose opacity follows <see cref="DimOpacity"/>. Painted with the
    /// same brush as the facing layer.
    /// </summary>
    public Border DimLayer => PartDim;

    /// <summary>
    /// Gets the ambient effect layer drawn on the background effect layer, behind the dim veil.
    /// </summary>
    public AmbientEffectOverlay BackgroundEffect => PartAmbient;

    /// <summary>
    /// Gets the ambient effect layer drawn on the foreground effect layer.
    /// </summary>
    public AmbientEffectOverlay ForegroundEffect => PartAmbientForeground;

    /// <summary>
    /// Paints both the facing layer and the dim veil with <paramref name="brush"/>.
    /// </summary>
    /// <param name="brush">The brush to paint with; must not be null.</param>
    public void SetFacingBrush(IBrush brush)
    {
        // Check before assigning so a null brush leaves both layers unchanged instead of painting
        // only one.
        ArgumentNullException.ThrowIfNull(brush);
        FacingLayer.Background = brush;
        // The veil shares the facing brush, so raising DimOpacity tints the ambient background
        // toward the facing colour, and at 1 hides it completely.
        DimLayer.Background = brush;
    }
}
