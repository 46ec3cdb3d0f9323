using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel
{
    /// <summary>
    /// Enumerates every consequence authored against the supplied outcome that carries no
    /// scale, across the consequences of every scene and of every outgoing connector on any
    /// focus (background focuses included). The walk is sourced from
    /// <c>_resolveAllWorkspaces</c>, so a multi-workspace project surfaces hits from every
    /// loaded workspace. For each hit the helper appends an
    /// <see cref="OutcomeScaleRepairTarget"/> carrying the owning workspace.
    /// </summary>
    internal IReadOnlyList<OutcomeScaleRepairTarget> GetOutcomeScaleRepairTargets(Outcome outcome)
    {
        var targets = new List<OutcomeScaleRepairTarget>();
        foreach (WorkspaceManager workspace in _resolveAllWorkspaces())
        {
            foreach (var scene in workspace.GetAllSceneData())
            {
                // A consequence matches only when it names this outcome and has a null scale;
                // scaled consequences are never offered for repair.
                foreach (var consequence in scene.Consequences.Items.Where(c => c.OutcomeId == outcome.Id && c.Scale == null))
                    targets.Add(new OutcomeScaleRepairTarget(
                        $"Scene \"{DisplayName(scene.Title, "Untitled scene")}\"",
                        workspace,
                        scene.Id,
                        null,
                        consequence));
            }

            foreach (var focus in workspace.GetAllFocusesIncludingBackground())
            {
                foreach (var connector in focus.Outgoing.Items)
                {
                    foreach (var consequence in connector.Consequences.Items.Where(c => c.OutcomeId == outcome.Id && c.Scale == null))
                    {
                        // The destination is looked up in the same workspace as the source focus;
                        // a connector whose target is not found there is still reported, labelled
                        // "unknown focus".
                        var destination = workspace.FindFocus(connector.ToId);
                        var target = destination == null ? "unknown focus" : DisplayName(destination.Concept, "Unnamed focus");
                        // Connector targets pass default for the scene id and the connector id,
                        // while scene targets pass the scene id and null, so exactly one locator
                        // is set per target.
                        targets.Add(new OutcomeScaleRepairTarget(
                            $"Connector {DisplayName(focus.Concept, "Unnamed focus")} → {target}",
                            workspace,
                            default,
                            connector.Id,
                            consequence));
                    }
                }
            }
        }

        return targets;
    }

    /// <summary>
    /// Counts how many consequences would be rewritten if the supplied outcome were switched
    /// to the supplied <paramref name="scalePolicy"/>. Walks the scene and connector
    /// consequences of every loaded workspace via <c>_resolveAllWorkspaces</c>.
    /// </summary>
    internal int CountOutcomeScalePolicyRewrites(Outcome outcome, OutcomeScalePolicy scalePolicy)
    {
        // Scene and connector consequences are walked from two separate workspace resolutions, so
        // the resolver runs twice per count. Only consequences that already carry a scale are
        // counted, the mirror image of the repair-target filter.
        return _resolveAllWorkspaces()
            .SelectMany(workspace => workspace.GetAllSceneData())
            .SelectMany(scene => scene.Consequences.Items)
            .Concat(_resolveAllWorkspaces()
                .SelectMany(workspace => workspace.GetAllFocusesIncludingBackground())
                .SelectMany(focus => focus.Outgoing.Items)
                .SelectMany(connector => connector.Consequences.Items))
            .Count(consequence => consequence.OutcomeId == outcome.Id && consequence.Scale != null);
    }

    public string? ProjectRoot { get; set; }
    public Func<Color, Task<Color?>>? ColorPicker { get; set; }

    // App gestures that open native pickers; the VM receives what comes back.
    public Func<AssetKind, string, string?, Task<ImageAsset?>>? ImageAssetPicker { get; set; }
    public Func<IReadOnlyList<IStorageFile>, Task<IReadOnlyList<ImageAsset>>>? ImageFilesImporter { get; set; }
    public Func<string, string, Task<Dialogs.AssetPick>>? IconPicker { get; set; }

    internal Dictionary<Guid, bool> BeatExpansionState => _uiStateStore.BeatExpansion;

    internal Guid ExpansionStateStoreId => _uiStateStore.StoreInstanceId;

    internal void CommitExpansionStateStoreRebind(Guid storeInstanceId) => _uiStateStore.CommitStoreRebind(storeInstanceId);

    /// <summary>
    /// The editor recency tiebreak: the active editor's undo runs only when its next undo
    /// is more recent than the command manager's; otherwise the shared undo runs.
    /// </summary>
    public IRelayCommand ContextualUndoCommand => _contextualUndoCmd ??= new RelayCommand(
        () =>
        {
            // Undo follows whichever history holds the most recent next-undo step. If the editor's
            // step is not more recent, including on a tie, the shared project undo runs even when
            // the editor could undo.
            if (ActiveEditor is EditorHistoryViewModelBase editor &&
                CommandManager.IsMoreRecent(editor.History.NextUndoSequence, CommandManager.NextUndoSequence)) { editor.UndoCommand.Execute(null); }
            else { UndoCommand.Execute(null); }
        },
        () => ActiveEditor is EditorHistoryViewModelBase e && e.CanUndo || CanUndo);

    public IRelayCommand ContextualRedoCommand => _contextualRedoCmd ??= new RelayCommand(
        () =>
        {
            // Redo mirrors undo: the editor's redo runs only when its next redo step comes earlier
            // than the command manager's, otherwise the shared redo runs.
            if (ActiveEditor is EditorHistoryViewModelBase editor &&
                CommandManager.IsEarlier(editor.History.NextRedoSequence, CommandManager.NextRedoSequence)) { editor.RedoCommand.Execute(null); }
            else { RedoCommand.Execute(null); }
        },
        () => ActiveEditor is EditorHistoryViewModelBase e && e.CanRedo || CanRedo);

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    public void EnsureInitialized()
    {
        // An already built tree means initialization has happened, so repeat calls do nothing and
        // never rebuild the roots.
        if (Roots.Count > 0) { return; }
        BuildRoots();
        NotifyHistoryChanged();
        RefreshFilterPresets();
        UpdateTraitFilterResults();
    }

    public void RefreshAssets()
    {
        // Before the tree has been built there are no sections to sync, so this returns without
        // touching the editor either.
        if (Roots.Count == 0) { return; }
        SyncAssetsSection();
        SyncIconsSection();
        if (ActiveEditor is AssetEditorViewModel editor) { editor.RefreshFromDomain(); }
    }

    internal bool RegisterImportedAsset(ImageAsset asset) =>
        RegisterImportedAssetCore(asset, targetFolderId: null);

    /// <summary>
    /// Registers an imported asset into the designated folder, at the given index if any.
    /// </summary>
    internal bool RegisterImportedAssetIntoFolder(ImageAsset asset, AssetFolderId targetFolderId, int? addIndex = null) =>
        RegisterImportedAssetCore(asset, targetFolderId, addIndex);

    private bool RegisterImportedAssetCore(ImageAsset asset, AssetFolderId? targetFolderId, int? addIndex = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // An asset whose id is already in the library is refused here without running a command,
        // so a repeat import leaves no history entry.
        if (Manager.Assets.Contains(asset.Id.Value)) { return false; }

        var command = new AddImageAssetCommand(
            Manager,
            RecycleBin,
            asset,
            HasPersistedAssetReferences,
            targetFolderId,
            addIndex);
        return Execute(command).Success;
    }

    internal void RegisterImportedAssets(IReadOnlyList<ImageAsset> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // Assets already present are dropped before any command is built. The rest are added at
        // the default location, with no target folder or index.
        var commands = assets
            .Where(asset => !Manager.Assets.Contains(asset.Id.Value))
            .Select(asset => (Command)new AddImageAssetCommand(Manager, RecycleBin, asset, HasPersistedAssetReferences))
            .ToList();
        if (commands.Count == 0) { return; }

        // A single add runs unwrapped and several run as one batch, so the whole import undoes as
        // one step. An empty remainder runs nothing.
        Execute(commands.Count == 1 ? commands[0] : new BatchCommand(commands));
    }

    internal bool HasPersistedAssetReferences(AssetId assetId) =>
        ImageAssetReferenceScrub.CountReferences(Manager, [assetId], RecycleBin, _map, _corkboard, _undoHistory) > 0;

    internal bool ReplaceAsset(ImageAsset target, ImageAsset replacement)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(replacement);
        // Replacement is allowed only for an asset that is in the library and currently
        // unavailable; an available asset returns false.
        if (!Manager.Assets.Contains(target.Id.Value) || target.IsAvailable)
        {
            return false;
        }

        return Execute(new ReplaceImageAssetCommand(
            Manager,
            target.Id,
            replacement.LocalPath,
            replacement.DisplayName,
            replacement.MimeType,
            replacement.Width,
            replacement.Height,
            replacement.IsVector,
            replacement.Kind)).Success;
    }

    internal bool RecycleAsset(ImageAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var workspace = Manager.Assets;
        if (!workspace.Contains(asset.Id.Value)) { return false; }

        var result = Execute(new RecycleImageAssetCommand(
            () => Manager,
            () => RecycleBin,
            [asset.Id]));
        if (!result.Success) { return false; }

        // The editor is closed only after the recycle succeeds, with its view state captured
        // first, so a refused recycle leaves the editor open.
        if (_editedNodeId == asset.Id.Value)
        {
            CaptureActiveEditorViewState();
            ActiveEditor = null;
            _editedNodeId = null;
        }

        return true;
    }

    public void RenameAsset(ImageAsset asset, string? newName)
    {
        var trimmed = newName?.Trim();
        // A null, blank or unchanged name returns without running a command, so no empty entry
        // reaches the undo history.
        if (string.IsNullOrEmpty(trimmed) || trimmed == asset.DisplayLabel) { return; }

        Execute(new RenameAssetCommand(() => Manager, asset.Id, trimmed));
    }

    /// <summary>
    /// Raised by a gesture that asks to put a newly-created node straight into inline rename.
    /// The view listens and drives its own rename mechanism, so the view model never reaches
    /// into the presentation layer.
    /// </summary>
    public event Action<LibraryNodeViewModel>? InlineRenameRequested;

    /// <summary>
    /// Raised when a command run through <see cref="Execute"/> or
    /// <see cref="ExecuteOnNodeHistory"/> is refused for a reason other than a no-op, or when
    /// <see cref="ReportError"/> is called, so the view can surface the message.
    /// </summary>
    public event Action<CommandFailure>? CommandFailed;

    /// <summary>
    /// Raised before <see cref="Refresh"/> rebuilds the tree, so the UI layer can capture
    /// node-widget state the rebuild is about to destroy.
    /// </summary>
    public event Action? TreeReconciling;

    /// <summary>
    /// Surfaces a refusal message to <see cref="CommandFailed"/> listeners.
    /// </summary>
    internal void ReportError(string message) =>
        CommandFailed?.Invoke(new CommandFailure(message));

    // Forward undo/redo availability changes to the contextual gestures.
    private void OnLocalEditorHistoryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only availability changes matter here; other property changes leave the contextual
        // commands' can-execute state alone.
        if (e.PropertyName is nameof(CanUndo) or nameof(CanRedo))
        {
            _contextualUndoCmd?.NotifyCanExecuteChanged();
            _contextualRedoCmd?.NotifyCanExecuteChanged();
        }
    }

    internal CommandResult Execute(Command command)
    {
        var result = CommandManager.Execute(command);
        if (result.Success) { Refresh(); }
        else if (result.Error is { Type: not CommandErrorType.NoOp } error) { CommandFailed?.Invoke(new CommandFailure(error)); }
        NotifyHistoryChanged();
        return result;
    }

    internal CommandResult ExecuteOnNodeHistory(Guid nodeId, Command command)
    {
        // The bundle is created before the command runs, so the live-editor lookup afterwards
        // always has a bundle to query.
        var bundle = ViewStateStore.GetOrCreateBundle(nodeId);
        var history = ViewStateStore.GetOrCreateHistory(nodeId);
        var result = history.Execute(command);
        if (result.Success) { Refresh(); }
        else if (result.Error is { Type: not CommandErrorType.NoOp } error) { CommandFailed?.Invoke(new CommandFailure(error)); }
        // An open editor bound to this node keeps its own view of the history, so it is told about
        // a change made from outside it.
        if (bundle.TryGetLiveEditor<EditorHistoryViewModelBase>(out var editor))
        {
            editor.NotifyHistoryChangedExternally();
        }
        NotifyHistoryChanged();
        return result;
    }

    /// <summary>
    /// Execute a targeted-sync command: post-success, run the supplied section sync rather
    /// than calling <see cref="Refresh"/>'s full reconcile, so the unaffected sections
    /// survive untouched.
    /// </summary>
    private CommandResult ExecuteTargeted(Command command, Action sectionSync)
    {
        var result = CommandManager.Execute(command);
        if (result.Success)
        {
            sectionSync();
            // Re-resolve the selection, since the section sync may have rebuilt its node.
            if (_selectedId is { } selectedId)
            {
                // The node found here may be a new instance; the selection is re-resolved from the
                // stored id and type so it does not point at a discarded node.
                Selected = this.FindNode(selectedId, _selectedNodeType);
            }
        }
        else if (result.Error is { Type: not CommandErrorType.NoOp } error) { CommandFailed?.Invoke(new CommandFailure(error)); }
        NotifyHistoryChanged();
        return result;
    }

    /// <summary>
    /// Placement (move under a new parent) pays a full <see cref="Refresh"/>.
    /// </summary>
    private CommandResult ExecuteScenePlacement(Command command)
    {
        var result = CommandManager.Execute(command);
        if (result.Success) { Refresh(); }
        else if (result.Error is { Type: not CommandErrorType.NoOp } error) { CommandFailed?.Invoke(new CommandFailure(error)); }
        NotifyHistoryChanged();
        return result;
    }

    public void Refresh()
    {
        if (Roots.Count == 0) { return; }
        // Listeners capture node-widget state here, before the rebuild below destroys those nodes.
        TreeReconciling?.Invoke();

        // The selection is copied before the rebuild, because setting Selected to a rebuilt or
        // missing node may change these fields.
        var selectedId = _selectedId;
        var selectedType = _selectedNodeType;
        RebuildAllGroupsInPlace();
        this.RefreshFolderIconImages();

        // A selected node that no longer exists after the rebuild clears the selection instead of
        // keeping a stale node.
        Selected = selectedId is { } retainedSelectedId ? this.FindNode(retainedSelectedId, selectedType) : null;

        if (_editedNodeId is { } editedId)
        {
            var editedNodeType = GetEditedNodeType();
            // The typed lookup comes first, then any node with the same id, so an edited item
            // whose node type has changed still keeps its editor.
            var editedNode = this.FindNode(editedId, editedNodeType) ?? this.FindNode(editedId, null);
            if (editedNode is null)
            {
                // The edited item is gone, so the editor's view state is captured before the
                // editor is dropped.
                CaptureActiveEditorViewState();
                ActiveEditor = null;
                _editedNodeId = null;
            }
            else if (ActiveEditor is DockedEditorViewModelBase dockedEditor && editedNode.Id == dockedEditor.Id)
            {
                // The same docked editor is refreshed in place rather than rebuilt, so its local
                // state survives the refresh.
                dockedEditor.RefreshFromDomain();
            }
            else
            {
                CaptureActiveEditorViewState();
                // A different node now answers for the edited id, so a new editor is built once
                // the old one's view state is saved.
                ActiveEditor = BuildEditorFor(editedNode);
            }
        }

        // Histories are pruned only after the editor has been settled, using ids from live tags,
        // scenes, recycled scenes and background notes, live or recycled.
        ViewStateStore.PruneDeadHistories(RetainedEditorHistorySubjectIds());
        UpdateSearchResults();
        RefreshFilterPresets();
        UpdateTraitFilterResults();

        NotifyCategoryCreateActionChanged();
    }

    private IReadOnlySet<Guid> RetainedEditorHistorySubjectIds()
    {
        var retained = Definitions.AllTags().Select(tag => tag.Id.Value)
            .Concat(_resolveAllWorkspaces().SelectMany(workspace => workspace.GetAllSceneData()).Select(scene => scene.Id.Value))
            .Concat(_resolveAllStorySceneData().Select(scene => scene.Id.Value))
            .Concat(Elvoro.Commands.AppDomain.Recycle.RecycledSceneDataScan.AllSceneData(RecycleBin).Select(scene => scene.Id.Value))
            .Concat(Manager.AllBackgroundNotes().Select(note => note.Id.Value))
            .Concat(RecycleBin.Items.Items.OfType<Elvoro.AppDomain.Library.Background.BackgroundNote>().Select(note => note.Id.Value))
            .ToHashSet();
        // The undo history is scanned only when some stored history would otherwise be pruned, so
        // the common case avoids enumerating captured instances.
        if (_undoHistory is null || !ViewStateStore.HasUnretainedHistory(retained)) { return retained; }
        // Subjects captured by undo entries keep their editor history, so undoing back to a
        // removed item still finds its history.
        retained.UnionWith(_undoHistory.EnumerateCapturedInstances<IUnique>().Select(subject => subject.Id));
        return retained;
    }
}
