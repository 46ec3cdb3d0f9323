using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Workspace;

/// <summary>
/// Shared <see cref="ItemEffectSpec"/> singletons for the workspace's
/// transient, accent-derived item effects (selection highlight, dragged
/// overlay, hover lift).
/// </summary>
public static class WorkspaceEffectSpecs
{
    /// <summary>
    /// Builds the selection look from one accent hue, keeping its RGB and swapping in fixed alphas
    /// for outline, fill and glow. FadeInMs is 0, so the highlight appears and disappears at once.
    /// </summary>
    public static ItemEffectSpec Selection(RgbaColor hue)
    {
        return new ItemEffectSpec(
            ItemOpacity: 1,
            ScaleFromCenter: 1,
            Overlay: null,
            BorderColor: WithAlpha(hue, WorkspaceRenderConstants.SelectionOutlineAlpha),
            BorderFill: WithAlpha(hue, WorkspaceRenderConstants.SelectionFillAlpha),
            BorderWidth: WorkspaceRenderConstants.SelectionOutlineWidthPx,
            CornerRadius: 4,
            GlowColor: WithAlpha(hue, WorkspaceRenderConstants.SelectionGlowAlpha),
            GlowBlur: WorkspaceRenderConstants.SelectionGlowBlurPx,
            GlowSpread: WorkspaceRenderConstants.SelectionGlowSpreadPx,
            FadeInMs: 0,
            Promote: false);
    }

    public static ItemEffectSpec Drag(RgbaColor hue)
    {
        // Same as selection except the item itself is drawn at 0.55 opacity. The outline, fill and
        // glow keep their own alphas.
        return Selection(hue) with { ItemOpacity = WorkspaceRenderConstants.DraggedItemOpacity };
    }

    /// <summary>
    /// Unlike selection, hover takes ready-made border and shadow colours with no alpha override
    /// and no inner fill. It fades in over 80 ms and is promoted above the other items.
    /// </summary>
    public static ItemEffectSpec Hover(RgbaColor border, RgbaColor shadow)
    {
        return new ItemEffectSpec(
            ItemOpacity: 1,
            ScaleFromCenter: 1,
            Overlay: null,
            BorderColor: border,
            BorderFill: null,
            BorderWidth: WorkspaceRenderConstants.HoverStyleBorderWidth,
            CornerRadius: WorkspaceRenderConstants.HoverCornerRadius,
            GlowColor: shadow,
            GlowBlur: WorkspaceRenderConstants.HoverShadowBlur,
            GlowSpread: WorkspaceRenderConstants.HoverShadowSpread,
            FadeInMs: WorkspaceRenderConstants.HoverFadeDurationMs,
            Promote: true);
    }

    /// <summary>
    /// Drops the incoming alpha entirely. A hue that is already translucent still ends up at the
    /// fixed alpha, for example 190 for the selection outline.
    /// </summary>
    private static RgbaColor WithAlpha(RgbaColor color, byte alpha)
    {
        return RgbaColor.FromArgb(alpha, color.R, color.G, color.B);
    }
}
