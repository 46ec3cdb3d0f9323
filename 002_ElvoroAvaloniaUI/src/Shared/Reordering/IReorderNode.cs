namespace Elvoro.AvaloniaUI.Shared.Reordering;

public interface IReorderNode
{
    Guid Id { get; }
    /// <summary>
    /// Only containers accept ReorderPlacement.Into.
    /// </summary>
    bool IsContainer { get; }
    bool IsDragSource { get; }
    /// <summary>Whether this row is the current "drop into me" hover target
    /// (Folder/Attribute/Array only). Driven by <see cref="ReorderContainer"/>
    /// from drag hover and reset when a drag ends without dropping.</summary>
    bool IsDropInto { get; set; }
}
