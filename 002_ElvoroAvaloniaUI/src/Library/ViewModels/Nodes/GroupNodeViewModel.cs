using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// A user grouping folder with commands to collapse or expand every member.
/// </summary>
public sealed class GroupNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// Folders share the neutral colour and hide the swatch, so the colour is never user-chosen
    /// here.
    /// </summary>
    public GroupNodeViewModel(Guid id, string name) : base(id, name, NeutralColorHex)
    {
        CollapseAllCommand = new RelayCommand(CollapseAll);
        ExpandAllCommand = new RelayCommand(ExpandAll);
    }

    public RelayCommand CollapseAllCommand { get; }
    public RelayCommand ExpandAllCommand { get; }

    /// <summary>No user color editing for folders.</summary>
    public override bool HasColorSwatch => false;

    private void CollapseAll()
    {
        // Only the children's subtrees change; this folder's own IsExpanded is left as it is, so
        // its members stay visible after Collapse All.
        foreach (var child in Children) child.CollapseSubtree();
    }

    private void ExpandAll()
    {
        // Likewise leaves this folder's own expansion state untouched.
        foreach (var child in Children) child.ExpandSubtree();
    }
}
