/*
 * Holds a label's left and right horizontal extents as one value.
 */
namespace Elvoro.VisualCore.Charts;

public readonly record struct HorizontalLabelBounds(double Left, double Right);
