using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Workspace.Core;

/// <summary>LOD decisions that every workspace renderer shares. Pure functions over the same thresholds.</summary>
internal static class Lod
{
    /// <summary>
    /// The font size passed in must already be in screen pixels, meaning world size times scale.
    /// Text smaller than 5 px is skipped.
    /// </summary>
    internal static bool ShouldDrawText(double screenFontSize) => screenFontSize >= WorkspaceRenderConstants.LodMinFontSize;

    internal static bool ShouldDrawDetail(double scale) => scale >= WorkspaceRenderConstants.LodSimplifyThreshold;

    /// <summary>
    /// Slices by UTF-16 code units, so a surrogate pair at position 60 can be split. Text of 60
    /// chars or fewer comes back as the same instance.
    /// </summary>
    internal static string TruncateLabel(string text) =>
        text.Length <= WorkspaceRenderConstants.LodMaxLabelChars
            ? text
            : text[..WorkspaceRenderConstants.LodMaxLabelChars];
}

/// <summary>
/// What the workspace needs to know about an item's current visual state — where it is, and how
/// opaque.
/// </summary>
public readonly record struct VisualState(Rect Bounds, double Opacity);
