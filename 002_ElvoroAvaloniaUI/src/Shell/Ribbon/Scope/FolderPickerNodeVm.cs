/*
 * Builds a selectable tree that mirrors a scene-folder or background-note-folder hierarchy,
 * recursing into subfolders only. Setting IsSelected through its property reports the node and the
 * new value to a callback shared by the whole tree. SyncSelected and SyncAvailable let the owner
 * push state into a node without that callback running for a selection change.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Scope;

/// <summary>One node in the folder-picker tree.
/// For scene folders, <c>IsAvailable</c> is true when this folder directly holds a scene
/// or any child folder is available.</summary>
public sealed partial class FolderPickerNodeVm : ObservableObject
{
    public System.Guid FolderId { get; }
    [ObservableProperty] private bool _isSelected;
    public ObservableCollection<FolderPickerNodeVm> Children { get; } = new();

    /// <summary>Name of this folder</summary>
    [ObservableProperty] private string _name;

    /// <summary>True when this subtree contains at least one scene.</summary>
    [ObservableProperty] private bool _isAvailable = true;

    /// <summary>
    /// Every node in a tree uses the same delegate, because each constructor passes its own
    /// onToggled to the children it creates.
    /// </summary>
    private readonly Action<FolderPickerNodeVm, bool> _onToggled;

    public FolderPickerNodeVm(
            SceneFolder folder,
            Action<FolderPickerNodeVm, bool> onToggled)
    {
        this.FolderId  = folder.Id.Value;
        this._name     = folder.Name;
        this._onToggled = onToggled;

        // Only subfolders become child nodes; other items are skipped here but still count toward
        // availability below.
        foreach (var item in folder.Items.Items)
        {
            if (item is SceneFolder sub)
                Children.Add(new FolderPickerNodeVm(sub, onToggled));
        }

        // Children are built first, so their availability is already known here. Example: a folder
        // whose only item is an empty subfolder gets false, since neither level holds a non-folder
        // item.
        this._isAvailable = folder.Items.Items.Any(item => item is not SceneFolder)
                         || Children.Any(child => child.IsAvailable);
    }

    public FolderPickerNodeVm(
            BackgroundNoteFolder folder,
            Action<FolderPickerNodeVm, bool> onToggled)
    {
        this.FolderId  = folder.Id.Value;
        this._name     = folder.Name;
        this._onToggled = onToggled;

        // No availability is computed for background folders, so IsAvailable keeps its default of
        // true.
        foreach (var item in folder.Items.Items)
        {
            if (item is BackgroundNoteFolder sub)
                Children.Add(new FolderPickerNodeVm(sub, onToggled));
        }
    }

    public void SyncSelected(bool value)
    {
        // Writes the backing field directly so bindings are notified without running
        // OnIsSelectedChanged and the toggle callback; an equal value does nothing.
        if (_isSelected == value) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
    public void SyncAvailable(bool value) => this.IsAvailable = value;

    partial void OnIsSelectedChanged(bool value)
        => _onToggled(this, value);
}
