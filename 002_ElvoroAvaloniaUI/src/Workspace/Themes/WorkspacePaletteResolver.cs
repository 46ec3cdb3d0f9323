using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Workspace.Themes;

/// <summary>
/// The workspace colours read from the active theme: the snapshot the renderer draws with, plus
/// the colours only the interactive layer uses (grid dots, drag ghost, invalid and destructive
/// marks, and the hover accent).
/// </summary>
/// <param name="Snapshot">What the compositor draws items, lanes and timestamps with.</param>
/// <param name="GridMajorDot">Major grid dot colour.</param>
/// <param name="GridMinorDot">Minor grid dot colour.</param>
/// <param name="Invalid">Colour of a refused drop or placement.</param>
/// <param name="Destructive">Colour of a removing action (remove region, delete).</param>
/// <param name="DragGhostFill">Fill of a dragged item's ghost.</param>
/// <param name="HoverBorder">Hover outline colour.</param>
/// <param name="HoverFill">Hover fill colour.</param>
/// <param name="HoverShadow">Hover glow colour.</param>
public sealed record WorkspaceResolvedPalette(
    WorkspacePaletteSnapshot Snapshot,
    Color GridMajorDot,
    Color GridMinorDot,
    Color Invalid,
    Color Destructive,
    Color DragGhostFill,
    Color HoverBorder,
    Color HoverFill,
    Color HoverShadow);

/// <summary>
/// Reads <see cref="WorkspaceResolvedPalette"/> from the theme resources (the <c>Ws…Color</c>
/// keys of the palettes), falling back to the dark palette's values for a key the active theme
/// lacks.
/// </summary>
public static class WorkspacePaletteResolver
{
    private const double SceneBorderWidth = 1.5;
    private const double FocusBorderWidth = 1.5;
    private const double EmptySlotOutlineWidth = 1.0;

    /// <summary>Resolves the palette from the current application theme.</summary>
    public static WorkspaceResolvedPalette Resolve()
    {
        var sceneFill = ThemeColor("WsSceneFillColor", "#FF232323");
        var focusFill = ThemeColor("WsFocusFillColor", "#FF2A3540");
        // A light theme's primary text is its dark one, and its inverse text the light one.
        var variant = Avalonia.Application.Current?.ActualThemeVariant;
        var lightTheme = variant == ThemeVariant.Light || variant?.InheritVariant == ThemeVariant.Light;
        var labelLight = ThemeColor(lightTheme ? "TextFillInverseColor" : "TextFillPrimaryColor", "#FFF2F2F2");
        var labelDark = ThemeColor(lightTheme ? "TextFillPrimaryColor" : "TextFillInverseColor", "#FF1B1B1B");
        var accent = ThemeColor("CanvasSelectionAccentColor", "#FF5B9BD5");
        var canvasBackground = ThemeColor("BaseBackgroundColor", "#FF151110");
        var destructive = ThemeResources.TryBrush("SystemFillColorCriticalBrush") is ISolidColorBrush critical
            ? critical.Color
            : Colors.IndianRed;

        var snapshot = new WorkspacePaletteSnapshot(
            SceneFill: sceneFill.ToRgbaColor(),
            SceneBorder: ThemeColor("WsSceneBorderColor", "#C05B7FA3").ToRgbaColor(),
            SceneBorderWidth: SceneBorderWidth,
            SceneLabel: LabelFor(sceneFill, labelLight, labelDark).ToRgbaColor(),
            FocusFill: focusFill.ToRgbaColor(),
            FocusLabel: LabelFor(focusFill, labelLight, labelDark).ToRgbaColor(),
            LabelLight: labelLight.ToRgbaColor(),
            LabelDark: labelDark.ToRgbaColor(),
            FocusBorder: ThemeColor("WsFocusBorderColor", "#DC7AA3CC").ToRgbaColor(),
            FocusBorderWidth: FocusBorderWidth,
            HoverAccent: accent.ToRgbaColor(),
            EmptySlotFill: ThemeColor("WsEmptySlotFillColor", "#2C7A93B8").ToRgbaColor(),
            EmptySlotOutline: ThemeColor("WsEmptySlotOutlineColor", "#707A93B8").ToRgbaColor(),
            EmptySlotOutlineWidth: EmptySlotOutlineWidth,
            SpaceGuide: ThemeColor("WsSpaceGuideColor", "#587A93B8").ToRgbaColor(),
            TimestampHeaderFill: ThemeColor("WsTimestampHeaderFillColor", "#FF1D1D1D").ToRgbaColor(),
            TimestampHeaderBorder: ThemeColor("WsTimestampHeaderBorderColor", "#66353535").ToRgbaColor(),
            TimestampLabel: ThemeColor("WsTimestampLabelColor", "#FFC6C6C6").ToRgbaColor(),
            CanvasBackground: canvasBackground.ToRgbaColor(),
            FontFamily: FontManager.Current.DefaultFontFamily.Name);

        return new WorkspaceResolvedPalette(
            snapshot,
            GridMajorDot: ThemeColor("WsGridMajorDotColor", "#48A6A6A6"),
            GridMinorDot: ThemeColor("WsGridMinorDotColor", "#2C767676"),
            Invalid: ThemeColor("WsInvalidColor", "#FFC7685C"),
            Destructive: destructive,
            DragGhostFill: ThemeColor("WsDragGhostFillColor", "#487A93B8"),
            HoverBorder: accent,
            HoverFill: WithAlpha(accent, 0x30),
            HoverShadow: WithAlpha(accent, 0x60));
    }

    private static Color ThemeColor(string key, string fallback) =>
        ThemeResources.ResolveColor(key, Avalonia.Media.Color.Parse(fallback));

    /// <summary>Light or dark label text, whichever reads on <paramref name="fill"/>.</summary>
    private static Color LabelFor(Color fill, Color light, Color dark) =>
        Elvoro.VisualCore.Color.ColorContrastEngine.PrefersDarkText(
            Elvoro.VisualCore.Color.ColorContrastEngine.RelativeLuminance(fill.R / 255d, fill.G / 255d, fill.B / 255d))
            ? dark
            : light;

    private static Color WithAlpha(Color color, byte alpha) => Avalonia.Media.Color.FromArgb(alpha, color.R, color.G, color.B);
}
