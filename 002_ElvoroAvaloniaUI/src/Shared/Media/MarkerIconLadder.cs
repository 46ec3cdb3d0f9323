using AppMarker = Elvoro.AppDomain.Beats.Marker;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.Rendering.Media.Phosphor;
using PhosphorGlyphs = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// The marker's two-rung badge icon ladder — AUTHORED (<see cref="Marker.IconGlyph"/>
/// / <see cref="Marker.IconAsset"/>) ELSE the default <c>map-pin</c>: no authored
/// icon ⇒ map-pin.
/// For the chart: an asset varies per Location; the glyph rung recolors per Type via the
/// family theme slot — never a distinct mark per graph.
/// </summary>
public static class MarkerIconLadder
{
    /// <summary>The single agreed default for markers with no authored icon.</summary>
    public const string DefaultGlyph = "map-pin";

    /// <summary>
    /// True when the marker AUTHORED at least one badge rung (asset or glyph) — the badge consumer's
    /// gate for painting an authored mark instead of its type icon.
    /// </summary>
    public static bool HasAuthoredIcon(AppMarker marker) =>
        marker.IconAsset is not null || !string.IsNullOrWhiteSpace(marker.IconGlyph);

    /// <summary>
    /// The badge asset — the marker's authored <see cref="Marker.IconAsset"/> alone; <c>null</c>
    /// when the marker names none (the glyph rung draws instead).
    /// </summary>
    public static ImageAsset? Asset(AppMarker marker) => marker.IconAsset;

    /// <summary>
    /// The badge glyph (no asset, or its decode failed): the authored
    /// <see cref="Marker.IconGlyph"/>, else the type default <c>map-pin</c>. Delegated to the
    /// app-domain resolution so the viewer and the authoring companion agree.
    /// </summary>
    public static string Glyph(AppMarker marker) => MarkerIconResolution.Glyph(marker);

    /// <summary>
    /// The Phosphor weight for a typed name, defaulting to Bold — thin pins read
    /// poorly at badge size.
    /// </summary>
    public static PhosphorWeight Weight(AppMarker marker) =>
        PhosphorGlyphs.ParseWeight(marker.IconWeight);

    /// <summary>
    /// The effective colour hex for the GLYPH rung (not the asset rung): the marker's authored
    /// colour override (a hex or a named theme token, resolved by the renderer), else the
    /// marker-type family slot. Never from naming inference and never a distinct
    /// glyph per graph — one type, one slot.
    /// </summary>
    public static string EffectiveColorHex(AppMarker marker) => MarkerIconResolution.EffectiveColorHex(marker);
}
