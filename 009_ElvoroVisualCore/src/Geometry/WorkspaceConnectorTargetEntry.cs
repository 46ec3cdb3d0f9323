namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Which port a connector enters its target Focus by. <see cref="Auto"/> leaves the choice to the
/// geometric tie-break: left when the target column is at or left of the Focus's left edge, top
/// otherwise.
/// </summary>
public enum WorkspaceConnectorTargetEntry
{
    Auto,
    /// <summary>The side port on the Focus's left edge, for a connector entering at its start.</summary>
    Left,
    /// <summary>The top port, for a connector merging into the Focus after its start.</summary>
    Top
}
