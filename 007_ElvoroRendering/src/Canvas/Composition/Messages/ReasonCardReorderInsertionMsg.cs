using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// World geometry for the dashed insertion gap while reordering reason cards. <paramref name="InsertionY"/> is world Y;
/// the drawer builds the stack rect and strip so the scene does not guess layout padding.
/// </summary>
public sealed record ReasonCardReorderInsertionMsg(Rect StackWorld, double? InsertionY, RgbaColor AccentColor);
