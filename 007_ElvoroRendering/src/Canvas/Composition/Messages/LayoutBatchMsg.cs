using System.Collections.Generic;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Collected changes for one frame.
/// </summary>
/// <param name="Items">Target placements for this frame.</param>
/// <param name="Recipes">Transition recipes to play.</param>
/// <param name="Stamp">Frame stamp.</param>
/// <param name="Geometry">Workspace background geometry for this frame.</param>
public sealed record LayoutBatchMsg(
    IReadOnlyList<ItemPlacement> Items,
    IReadOnlyList<TransitionRecipe> Recipes,
    long Stamp,
    WorkspaceFrameGeometry Geometry
);
