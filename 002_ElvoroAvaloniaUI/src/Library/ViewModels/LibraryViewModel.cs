/*
 * Lists, opens and tracks the project's background notes for reference pickers, and holds the
 * library's state: its category, groups, timeline and editor selection, and service dependencies.
 * Notes are found by walking the folder tree under Manager.BackgroundNoteRoot, both to list every
 * note with a readable folder path and to look one up by id. A most-recent-first list of note ids
 * lives in _uiStateStore.RecentBackgroundNotes. RecordRecent adds to that list, Choices prunes it,
 * and both save it through the store's debounced save. Setting ActiveCategory raises change
 * notifications for the properties that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase,
    IBackgroundNoteReferenceCatalog,
    IHistoryViewModel,
    IAmbientRendererSource,
    IEditorPanelReferenceCatalog,
    IReorderTarget,
    ViewModels.Editing.IFocusSceneSwitchHost
{
    /// <summary>
    /// Switching category re-raises change events for every property derived from the category, so
    /// views bound to them re-read their values.
    /// </summary>
    public LibraryCategory ActiveCategory
    {
        get => _activeCategory;
        set
        {
            // A null binding value would clobber the active category, so null
            // is ignored once a category is set.
            if (value is null && _activeCategory is not null) return;
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change. A null that arrives before any category is
            // set is also a no-op, since the field is still null.
            if (SetProperty(ref _activeCategory, value))
            {
                OnPropertyChanged(nameof(IsShowingStoryPositionCategory));
                OnPropertyChanged(nameof(IsShowingTagsCategory));
                OnPropertyChanged(nameof(ShowTraitFilterResults));
                OnPropertyChanged(nameof(IsShowingLibraryTree));
                OnPropertyChanged(nameof(ActiveAssetKind));
                OnPropertyChanged(nameof(ActiveNavigatorChildren));
                OnPropertyChanged(nameof(NavigatorFallbackTargetId));
                NotifyCategoryCreateActionChanged();
            }
        }
    }

    /// <summary>
    /// Most ids the recent list holds; RecordRecent drops anything past this position.
    /// </summary>
    private const int RecentBackgroundNoteCap = 8;

    internal const double BinMinWidth = 160d;

    [ObservableProperty]
    private GroupNodeViewModel _binGroup;

    private LibraryCategory _activeCategory;

    private Elvoro.Core.Ids.SceneFolderId? _activeSceneCatalogRootId;

    private FlatNavigationReorderTarget<LibraryCategory> _categoryReorderTarget;

    [ObservableProperty]
    private bool _isBinOpen;

    private readonly DraftDocumentStore _draftDocumentStore;

    private readonly ISettingsService _settings;

    private readonly IThemeService _themeService;

    private readonly IMutationEvents _mutationEvents;

    private readonly IWriterService _writerService;

    private readonly IWindowFactory _windowFactory;

    private readonly ISpellChecker _spellChecker;

    private readonly IStatusNotificationService _statusNotifications;

    private readonly Func<bool> _isLive;

    private readonly LibraryExpansionStateStore _uiStateStore;

    private WorkspaceManager _workspace;

    private Func<Command, CommandResult> _executeWorkspaceCommand;

    private readonly Func<IEnumerable<WorkspaceManager>> _resolveAllWorkspaces;

    private readonly Func<IEnumerable<SceneData>> _resolveAllStorySceneData;

    private readonly MapManager _map;

    private readonly CorkboardManager _corkboard;

    private readonly IUndoHistoryRegistry _undoHistory;

    private TimelineManager _timelineManager;

    private readonly ISceneFeedbackSource _readerFeedbackSource;

    private const EntityKinds ForkGraphRelevantKinds = EntityKinds.Scene | EntityKinds.Focus | EntityKinds.Connection;

    /// <summary>
    /// The toolkit attributes make the generated setter also raise HasSelectedTimeline and re-query
    /// ShowAllScenesCommand.CanExecute whenever the timeline changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTimeline))]
    [NotifyCanExecuteChangedFor(nameof(ShowAllScenesCommand))]
    private TimelineView _selectedTimeline;

    [ObservableProperty]
    private bool _hasTimelines;

    [ObservableProperty]
    private object _activeEditor;

    private RelayCommand _contextualRedoCmd;

    private RelayCommand _contextualUndoCmd;

    [ObservableProperty]
    private bool _searchVerbose;

    [ObservableProperty]
    private object _selected;

    private Guid? _selectedId;

    private Type _selectedNodeType;

    private SceneEditorViewModel _subscribedSceneEditor;

    private TagEditorViewModel _subscribedTagEditor;

    private BackgroundNoteEditorViewModel _subscribedBackgroundNoteEditor;

    private bool _navigatingHistory;

    private Guid? _editedNodeId;

    private LibraryNodeViewModel _selectedNode;

    [ObservableProperty]
    private bool _sortTagsByConnectedness;

    private GroupNodeViewModel _assetsGroup;

    private GroupNodeViewModel _iconsGroup;

    private GroupNodeViewModel _markersGroup;

    private GroupNodeViewModel _metricsGroup;

    private GroupNodeViewModel _outcomesGroup;

    private GroupNodeViewModel _storyPositionGroup;

    private GroupNodeViewModel _backgroundNotesGroup;

    /// <summary>
    /// Starts as an empty set rather than null, so membership checks work before any timeline scene
    /// ids are loaded.
    /// </summary>
    private System.Collections.Generic.IReadOnlySet<Elvoro.Core.Ids.SceneId> _activeTimelineSceneIds = System.Linq.Enumerable.ToHashSet<Elvoro.Core.Ids.SceneId>(System.Linq.Enumerable.Empty<Elvoro.Core.Ids.SceneId>());

    private Elvoro.AvaloniaUI.Library.ViewModels.Nodes.GroupNodeViewModel _tagsGroup;

    private Elvoro.AvaloniaUI.Library.ViewModels.Nodes.GroupNodeViewModel _traitKeysGroup;
    const string TagsGroupName = "TAGS";

    const string StoryPositionGroupName = "STORY POSITION";
    const string OnScreenGroupName = "On-screen";
    const string OffScreenGroupName = "Off-screen";
    const string PotentialsGroupName = "Potentials";
    const string BackgroundNotesGroupName = "NOTES";
    const string RecycleBinGroupName = "RECYCLE BIN";
    const string TraitKeysGroupName = "TRAITS";
    const string AssetsGroupName = "IMAGES";
    const string IconsGroupName = "ICONS";
    const string MetricsGroupName = "METRICS";
    const string MarkersGroupName = "MARKERS";
    const string OutcomesGroupName = "OUTCOMES";
    const string NewTagTypeName = "New Type";
    const string NewTagName = "New Tag";
    const int FirstNameSuffix = 2;

    /// <summary>
    /// Recent notes come first, each labelled "Recent", followed by every note under its folder
    /// path. A recent note therefore appears twice, once in each section. ToDictionary throws if
    /// two notes share an id, so ids must be unique across the whole tree.
    /// </summary>
    IReadOnlyList<BackgroundNoteReferenceChoice> IBackgroundNoteReferenceCatalog.Choices()
    {
        List<(BackgroundNote Note, string Path)> all = new();
        // The root is labelled "Notes" and each subfolder adds " / " plus its name. A note in
        // folder "Places" under the root gets the path "Notes / Places".
        CollectBackgroundNotes(Manager.BackgroundNoteRoot, "Notes", all);
        Dictionary<Guid, (BackgroundNote Note, string Path)> byId = all.ToDictionary(entry => entry.Note.Id.Value);

        // Drop recents whose note no longer exists.
        if (_uiStateStore.RecentBackgroundNotes.RemoveAll(id => !byId.ContainsKey(id)) > 0)
            _uiStateStore.SaveDebounced();

        List<BackgroundNoteReferenceChoice> choices = new();
        // Walking the stored list keeps its order, which RecordRecent keeps as most recent first.
        foreach (Guid recentId in _uiStateStore.RecentBackgroundNotes)
        {
            if (byId.TryGetValue(recentId, out (BackgroundNote Note, string Path) recent))
                choices.Add(new BackgroundNoteReferenceChoice(recentId, recent.Note.Title, "Recent"));
        }

        // These entries follow depth-first traversal order, with a folder's items in the order
        // they are stored.
        choices.AddRange(all.Select(entry => new BackgroundNoteReferenceChoice(entry.Note.Id.Value, entry.Note.Title, entry.Path)));
        return choices;
    }

    /// <summary>
    /// Returns null when no note in the tree has this id. Otherwise it wraps the note together with
    /// Manager and RecycleBin for display.
    /// </summary>
    BackgroundNoteReferencePresentation? IBackgroundNoteReferenceCatalog.Open(Guid noteId)
    {
        BackgroundNote? note = FindBackgroundNote(Manager.BackgroundNoteRoot, noteId);
        if (note is null)
            return null;
        return new BackgroundNoteReferencePresentation(note, Manager, RecycleBin);
    }

    /// <summary>
    /// Reuses an existing editor for the note or creates one. Whether it was newly created is
    /// discarded here.
    /// </summary>
    BackgroundNoteEditorViewModel? IBackgroundNoteReferenceCatalog.OpenForEditing(Guid noteId)
    {
        BackgroundNote? note = FindBackgroundNote(Manager.BackgroundNoteRoot, noteId);
        if (note is null)
            return null;
        return GetOrCreateBackgroundNoteEditor(note, out _);
    }

    void IBackgroundNoteReferenceCatalog.RecordRecent(Guid noteId)
    {
        List<Guid> recent = _uiStateStore.RecentBackgroundNotes;
        recent.Remove(noteId);
        recent.Insert(0, noteId);
        if (recent.Count > RecentBackgroundNoteCap)
            recent.RemoveRange(RecentBackgroundNoteCap, recent.Count - RecentBackgroundNoteCap);
        _uiStateStore.SaveDebounced();
    }

    /// <summary>
    /// Appends notes in place while recursing into each subfolder as it is met, extending the path
    /// one level per recursion.
    /// </summary>
    private static void CollectBackgroundNotes(BackgroundNoteFolder folder, string path, ICollection<(BackgroundNote Note, string Path)> result)
    {
        foreach (IBackgroundNoteExplore item in folder.Items.Items)
        {
            if (item is BackgroundNote note)
                result.Add((note, path));
            else if (item is BackgroundNoteFolder subFolder)
                CollectBackgroundNotes(subFolder, path + " / " + subFolder.Name, result);
        }
    }

    /// <summary>
    /// Depth-first search that returns the first note with a matching id, checking a subfolder's
    /// contents fully before moving on to the next sibling item. It returns null if the id is
    /// absent anywhere below the folder.
    /// </summary>
    private static BackgroundNote? FindBackgroundNote(BackgroundNoteFolder folder, Guid noteId)
    {
        foreach (IBackgroundNoteExplore item in folder.Items.Items)
        {
            if (item is BackgroundNote note && note.Id.Value == noteId)
                return note;

            if (item is BackgroundNoteFolder subFolder)
            {
                // A null result from a subfolder only means the note is not in that branch, so the
                // search continues with the remaining items.
                BackgroundNote? found = FindBackgroundNote(subFolder, noteId);
                if (found is not null)
                    return found;
            }
        }

        return null;
    }
}
