using Avalonia;
using Avalonia.Controls;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.FocusReading;

/// <summary>
/// A labelled slider that adjusts how strongly the Focus Mode veil covers the background.
/// </summary>
public sealed partial class FocusDimControl : UserControl
{
    /// <summary>Identifies the <see cref="DimOpacity"/> avalonia property.</summary>
    public static readonly DirectProperty<FocusDimControl, double> DimOpacityProperty =
        AvaloniaProperty.RegisterDirect<FocusDimControl, double>(
            nameof(DimOpacity),
            control => control.DimOpacity,
            (control, value) => control.DimOpacity = value);

    /// <summary>
    /// Starts unclamped; only values assigned through DimOpacity are passed through
    /// ClampDimOpacity.
    /// </summary>
    private double _dimOpacity = 0.88;

    /// <summary>
    /// Initializes a new instance of the <see cref="FocusDimControl"/> class.
    /// </summary>
    public FocusDimControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gets or sets a value indicating how strongly the veil tints the side outside the
    /// facing window. 0 disables the veil and leaves the background's effect uncovered.
    /// </summary>
    public double DimOpacity
    {
        get => _dimOpacity;
        // Clamping before SetAndRaise means the property never holds an out-of-range value, and
        // the TwoWay binding pushes the clamped value back to the slider.
        set => SetAndRaise(DimOpacityProperty, ref _dimOpacity, FocusVisualDefaults.ClampDimOpacity(value));
    }
}
