using VisualGeometry = Elvoro.VisualCore.Geometry;
namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Footprint, content and the two hit areas for one placement. An all-default value means no
/// geometry was recorded, so OrSingle replaces it with the item's bounds in every region, e.g.
/// bounds (0,0,10,10) yields four identical rects.
/// </summary>
public readonly record struct WorkspacePlacementGeometry(
    VisualGeometry.Rect Footprint,
    VisualGeometry.Rect Content,
    VisualGeometry.Rect HoverHitbox,
    VisualGeometry.Rect DropHitbox)
{
    /// <summary>True when no geometry has been recorded for the placement.</summary>
    public bool IsDefault => Footprint == default && Content == default && HoverHitbox == default && DropHitbox == default;

    /// <summary>Single-picture placement: every region collapses onto <paramref name="bounds"/>.</summary>
    public static WorkspacePlacementGeometry Single(VisualGeometry.Rect bounds) => new(bounds, bounds, bounds, bounds);

    /// <summary>Geometry with <see cref="IsDefault"/> falling back to a single-picture footprint at <paramref name="bounds"/>.</summary>
    public WorkspacePlacementGeometry OrSingle(VisualGeometry.Rect bounds) => IsDefault ? Single(bounds) : this;
}
