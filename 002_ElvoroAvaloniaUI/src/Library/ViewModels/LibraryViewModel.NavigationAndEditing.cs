using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : IFocusSceneSwitchHost
{
    private void ExpandAncestorsOf(Guid id)
    {
        // Expand every ancestor on the path to the node found under the first root that contains it
        // (no-op when the node isn't in the tree).
        foreach (var root in Roots)
        {
            // A fresh list per root, because a failed search under one root has already popped all
            // its entries but the next root's search must start empty.
            var path = new System.Collections.Generic.List<LibraryNodeViewModel>();
            if (TryFindPath(root, id, path))
            {
                // Stop one short of the end: the last entry is the target itself, which is
                // revealed but not expanded. For a chain root, folder, scene (Count 3), only the
                // root and folder get IsExpanded.
                for (int i = 0; i < path.Count - 1; i++)
                    path[i].IsExpanded = true;
                // Only the first root holding the id is expanded; a later root holding the same id
                // stays collapsed.
                return;
            }
        }
    }

    /// <summary>
    /// Depth-first and pre-order, so a parent is tested before its children and the first match in
    /// child order wins. Recursion depth equals tree depth.
    /// </summary>
    private static bool TryFindPath(LibraryNodeViewModel node, Guid id, System.Collections.Generic.List<LibraryNodeViewModel> path)
    {
        path.Add(node);
        if (node.Id == id)
            return true;

        foreach (var child in node.Children)
        {
            if (TryFindPath(child, id, path))
                return true;
        }

        // Backtracking: drop this node when no descendant matched, so on success the list holds
        // exactly the root-to-target chain.
        path.RemoveAt(path.Count - 1);
        return false;
    }

    /// <summary>Navigate to a scene: select + open its editor + reveal it in the tree.</summary>
    public void NavigateToScene(Guid sceneId)
    {
        // The type filter keeps an id that also belongs to a node of another kind from being
        // matched here.
        var node = FindNode(sceneId, typeof(Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes.SceneNodeViewModel));
        if (node is null)
        {
            WarnNavigationTargetGone("scene");
            return;
        }

        // Select first, then open the editor, then reveal, so the editor opens for the node that
        // is now selected.
        Selected = node;
        OpenEditorFor(node);
        RevealInNavigator(node);
    }

    /// <summary>Navigate to a trait (marker/metric/outcome) or tag: select + open + reveal. Guards the type.</summary>
    public void NavigateToEntity(Guid id, System.Type nodeType)
    {
        // A null type is a caller error, so it throws. A node that is simply missing only warns.
        System.ArgumentNullException.ThrowIfNull(nodeType);

        var node = FindNode(id, nodeType);
        if (node is null)
        {
            WarnNavigationTargetGone("item");
            return;
        }

        Selected = node;
        OpenEditorFor(node);
        RevealInNavigator(node);
    }

    /// <summary>Navigate to a scene and open it on its Plan view rather than the write or read view.</summary>
    public void NavigateToScenePlan(System.Guid sceneId)
    {
        NavigateToScene(sceneId);

        // Only a scene editor is switched to Plan. If navigation failed, this still acts on any
        // scene editor that was already active.
        if (ActiveEditor is Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel editor)
        {
            // Clearing both flags is what leaves the Plan view showing.
            editor.ShowWriteMode = false;
            editor.ShowReadView = false;
        }
    }

    /// <summary>
    /// Navigate to a comment: select + open its owner's editor + reveal it in the tree, then ask the
    /// active draft pane to select the comment, expanding it in its Plan view (<see cref="Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.DraftPaneViewModel.RequestSelectComment"/>).
    /// A scene comment's owner is a scene to navigate to; a background note's comments live on the note itself.
    /// </summary>
    public void NavigateToComment(System.Guid ownerId, bool backgroundNote, Elvoro.Core.Ids.DraftCommentId commentId)
    {
        // A background note goes through NavigateToEntity, which finds only the live note type, so
        // a note in the Bin produces the warning here.
        if (backgroundNote)
            NavigateToEntity(ownerId, typeof(Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background.BackgroundNoteNodeViewModel));
        else
            NavigateToScene(ownerId);

        // Read ActiveEditor only after navigation, so this is the editor just opened. When the
        // owner is gone, navigation warns and the previous editor may still be active; a type
        // mismatch leaves draft null and no comment is selected.
        var draft = ActiveEditor switch
        {
            SceneEditorViewModel s => s.Draft,
            BackgroundNoteEditorViewModel n => n.Draft,
            _ => null,
        };

        // The second argument asks the pane to expand the comment as well as select it.
        draft?.RequestSelectComment(commentId, true);
    }

    /// <summary>
    /// Navigate to a background note by id, routing to whichever bucket holds it (workspace or the Bin). A note
    /// that's in the Bin is revealed inside it (bin open, selected) rather than opened in place.
    /// </summary>
    public void NavigateToBackgroundNote(Guid noteId)
    {
        var live = FindNode(noteId, typeof(Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background.BackgroundNoteNodeViewModel));
        if (live is not null)
        {
            Selected = live;
            OpenEditorFor(live);
            RevealInNavigator(live);
            return;
        }

        // Only the Bin is searched when the note is not live, so a note that exists in both places
        // opens the live copy.
        var recycled = FindNode(noteId, typeof(Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background.RecycledBackgroundNoteNodeViewModel));
        if (recycled is not null)
        {
            // Open the Bin before selecting, so the selection and reveal target a node whose
            // container is visible. A recycled note is selected but no editor is opened for it.
            IsBinOpen = true;            // reveal inside the Bin, where the note actually lives
            Selected = recycled;
            RevealInNavigator(recycled);
            return;
        }

        // Reached only when neither the workspace nor the Bin holds the note.
        WarnNavigationTargetGone("background note");
    }

    /// <summary>Locate a tag's recycled container by tag id — a recycled tag node or a recycled FOLDER node
    /// in the Bin holding it.</summary>
    private Elvoro.AvaloniaUI.Library.ViewModels.Nodes.LibraryNodeViewModel? FindRecycledTagContainer(Guid tagId)
        => FindNode(tagId, typeof(Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags.RecycledTagNodeViewModel))
           ?? BinGroup.Children.OfType<Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags.RecycledTagFolderNodeViewModel>()
                .FirstOrDefault(folderNode => folderNode.Folder.GetAllOfType<Elvoro.AppDomain.Library.Tags.BaseTag>().Any(tag => tag.Id.Value == tagId));

    // =====================================================================
    // Focus Mode: the IFocusSceneSwitchHost adapter. The scene positions delegate to the manager's set.
    // =====================================================================

    /// <summary>The focus-mode scene switch service.</summary>
    internal Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft.ISceneSwitchService? SceneSwitch { get; set; }

    /// <summary>
    /// These three are read-through forwards to Manager, so the host never holds a separate copy of
    /// them.
    /// </summary>
    SceneFolder Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost.StoryScenePosition => Manager.StoryScenePosition;
    SceneFolder Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost.OffScreenScenePosition => Manager.OffScreenScenePosition;
    SceneFolder Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost.PotentialScenePosition => Manager.PotentialScenePosition;

    // Opens and selects the requested scene through NavigateToScene.
    Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.DraftPaneViewModel? Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost.SwitchToScene(SceneId sceneId)
    {
        // Navigation can fail silently, with only a warning, and leave another scene's editor
        // active. The id check below is what keeps a stale draft from being returned.
        NavigateToScene(sceneId.Value);

        // Return null when the active editor didn't land on the requested scene.
        return ActiveEditor is Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel editor
            && editor.Id == sceneId.Value
            ? editor.Draft
            : null;
    }

    /// <summary>
    /// Load or create the editor VM for one tag, attach it to the tag node bundle, and apply the saved
    /// per-node view state. The tag analogue of <see cref="GetOrCreateSceneEditor"/>.
    /// </summary>
    internal Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag.TagEditorViewModel GetOrCreateTagEditor(Elvoro.AppDomain.Library.Tags.BaseTag tag, out bool created)
    {
        var bundle = ViewStateStore.GetOrCreateBundle(tag.Id.Value);

        // The bundle is keyed by tag id, but its live editor is still checked for type and id. A
        // live editor of another type or for another id is replaced rather than reused.
        if (bundle.TryGetLiveEditor<Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag.TagEditorViewModel>(out var existing)
            && existing.Id == tag.Id.Value)
        {
            // A reused editor may hold values from before recent domain changes, so it is
            // refreshed before being returned.
            existing.RefreshFromDomain();
            created = false;
            return existing;
        }

        var editor = new Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag.TagEditorViewModel(this, tag, ViewStateStore.GetOrCreateHistory(tag.Id.Value))
        {
            ColorPicker = this.ColorPicker,
            ImageAssetPicker = this.ImageAssetPicker,
        };
        // Saved per-node view state is applied before the editor is attached, so it is already in
        // place when a later call reuses it.
        editor.ApplyViewState(bundle.State);
        // The new editor replaces any previous live editor on this bundle, so later calls for the
        // same id reuse this one.
        bundle.LiveEditor = new(editor);
        created = true;
        return editor;
    }

    /// <summary>
    /// Load or create the editor VM for one scene, attach it to the node bundle, and apply the saved
    /// per-scene view state. A live editor already attached to the bundle is reused (and refreshed) when it
    /// belongs to this scene; otherwise a new editor replaces it.
    /// </summary>
    internal Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel GetOrCreateSceneEditor(Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData scene, out bool created)
    {
        var bundle = ViewStateStore.GetOrCreateBundle(scene.Id.Value);

        // Same reuse rule as tags: only an editor of this type built for this scene id is reused
        // and refreshed.
        if (bundle.TryGetLiveEditor<Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel>(out var existing)
            && existing.Id == scene.Id.Value)
        {
            existing.RefreshFromDomain();
            created = false;
            return existing;
        }

        var editor = new Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.SceneEditorViewModel(
            scene, Registry, _settings, _themeService, _mutationEvents, _writerService, _windowFactory, _spellChecker,
            this.AmbientRenderer,
            Manager.MetricRegistry,
            GetBeatExpansion,
            RecordBeatExpansion,
            folderId =>
            {
                // Yields a folder name only for a real subfolder. Null when the id has no
                // containing folder, or when that folder is the owning root itself.
                var folder = Manager.FindContainingFolder(folderId);
                var root = Manager.FindOwningRoot(folderId);
                // Nullable.Equals treats a null folder id and a missing root as equal, so either
                // case also gives null.
                return folder is null || System.Nullable.Equals(folder.Id, root?.Id) ? null : folder.Name;
            },
            Manager.MarkerRegistry,
            bundle.State,
            ViewStateStore.GetOrCreateHistory(scene.Id.Value),
            Manager,
            _workspace,
            ExecuteScenePlacement,
            this._executeWorkspaceCommand,
            id => this.NavigateToScene(id.Value),
            this._draftDocumentStore,
            this.CreateAnnotationInboxTag,
            this.StatusNotifications,
            this.RecycleBin,
            this.Definitions,
            this._readerFeedbackSource);
        // The constructor already receives bundle.State. ApplyViewState is still called, the same
        // as for the other editor kinds.
        editor.ApplyViewState(bundle.State);
        bundle.LiveEditor = new(editor);
        created = true;
        return editor;
    }

    /// <summary>
    /// Load or create the editor VM for one Background note, attach it to the node bundle, and apply the
    /// saved per-note view state — the background-note analogue of <see cref="GetOrCreateTagEditor"/> /
    /// <see cref="GetOrCreateSceneEditor"/>.
    /// </summary>
    internal Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel GetOrCreateBackgroundNoteEditor(Elvoro.AppDomain.Library.Background.BackgroundNote note, out bool created)
    {
        var bundle = ViewStateStore.GetOrCreateBundle(note.Id.Value);

        // Same reuse rule as scenes and tags, keyed on the note id.
        if (bundle.TryGetLiveEditor<Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel>(out var existing)
            && existing.Id == note.Id.Value)
        {
            existing.RefreshFromDomain();
            created = false;
            return existing;
        }

        var editor = new Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel(
            note, Registry, _settings, _themeService, _mutationEvents, _writerService, _windowFactory, _spellChecker,
            this.AmbientRenderer,
            bundle.State,
            ViewStateStore.GetOrCreateHistory(note.Id.Value),
            this._draftDocumentStore,
            this.CreateAnnotationInboxTag,
            this.StatusNotifications,
            Manager,
            this.RecycleBin,
            this.ImageAssetPicker,
            this.ImageFilesImporter,
            () => this.IsLive);
        editor.ApplyViewState(bundle.State);
        bundle.LiveEditor = new(editor);
        created = true;
        return editor;
    }

    /// <summary>
    /// Tag, scene and background-note editors are cached per id and reused. The tag-type,
    /// trait-key, metric, marker, outcome and asset editors are built new on every call. Recycled
    /// nodes get the same editor kind as their live counterparts. An unknown node type gives null.
    /// </summary>
    private object? BuildEditorFor(object node)
    {
        var editor = node switch
        {
            TagTypeNodeViewModel tagType => (object?)new TagTypeEditorViewModel(this, tagType.TagType, tagType.RootFolder)
            {
                ColorPicker = this.ColorPicker,
                IconPicker = this.IconPicker,
            },
            TagNodeViewModel tag => GetOrCreateTagEditor(tag.Tag, out _),
            RecycledTagTypeNodeViewModel recycledTagType => new TagTypeEditorViewModel(this, recycledTagType.TagType, recycledTagType.RootFolder)
            {
                ColorPicker = this.ColorPicker,
                IconPicker = this.IconPicker,
            },
            RecycledTagNodeViewModel recycledTag => GetOrCreateTagEditor(recycledTag.Tag, out _),
            TraitKeyNodeViewModel traitKey => new TraitKeyEditorViewModel(this, traitKey.Key),
            RecycledTraitKeyNodeViewModel recycledKey => new TraitKeyEditorViewModel(this, recycledKey.Key),
            SceneNodeViewModel scene => GetOrCreateSceneEditor(scene.Scene, out _),
            RecycledSceneNodeViewModel recycledScene => GetOrCreateSceneEditor(recycledScene.Scene, out _),
            // A background note has its OWN editor.
            BackgroundNoteNodeViewModel bgNote => GetOrCreateBackgroundNoteEditor(bgNote.Note, out _),
            RecycledBackgroundNoteNodeViewModel recycledBgNote => GetOrCreateBackgroundNoteEditor(recycledBgNote.Note, out _),
            // Marker/metric/outcome keys get their own editors.
            MetricKeyNodeViewModel metric => new MetricKeyEditorViewModel(this, metric.Key) { ColorPicker = this.ColorPicker },
            RecycledMetricKeyNodeViewModel recycledMetric => new MetricKeyEditorViewModel(this, recycledMetric.Key) { ColorPicker = this.ColorPicker },
            MarkerNodeViewModel marker => new MarkerEditorViewModel(this, marker.Key) { ColorPicker = this.ColorPicker, IconPicker = this.IconPicker },
            RecycledMarkerNodeViewModel recycledMarker => new MarkerEditorViewModel(this, recycledMarker.Key) { ColorPicker = this.ColorPicker, IconPicker = this.IconPicker },
            OutcomeNodeViewModel outcome => new OutcomeEditorViewModel(this, outcome.Key) { ColorPicker = this.ColorPicker },
            RecycledOutcomeNodeViewModel recycledOutcome => new OutcomeEditorViewModel(this, recycledOutcome.Key) { ColorPicker = this.ColorPicker },
            AssetNodeViewModel asset => new AssetEditorViewModel(this, asset.Asset),
            RecycledAssetNodeViewModel recycledAsset => new AssetEditorViewModel(this, recycledAsset.Asset),
            _ => null,
        };

        // Apply saved view state for the node types that have it.
        if (editor is TagTypeEditorViewModel tte)
        {
            // Only tag-type editors restore view state here. TryGet does not create a state, so a
            // tag type with nothing saved keeps the editor's defaults.
            var vs = ViewStateStore.TryGet(tte.Id);
            if (vs is not null)
                tte.ApplyViewState(vs);
        }
        return editor;
    }

    /// <summary>
    /// Maps the active editor back to its live node type, whether the node is live or recycled.
    /// With no editor, or an unlisted one, it falls back to the last selected node type.
    /// </summary>
    private System.Type? GetEditedNodeType() => ActiveEditor switch
    {
        TagTypeEditorViewModel => typeof(TagTypeNodeViewModel),
        TagEditorViewModel => typeof(TagNodeViewModel),
        TraitKeyEditorViewModel => typeof(TraitKeyNodeViewModel),
        SceneEditorViewModel => typeof(SceneNodeViewModel),
        BackgroundNoteEditorViewModel => typeof(BackgroundNoteNodeViewModel),
        MetricKeyEditorViewModel => typeof(MetricKeyNodeViewModel),
        MarkerEditorViewModel => typeof(MarkerNodeViewModel),
        OutcomeEditorViewModel => typeof(OutcomeNodeViewModel),
        AssetEditorViewModel => typeof(AssetNodeViewModel),
        _ => _selectedNodeType,
    };

    // ----- Tag-trait search filter -----

    /// <summary>True while the scope dropdown points at the Tags category — the filter presents the tag tree.</summary>
    public bool IsShowingTagsCategory => ActiveCategory?.Name == TagsGroupName;

    /// <summary>True when at least one preset exists — drives visibility of the Load/Override+Delete menu entries.</summary>
    public bool HasFilterPresets => FilterPresets.Count > 0;

    /// <summary>True while ANY trait row carries a concrete value.</summary>
    public bool IsTraitFilterActive => FilterCriteria.Any(row => row.Scope is not null);

    /// <summary>How many rows carry a concrete value.</summary>
    public int ActiveTraitFilterCriterionCount => FilterCriteria.Count(row => row.Scope is not null);

    /// <summary>True when the inline results replace the library tree — Tags category, filter being filled AND not searching.</summary>
    public bool ShowTraitFilterResults => IsShowingTagsCategory && IsTraitFilterActive && !IsSearching;

    /// <summary>True when the library tree is the primary surface — not searching, not filtering (mutually exclusive with the results list).</summary>
    public bool IsShowingLibraryTree => !IsSearching && !ShowTraitFilterResults;

    /// <summary>Append a fresh criterion row (the "+" beside the last row).</summary>
    [RelayCommand]
    private void AddTraitFilterCriterion() => FilterCriteria.Add(CreateTraitFilterCriterionRow());
}
