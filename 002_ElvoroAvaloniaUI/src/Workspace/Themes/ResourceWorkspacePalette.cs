/*
 * Builds Avalonia brushes, pens and colors from one resolved workspace palette, all fixed at
 * construction. The private constructor is reached only through FromResources, which passes in the
 * resolver's result. Most values are converted from the palette snapshot, while grid dots, status
 * colors, the drag ghost and hover colors come straight from the resolved result. Consumers read
 * the properties, turn hex strings into brushes with FromHex, or take the raw snapshot back with
 * ToSnapshot.
 */
using Avalonia;
using Avalonia.Media;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;

namespace Elvoro.AvaloniaUI.Workspace.Themes;

/// <summary>
/// Runtime workspace theme colors resolved from the active theme resources.
/// </summary>
public sealed class ResourceWorkspacePalette
{
    /// <summary>
    /// Kept so that ToSnapshot hands back the same snapshot the brushes and pens were built from.
    /// </summary>
    private readonly WorkspacePaletteSnapshot _snapshot;

    private ResourceWorkspacePalette(WorkspaceResolvedPalette resolved)
    {
        _snapshot = resolved.Snapshot;

        FocusDefaultFill = Brush(_snapshot.FocusFill.ToAvaloniaColor());
        FocusBorder = Pen(_snapshot.FocusBorder.ToAvaloniaColor(), _snapshot.FocusBorderWidth);
        EmptySlotFill = Brush(_snapshot.EmptySlotFill.ToAvaloniaColor());
        EmptySlotOutline = Pen(_snapshot.EmptySlotOutline.ToAvaloniaColor(), _snapshot.EmptySlotOutlineWidth);
        SpaceGuide = Brush(_snapshot.SpaceGuide.ToAvaloniaColor());
        SceneFill = Brush(_snapshot.SceneFill.ToAvaloniaColor());
        SceneBorder = Pen(_snapshot.SceneBorder.ToAvaloniaColor(), _snapshot.SceneBorderWidth);
        TimestampHeaderFill = _snapshot.TimestampHeaderFill.ToAvaloniaColor();
        TimestampHeaderBorder = _snapshot.TimestampHeaderBorder.ToAvaloniaColor();
        TimestampLabel = _snapshot.TimestampLabel.ToAvaloniaColor();
        // These come from the resolved result rather than the snapshot and are used as Avalonia
        // colors directly, with no conversion.
        GridMajorDotBrush = Brush(resolved.GridMajorDot);
        GridMinorDotBrush = Brush(resolved.GridMinorDot);
        WorkspaceLabelBrush = Brush(_snapshot.SceneLabel.ToAvaloniaColor());
        WorkspaceLabelLight = _snapshot.LabelLight.ToAvaloniaColor();
        WorkspaceLabelDark = _snapshot.LabelDark.ToAvaloniaColor();
        Invalid = resolved.Invalid;
        Destructive = resolved.Destructive;
        DragGhostFill = Brush(resolved.DragGhostFill);
        // Only the three colors are set, so border width, corner radius, shadow blur and spread,
        // and fade time keep HoverStyle's defaults (2, 4, 7, 1 and 80 ms). HoverStyle.Default
        // returns this style when it is given a palette.
        DefaultHoverStyle = new HoverStyle
        {
            BorderColor = resolved.HoverBorder,
            BorderFill = resolved.HoverFill,
            ShadowColor = resolved.HoverShadow,
        };
    }

    public IBrush FocusDefaultFill { get; }
    public IPen FocusBorder { get; }
    public IBrush EmptySlotFill { get; }
    public IPen EmptySlotOutline { get; }
    public IBrush SpaceGuide { get; }
    public IBrush SceneFill { get; }
    public IPen SceneBorder { get; }
    public Color TimestampHeaderFill { get; }
    public Color TimestampHeaderBorder { get; }
    public Color TimestampLabel { get; }
    public IBrush GridMajorDotBrush { get; }
    public IBrush GridMinorDotBrush { get; }
    public IBrush WorkspaceLabelBrush { get; }
    public Color WorkspaceLabelLight { get; }
    public Color WorkspaceLabelDark { get; }
    public HoverStyle DefaultHoverStyle { get; }
    public Color Invalid { get; }
    public Color Destructive { get; }
    public IBrush DragGhostFill { get; }

    public static ResourceWorkspacePalette FromResources()
    {
        return new ResourceWorkspacePalette(WorkspacePaletteResolver.Resolve());
    }

    public IBrush FromHex(string hex)
    {
        // A string that fails to parse falls back to FocusDefaultFill instead of failing.
        return BrushCache.TryParseColor(hex, out var color)
            ? BrushCache.GetSolidBrush(color)
            : FocusDefaultFill;
    }

    public WorkspacePaletteSnapshot ToSnapshot()
    {
        return _snapshot;
    }

    /// <summary>
    /// Each call makes a new brush, so every property holds its own instance, unlike FromHex, which
    /// goes through BrushCache.
    /// </summary>
    private static IBrush Brush(Color color) => new SolidColorBrush(color);
    private static IPen Pen(Color color, double thickness) => new Pen(new SolidColorBrush(color), thickness);
}
