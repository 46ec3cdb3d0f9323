using System.Collections.ObjectModel;
using Elvoro.AppDomain.Library;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// A library category shown as a navigation item, backed by a group node
/// whose children and expand/collapse commands it exposes.
/// </summary>
public sealed class LibraryCategory(string name, string shortName, string icon, GroupNodeViewModel group)
    : ReorderableNavigationItem(group.Id, shortName, shortName, icon)
{
    public string Name { get; } = name;

    public string ShortName { get; } = shortName;

    public GroupNodeViewModel Group { get; } = group;

    /// <summary>
    /// Children and both commands pass straight through to Group, so they always reflect the
    /// current group node.
    /// </summary>
    public ObservableCollection<LibraryNodeViewModel> Children => Group.Children;

    public System.Windows.Input.ICommand CollapseAllCommand => Group.CollapseAllCommand;

    public System.Windows.Input.ICommand ExpandAllCommand => Group.ExpandAllCommand;
}
