/*
 * Reacts to property changes on the library view model: it finds tree nodes by id, saves navigator
 * expansion and beat-row disclosure to `_uiStateStore`, clamps and restores the bin drawer width,
 * and rewires editor history subscriptions. Changing a search option or the search text reruns the
 * search. All selection passes through `OnSelectedChanged`, which moves the navigator highlight,
 * remembers the selected id and type, and opens an editor for editable node kinds.
 * `OnSelectedTimelineChanged` later uses that stored id and type to find the selection again.
 * Expansion is only saved for nodes that went through `SeedAndTrack`, since that is where the
 * change handler gets attached.
 */
using System.ComponentModel;
using System.Text;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Rendering;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, Elvoro.AvaloniaUI.Writer.IBackgroundNoteReferenceCatalog, Elvoro.AvaloniaUI.Workspace.ViewModels.IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, Elvoro.AvaloniaUI.Writer.Panels.IEditorPanelReferenceCatalog, Elvoro.AvaloniaUI.Shared.Reordering.IReorderTarget, Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost
{
    #region Navigator state resolution

    private SceneFolder? ResolveSceneRestoreFolder(Guid targetNodeId)
    {
        // If the id matches a node that is not a scene folder, the result is null.
        if (FindNode(targetNodeId) is SceneFolderNodeViewModel sceneFolder)
        {
            return sceneFolder.Folder;
        }
        return null;
    }

    private Elvoro.AppDomain.Library.Background.BackgroundNoteFolder? ResolveBackgroundNoteRestoreFolder(Guid targetNodeId)
    {
        var node = FindNode(targetNodeId);
        if (node is Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background.BackgroundNoteFolderNodeViewModel bnFolder)
        {
            return bnFolder.Folder;
        }
        // Targeting the background notes group itself resolves to the manager's root folder, so a
        // restore at the top level still gets a folder.
        if (node is GroupNodeViewModel group && group.Id == BackgroundNotesGroupId)
        {
            return Manager.BackgroundNoteRoot;
        }
        return null;
    }

    /// <summary>
    /// Searches each root depth-first in order and returns the first match. A null `nodeType`
    /// accepts any node type, and the result is null when no root contains the id.
    /// </summary>
    private LibraryNodeViewModel? FindNode(Guid id, Type? nodeType = null)
    {
        foreach (var root in Roots)
        {
            if (FindNode(root, id, nodeType) is not { } node) continue;
            return node;
        }

        return null;
    }

    private static LibraryNodeViewModel? FindNode(LibraryNodeViewModel node, Guid id, Type? nodeType)
    {
        // The check compares exact runtime types with `GetType`, so an instance of a derived class
        // does not match a base-class `nodeType`.
        if (node.Id == id && (nodeType is null || node.GetType() == nodeType))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            if (FindNode(child, id, nodeType) is not { } node1) continue;
            return node1;
        }

        return null;
    }

    #endregion

    #region Navigator tree-state persistence

    /// <summary>
    /// The stored value is applied before the handler is attached, so seeding does not write that
    /// value back to the store. Nodes with no stored entry keep their current expansion. The method
    /// then recurses into every descendant.
    /// </summary>
    private void SeedAndTrack(LibraryNodeViewModel node)
    {
        if (_uiStateStore.NavExpansion.TryGetValue(node.Id, out var stored))
        {
            node.IsExpanded = stored;
        }

        node.PropertyChanged += OnNodeExpansionChanged;
        foreach (var child in node.Children)
        {
            SeedAndTrack(child);
        }
    }

    private void OnNodeExpansionChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only `IsExpanded` changes are persisted; all other property notifications are ignored.
        if (args.PropertyName != nameof(LibraryNodeViewModel.IsExpanded)) return;
        if (sender is not LibraryNodeViewModel node) return;

        // Each node id keeps its latest state, and a save is requested after every change.
        _uiStateStore.NavExpansion[node.Id] = node.IsExpanded;
        _uiStateStore.SaveDebounced();
    }

    #endregion

    #region Beat-row disclosure persistence

    /// <summary>
    /// Returns null when no state was ever recorded for the beat, so the caller chooses the
    /// default.
    /// </summary>
    internal bool? GetBeatExpansion(Guid beatId) =>
        BeatExpansionState.TryGetValue(beatId, out var expanded) ? expanded : null;

    internal void RecordBeatExpansion(Guid beatId, bool isExpanded)
    {
        BeatExpansionState[beatId] = isExpanded;
        _uiStateStore.SaveDebounced();
    }

    #endregion

    partial void OnBinDrawerWidthChanged(GridLength value)
    {
        // Star and auto widths are left alone, as is any width while the bin is closed. For
        // example, if the minimum is 200 and the width is set to 120, it becomes 200. That
        // assignment triggers this handler again, but 200 passes the check, so there is no loop.
        if (IsBinOpen && value.IsAbsolute && value.Value < BinMinWidth)
        {
            BinDrawerWidth = new GridLength(BinMinWidth);
        }
    }

    partial void OnIsBinOpenChanged(bool value)
    {
        if (value)
        {
            // Opening the bin restores the width remembered from the last close.
            BinDrawerWidth = _lastBinWidth;
        }
        else
        {
            if (BinDrawerWidth.IsAbsolute)
            {
                // The width is only remembered if it is absolute and at least the minimum, so a
                // collapsed or too-small width never becomes the restore value.
                if (BinDrawerWidth.Value >= BinMinWidth)
                {
                    this._lastBinWidth = BinDrawerWidth;
                }
            }
            // Collapsing to 0 is not clamped, because `IsBinOpen` is already false when this runs.
            BinDrawerWidth = new GridLength(0);
        }
    }

    partial void OnSelectedTimelineChanged(TimelineView? value)
    {
        // With an empty tree there is no node to find again, so nothing else runs.
        if (Roots.Count == 0) return;

        SyncStoryPositionSection();

        if (_selectedId is { } selectedId)
        {
            // Finds the selection again using both the stored id and the stored type. If no match
            // exists, `Selected` becomes null.
            Selected = FindNode(selectedId, _selectedNodeType);
        }

        UpdateSearchResults();
    }

    /// <summary>
    /// Detaches from the previous editor before attaching to the new one, so history changes are
    /// only followed for the active editor. Whichever of the three casts matches gets the
    /// subscription.
    /// </summary>
    partial void OnActiveEditorChanged(object? value)
    {
        if (_subscribedSceneEditor is not null)
            _subscribedSceneEditor.PropertyChanged -= OnLocalEditorHistoryChanged;
        if (_subscribedTagEditor is not null)
            _subscribedTagEditor.PropertyChanged -= OnLocalEditorHistoryChanged;
        if (_subscribedBackgroundNoteEditor is not null)
            _subscribedBackgroundNoteEditor.PropertyChanged -= OnLocalEditorHistoryChanged;

        _subscribedSceneEditor = value as SceneEditorViewModel;
        _subscribedTagEditor = value as TagEditorViewModel;
        _subscribedBackgroundNoteEditor = value as Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel;

        if (_subscribedSceneEditor is not null)
            _subscribedSceneEditor.PropertyChanged += OnLocalEditorHistoryChanged;
        if (_subscribedTagEditor is not null)
            _subscribedTagEditor.PropertyChanged += OnLocalEditorHistoryChanged;
        if (_subscribedBackgroundNoteEditor is not null)
            _subscribedBackgroundNoteEditor.PropertyChanged += OnLocalEditorHistoryChanged;

        // The target of contextual undo and redo has changed, so both commands must re-check
        // whether they can run.
        _contextualUndoCmd?.NotifyCanExecuteChanged();
        _contextualRedoCmd?.NotifyCanExecuteChanged();
    }

    partial void OnSearchInScenesChanged(bool value)
    {
        UpdateSearchResults();
    }

    partial void OnSearchInTagsChanged(bool value)
    {
        UpdateSearchResults();
    }

    partial void OnSearchInTagTypesChanged(bool value)
    {
        UpdateSearchResults();
    }

    partial void OnSearchTextChanged(string value)
    {
        // These derived flags depend on the search text, so they are raised before the results are
        // rebuilt.
        OnPropertyChanged(nameof(IsSearching));
        OnPropertyChanged(nameof(ShowTraitFilterResults));
        OnPropertyChanged(nameof(IsShowingLibraryTree));
        UpdateSearchResults();
    }

    partial void OnSearchVerboseChanged(bool value)
    {
        UpdateSearchResults();
    }

    /// <summary>
    /// The single selection mutation path — mechanical guard.
    /// Maintains the navigator selection flag on every change, then opens
    /// an editor and records history for editable nodes.
    /// </summary>
    partial void OnSelectedChanged(object? value)
    {
        // A value that is not a `LibraryNodeViewModel` is treated as no selection for highlighting
        // purposes.
        var newSelection = value as LibraryNodeViewModel;
        // The navigator flag is only moved when the reference actually changes, so setting the
        // same node again leaves the flags as they are.
        if (!ReferenceEquals(_selectedNode, newSelection))
        {
            if (_selectedNode is not null)
                _selectedNode.IsSelectedInNavigator = false;
            _selectedNode = newSelection;
            if (_selectedNode is not null)
                _selectedNode.IsSelectedInNavigator = true;
        }
        // The stored id and type are updated on every call, including when the selection is
        // cleared.
        _selectedId = newSelection?.Id;
        _selectedNodeType = newSelection?.GetType();
        AddTagCommand.NotifyCanExecuteChanged();
        NotifyCategoryCreateActionChanged();

        // This is a deliberate clear operation
        if (value == null)
        {
            return;
        }

        // Node kinds not in this list, such as groups and folders, are selected without opening an
        // editor or adding a history entry.
        bool isEditable = value is TagTypeNodeViewModel or TagNodeViewModel or
            TraitKeyNodeViewModel or SceneNodeViewModel or Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background.BackgroundNoteNodeViewModel or MetricKeyNodeViewModel or MarkerNodeViewModel or
            OutcomeNodeViewModel or AssetNodeViewModel or
            RecycledTagTypeNodeViewModel or RecycledTagNodeViewModel or
            RecycledTraitKeyNodeViewModel or Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background.RecycledBackgroundNoteNodeViewModel or RecycledMetricKeyNodeViewModel or RecycledMarkerNodeViewModel or
            RecycledOutcomeNodeViewModel or RecycledAssetNodeViewModel or
            RecycledSceneNodeViewModel;

        if (isEditable)
        {
            OpenEditorFor(value as LibraryNodeViewModel);

            if (value is LibraryNodeViewModel lnvm)
                RecordNavHistory(lnvm);
        }
    }

    /// <summary>
    /// Only the trait filter results are rebuilt here, because the sort order affects only that
    /// list.
    /// </summary>
    partial void OnSortTagsByConnectednessChanged(bool value)
    {
        UpdateTraitFilterResults();
    }
}
