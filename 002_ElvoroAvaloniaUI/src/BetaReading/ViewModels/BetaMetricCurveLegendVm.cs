using Avalonia.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// What one line drawn on the metric chart means, as the page lists it beneath the chart.
/// </summary>
public sealed record BetaMetricCurveLegendVm(string Label, Color Color, bool IsDashed)
{
    /// <summary>The swatch's own brush, built once at construction.</summary>
    public IBrush SwatchBrush { get; } = new SolidColorBrush(Color);

    /// <summary>Whether the line is solid and so means one specific thing.</summary>
    public bool IsSolid => !IsDashed;
}
