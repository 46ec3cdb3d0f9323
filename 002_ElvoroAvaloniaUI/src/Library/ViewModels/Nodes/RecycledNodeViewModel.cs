namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// A recently-deleted row, displayed read-only. Recycled rows can always be
/// dragged (see <see cref="IsDragSource"/>).
/// </summary>
public abstract class RecycledNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// Recycled rows can always be dragged, typically out of the bin; subclasses cannot turn this
    /// off.
    /// </summary>
    protected RecycledNodeViewModel(Guid id, string name, string colorHex) : base(id, name, colorHex) { }

    /// <summary>Always a drag source.</summary>
    public sealed override bool IsDragSource => true;
}
