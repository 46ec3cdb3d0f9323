using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// Persistent keyboard workspace cursor: the empty connector slot currently selected for authoring.
/// Null EmptySlotWorld clears the cursor.
/// </summary>
public sealed record WorkspaceKeyboardCursorMsg(Rect? EmptySlotWorld);
