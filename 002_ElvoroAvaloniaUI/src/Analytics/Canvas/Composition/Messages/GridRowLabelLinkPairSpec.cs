using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// The three-part linkage of one grid row label: the link (State kind) in
/// the row-label cell, the chain arrow (Node only) in the band between the
/// row-label column and the first column header, and the column link (Node
/// only) in the column-header cell it points at. Each part carries its
/// canvas rect and linked element id so a context menu can request the
/// same actions it gives the corresponding simple-label link; the renderer
/// renders the arrow as a spring connector from source to target.
/// </summary>
/// <param name="Row">Grid-local row index (attribute space) — ordering by it yields attribute order.</param>
/// <param name="SourceId">Id of the ordered-list item (the row-label link's element).</param>
/// <param name="SourceText">Row-label link text (the ordered-list item's label).</param>
/// <param name="SourceRect">Row-label link screen rect.</param>
/// <param name="ArrowText">Chain-arrow text (the chain predecessor's label).</param>
/// <param name="ArrowRect">Chain-arrow band rect.</param>
/// <param name="TargetId">Id of the column-header attribute (the column link's element).</param>
/// <param name="TargetText">Column-link text (the attribute's own label).</param>
/// <param name="TargetRect">Column-link screen rect.</param>
public readonly record struct GridRowLabelLinkPairSpec(
    int Row,
    System.Guid SourceId,
    string SourceText,
    Rect SourceRect,
    string ArrowText,
    Rect ArrowRect,
    System.Guid TargetId,
    string TargetText,
    Rect TargetRect);
