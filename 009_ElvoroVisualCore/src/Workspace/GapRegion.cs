/*
 * Holds one gap's horizontal pixel span and kind as an immutable value.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Workspace;

public readonly record struct GapRegion(int LeftPx, int RightPx, GapKind Kind);
