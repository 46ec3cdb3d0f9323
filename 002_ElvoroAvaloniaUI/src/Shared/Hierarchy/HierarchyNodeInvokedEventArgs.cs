namespace Elvoro.AvaloniaUI.Shared.Hierarchy;

/// <summary>
/// Raised by <see cref="HierarchyTreeControl.NodeInvoked"/> when a leaf row or a group header
/// with a payload is clicked; <see cref="Node"/> is that payload.
/// </summary>
public sealed class HierarchyNodeInvokedEventArgs : EventArgs
{
    public HierarchyNodeInvokedEventArgs(object node)
    {
        Node = node ?? throw new ArgumentNullException(nameof(node));
    }

    /// <summary>The invoked row's entity, or the group header's payload.</summary>
    public object Node { get; }
}
