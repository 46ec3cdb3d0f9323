using System;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Current placement of a dragged item.
/// </summary>
public sealed record DragPositionMsg(Guid Id, Rect Rect);
