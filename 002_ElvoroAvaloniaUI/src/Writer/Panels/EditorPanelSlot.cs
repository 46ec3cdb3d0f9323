namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
///     What one panel slot on an editor holds. The id is only meaningful for reference kinds
///     (<see cref="EditorPanelCatalog.IsReference" />); <see langword="null" /> otherwise.
/// </summary>
public readonly partial record struct EditorPanelSlot(EditorPanelKind? Kind, Guid? SubjectId = null)
{
    /// <summary>
    /// The absent-panel value; its occupancy is reported by IsOccupied, which a slot with a null
    /// kind should return false for.
    /// </summary>
    public static readonly EditorPanelSlot Empty = new(null, null);

    /// <summary>Whether the slot holds a panel, that is, has a kind.</summary>
    public bool IsOccupied => Kind is not null;
}
