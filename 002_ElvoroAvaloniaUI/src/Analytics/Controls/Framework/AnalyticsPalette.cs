/*
 * Maps each chart colour role to a colour from the current theme. Most roles pass a named resource
 * key and a fixed fallback colour to ThemeResources.ResolveColor through one helper. The axis,
 * grid, zero-line and label tones instead come from the theme's primary text colour at fixed
 * alphas. Several roles have no key of their own and delegate to another role, so graph and
 * passage graph colours follow the series and edge colours.
 */
using Elvoro.AvaloniaUI.Themes;

using Avalonia;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Analytics.Controls.Framework
{
  /// <summary>
  /// Theme-aware semantic colors for Analytics visualizations. Chart code consumes roles
  /// instead of choosing raw colours locally.
  /// </summary>
  internal static class AnalyticsPalette
  {
    /// <summary>
    /// Each key is used by exactly one role method below; renaming a key here changes which theme
    /// resource that role reads.
    /// </summary>
    const string SeriesPrimaryKey = "AnalyticsSeriesPrimaryColor";
    const string SeriesSecondaryKey = "AnalyticsSeriesSecondaryColor";
    const string GraphEdgeKey = "AnalyticsGraphEdgeColor";
    const string Status1Key = "AnalyticsStatus1Color";
    const string Status2Key = "AnalyticsStatus2Color";
    const string Status3Key = "AnalyticsStatus3Color";
    const string Status4Key = "AnalyticsStatus4Color";
    const string PositiveKey = "AnalyticsPositiveColor";
    const string NegativeKey = "AnalyticsNegativeColor";
    const string NeutralKey = "AnalyticsNeutralColor";
    const string CautionKey = "AnalyticsCautionColor";
    const string EmptyCellKey = "AnalyticsEmptyCellColor";
    const string SelectionRingKey = "CanvasSelectionAccentColor";
    const string RolePlantKey = "AnalyticsRolePlantColor";
    const string RoleRevealKey = "AnalyticsRoleRevealColor";
    const string RoleMisdirectKey = "AnalyticsRoleMisdirectColor";
    const string RolePayoffKey = "AnalyticsRolePayoffColor";
    const string ContentSurfaceKey = "SceneColor";
    const string InverseLabelKey = "TextFillInverseColor";
    const string AccentKey = "AccentDefaultColor";
    const string TagFallbackKey = "AnalyticsTagFallbackColor";

    // Theme-neutral secondary tones, derived from the workspace text colour so they read on
    // both the light and dark artboards.
    internal static Color AxisColor() { return ThemeText(150); }
    /// <summary>
    /// At alpha 40 of 255 grid lines stay faint; the zero line (110), axis (150) and labels (220)
    /// step up in opacity, so labels stand out most.
    /// </summary>
    internal static Color GridColor() { return ThemeText(40); }
    internal static Color ZeroLineColor() { return ThemeText(110); }
    internal static Color LabelColor() { return ThemeText(220); }
    internal static Color ContentSurface() { return Resource(ContentSurfaceKey, Color.FromRgb(42, 42, 42)); }
    internal static Color InverseLabel() { return Resource(InverseLabelKey, Color.FromRgb(28, 28, 28)); }
    internal static Color Accent() { return Resource(AccentKey, Color.FromRgb(122, 163, 204)); }

    // Generic ordered/graph series; the graph roles reuse them.
    internal static Color SeriesPrimary() { return Resource(SeriesPrimaryKey, Color.FromRgb(95, 114, 130)); }
    internal static Color SeriesSecondary() { return Resource(SeriesSecondaryKey, Color.FromRgb(112, 98, 112)); }
    /// <summary>
    /// Graph node, passage graph node, edge and relationship accent roles read no key of their own;
    /// changing SeriesPrimary, SeriesSecondary or GraphEdge recolours them too.
    /// </summary>
    internal static Color GraphNode() { return SeriesPrimary(); }
    internal static Color GraphEdge() { return Resource(GraphEdgeKey, Color.FromRgb(97, 108, 116)); }
    internal static Color PassageGraphNode() { return SeriesPrimary(); }
    internal static Color PassageGraphEdge() { return GraphEdge(); }
    internal static Color PassageGraphRelationshipAccent() { return SeriesSecondary(); }

    // Semantic value colours.
    internal static Color Positive() { return Resource(PositiveKey, Color.FromRgb(111, 155, 98)); }
    internal static Color Negative() { return Resource(NegativeKey, Color.FromRgb(203, 105, 85)); }
    internal static Color Neutral() { return Resource(NeutralKey, Color.FromRgb(184, 170, 152)); }
    /// <summary>
    /// The EmptyCell fallback is the Neutral fallback RGB at alpha 28, so an empty cell shows a
    /// faint wash of the neutral tone; the SelectionRing fallback is near-opaque white at alpha
    /// 235.
    /// </summary>
    internal static Color EmptyCell() { return Resource(EmptyCellKey, Color.FromArgb(28, 184, 170, 152)); }
    internal static Color SelectionRing() { return Resource(SelectionRingKey, Color.FromArgb(235, 255, 255, 255)); }

    // Status colours.
    internal static Color Status1() { return Resource(Status1Key, Color.FromRgb(106, 116, 123)); }
    internal static Color Status2() { return Resource(Status2Key, Color.FromRgb(94, 130, 153)); }
    internal static Color Status3() { return Resource(Status3Key, Color.FromRgb(118, 116, 154)); }
    internal static Color Status4() { return Resource(Status4Key, Color.FromRgb(148, 106, 132)); }

    // Thread role colours.
    internal static Color RolePlant() { return Resource(RolePlantKey, Color.FromRgb(193, 154, 85)); }
    internal static Color RoleReveal() { return Resource(RoleRevealKey, Color.FromRgb(79, 145, 137)); }
    internal static Color RoleMisdirect() { return Resource(RoleMisdirectKey, Color.FromRgb(185, 101, 82)); }
    internal static Color RolePayoff() { return Resource(RolePayoffKey, Color.FromRgb(107, 146, 95)); }
    internal static Color TagFallback()
    {
      // Unlike the other fallbacks, which are built from byte components, this one is parsed from
      // a hex string on each call; Color.Parse throws on a malformed string, so any edit must stay
      // valid hex.
      return Resource(TagFallbackKey, Color.Parse("#6B8271"));
    }
    internal static Color Caution() { return Resource(CautionKey, Color.FromRgb(194, 154, 84)); }

    /// <summary>
    /// Every text-derived tone goes through here with the same primary text key and the same three
    /// 220 components; only the alpha differs from role to role.
    /// </summary>
    static Color ThemeText(byte alpha)
    {
      return ThemedBrushSet.TextColor(alpha, "TextFillPrimaryColor", 220, 220, 220);
    }

    /// <summary>
    /// Every keyed role goes through this single helper, so a change to how theme colours are
    /// resolved lands in one place.
    /// </summary>
    static Color Resource(string key, Color fallback)
    {
      return ThemeResources.ResolveColor(key, fallback);
    }
  }
}
