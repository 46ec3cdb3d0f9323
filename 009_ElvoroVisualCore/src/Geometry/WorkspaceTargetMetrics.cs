namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// The box on a target Focus that left-entry connectors enter: the Focus header, whose centre row
/// (Top + 24) carries the side ports.
/// </summary>
public static class WorkspaceTargetMetrics
{
    public const int FocusTargetBoxSize = WorkspaceGeometry.FocusHeaderHeight;

    /// <summary>
    /// Rows kept clear at the top and bottom of the box, so fanned ports stay within the same 15 px
    /// either side of the centre that <see cref="WorkspaceGeometry.ConnectorLeftPortSpacing"/> allows.
    /// </summary>
    public const int EntryBoundaryInset = FocusTargetBoxSize / 2 - 15;
}
