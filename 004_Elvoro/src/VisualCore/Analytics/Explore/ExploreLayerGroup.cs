/*
 * Record of one group of scene ids, with an optional folder id, a depth, two labels, a flag for an
 * authored layer name and an order.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

public sealed record ExploreLayerGroup(
    Guid? FolderId,
    string Label,
    int Depth,
    string LayerLabel,
    bool HasAuthoredLayerName,
    int GroupOrder,
    IReadOnlyList<Guid> SceneIds);
