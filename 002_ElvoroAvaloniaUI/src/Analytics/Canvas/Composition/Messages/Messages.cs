using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>The out-of-band chart inputs: the colours a chart is drawn with.</summary>
public sealed record ChartPaletteMsg(RgbaColor Axis, RgbaColor Grid, RgbaColor ZeroLine, RgbaColor Label, RgbaColor GraphNode, RgbaColor GraphEdge, RgbaColor PassageGraphNode, RgbaColor PassageGraphEdge, RgbaColor SeriesPrimary, RgbaColor SeriesSecondary, RgbaColor Status1, RgbaColor Status2, RgbaColor Status3, RgbaColor Status4, RgbaColor RolePlant, RgbaColor RoleReveal, RgbaColor RoleMisdirect, RgbaColor RolePayoff, RgbaColor Positive, RgbaColor Negative, RgbaColor Neutral, RgbaColor EmptyCell, RgbaColor SelectionRing, RgbaColor ContentSurface, RgbaColor InverseLabel, RgbaColor Accent, RgbaColor TagFallback);

/// <summary>A stable handle onto one bar or line point: a series (level) index and a datum index within it.</summary>
public readonly record struct ChartDatumKey(int Series, int Index);
