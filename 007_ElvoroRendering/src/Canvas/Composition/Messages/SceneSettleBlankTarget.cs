/*
 * Value-type record of a focus id, from and to world rects, and a blank mode that defaults to
 * Move.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct SceneSettleBlankTarget(
    Guid FocusId,
    Rect FromWorld,
    Rect ToWorld,
    SceneSettleBlankMode Mode = SceneSettleBlankMode.Move);
