using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// One data cell contributed to a snapshot's grid chart: diverging-colormapped
/// value fill; <c>Badge</c> set marks a protagonist attribution cell.
/// </summary>
public readonly record struct GridCellSpec(
    int Row,
    int Col,
    double Value,
    RgbaColor Fill,
    string? Badge = null,
    bool IsBadge = false);
