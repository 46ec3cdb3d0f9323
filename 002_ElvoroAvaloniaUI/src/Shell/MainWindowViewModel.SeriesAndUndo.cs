/*
 * Adds sample-project creation, scene-edit routing, series workspace management, section flags and
 * per-section undo/redo to the shell view-model. A sample is staged into a destination folder and
 * then opened like any SQLite project. Staging errors are logged and shown to the user, and the
 * method returns false. Workspace add, rename, switch and delete all run through
 * ExecuteSeriesCommand on the canvas CommandManager, so they land on the canvas undo stack.
 * RefreshSeriesPresentation retargets the panes only when the active workspace id differs from
 * _presentedWorkspaceId. Each undo/redo button compares the pending sequences of the docked scene
 * editor and the section's own CommandManager, and runs whichever ranks first; labels and tooltips
 * repeat the same comparison.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Avalonia.Controls;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Library;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.Viewer.Contracts;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Export;
using Elvoro.AvaloniaUI.Export.ViewModels;
using AvaloniaDrawingContext = Avalonia.Media.DrawingContext;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell.Files;
namespace Elvoro.AvaloniaUI.Shell;
/// <summary>
/// Root shell view-model. Owns the workspace panes and coordinates navigation,
/// ribbon context, series workspaces, sample projects and per-section undo/redo.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    /// <summary>
    /// Stages the sample under destinationRoot, then opens it. Only staging sits inside the try, so
    /// an exception thrown while opening is not caught here and reaches the caller. Success and
    /// failure of the open itself come back as OpenSqliteProjectAsync's result.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> CreateSampleProjectAtAsync(
        Files.SampleProjectDescriptor descriptor,
        string destinationRoot,
        Avalonia.Controls.Window window)
    {
        try
        {
            await StageSampleProjectAtAsync(descriptor, destinationRoot);
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "New Project sample generation failed for '{SampleId}'", descriptor.Id);
            // Staging failed before any open was attempted, so the current project has not been
            // touched when this notice is shown.
            await Elvoro.AvaloniaUI.Dialogs.MessageDialog.NoticeAsync(window,
                "Could Not Create Sample",
                "Elvoro could not generate the sample project. The current project remains open and unchanged.");
            return false;
        }

        // The generated sample opens like any project (the current one goes through the outgoing
        // save first) but does not become the project reopened at the next launch.
        return await OpenSqliteProjectAsync(destinationRoot, isRootless: false, window, recordAsStartupProject: false);
    }

    /// <summary>Test hook: creates a sample by its catalogue id at the given
    /// destination root, bypassing the dialog.</summary>
    internal System.Threading.Tasks.Task<bool> CreateSampleProjectForTestAsync(
        string sampleId, string destinationRoot, Avalonia.Controls.Window window)
    {
        // Looks up the catalogue entry by exact, case-sensitive id. An id with no match throws
        // instead of returning false, so a test with a wrong id fails loudly.
        var descriptor = System.Linq.Enumerable.FirstOrDefault(
            Files.SampleProjectCatalog.Samples, sample => sample.Id == sampleId)
            ?? throw new System.InvalidOperationException($"Unknown sample id '{sampleId}'.");
        return CreateSampleProjectAtAsync(descriptor, destinationRoot, window);
    }

    /// <summary>Per-user local application-data root for sample generation.</summary>
    private static string SamplesScratchRoot()
    {
        // GetFolderPath yields an empty string when the folder cannot be resolved. That case
        // throws here rather than producing a relative scratch path.
        var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(appData))
        {
            throw new System.InvalidOperationException("A local application-data directory is unavailable.");
        }
        // Example: an app-data root of "/home/u/.local/share" gives
        // "/home/u/.local/share/{AppName}/samples".
        return System.IO.Path.Combine(appData, AppName, "samples");
    }

    /// <summary>True when the path lies under the samples scratch root.</summary>
    private static bool IsSamplesScratchPath(string path)
    {
        // A null or blank path never counts as scratch.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Both sides pass through GetFullPath, so relative input and ".." segments are
            // resolved before the prefix test.
            var full = System.IO.Path.GetFullPath(path);
            var root = System.IO.Path.GetFullPath(SamplesScratchRoot());
            // Appending the separator keeps sibling folders from matching, and the root itself is
            // not counted as under itself. With root "/d/App/samples", "/d/app/samples/demo" is
            // true, because case is ignored. "/d/App/samplesX" and "/d/App/samples" are both
            // false.
            return full.StartsWith(root + System.IO.Path.DirectorySeparatorChar,
                System.StringComparison.OrdinalIgnoreCase);
        }
        catch (System.ArgumentException)
        {
            // GetFullPath throws ArgumentException for malformed paths; such paths are reported as
            // outside the scratch root.
            return false;
        }
    }

    // ── Scene edit ───────────────────────────────────────────────────

    public SceneEditSession EditSession { get; private set; }

    /// <summary>
    /// A canvas request is reduced to the wrapped scene's data id, so both request paths end in the
    /// same EditSession.Open call.
    /// </summary>
    private void OnSceneEditRequested(WorkspaceScene scene)
        => EditSession.Open(scene.Scene.Data.Id);

    private void OnSceneDataEditRequested(Core.Ids.SceneId sceneDataId)
        => EditSession.Open(sceneDataId);

    /// <summary>
    /// Point every surface at a scene: the docked scene editor when a docked
    /// section is active, otherwise the Library.
    /// </summary>
    public void ShowScene(Core.Ids.SceneId sceneId)
    {
        // In docked sections the user stays in place and the scene loads into the docked editor.
        // Every other section hands the scene to the Library, which then becomes the active
        // section.
        if (IsDockedPeekSectionActive)
        {
            EditSession.Open(sceneId);
            return;
        }

        OnOpenInLibraryRequested(sceneId);
    }

    /// <summary>
    /// EnsureInitialized runs before NavigateToScene, and the section switch happens last, after
    /// the Library has been pointed at the scene.
    /// </summary>
    private void OnOpenInLibraryRequested(Core.Ids.SceneId sceneId)
    {
        Library.EnsureInitialized();
        Library.NavigateToScene(sceneId.Value);
        ActiveSection = SectionNames.Library;
    }

    /// <summary>
    /// Moves the history listener to the session's current editor. The old editor is unsubscribed
    /// first, so a replaced editor no longer calls OnWorkspaceStackChanged and re-running this
    /// never subscribes one editor twice. When the new editor is null, nothing stays subscribed,
    /// but the history notification still runs.
    /// </summary>
    private void OnEditSessionChanged()
    {
        if (_wiredWorkspaceEditor is not null)
        {
            _wiredWorkspaceEditor.PropertyChanged -= OnWorkspaceStackChanged;
        }

        _wiredWorkspaceEditor = EditSession.Editor;
        if (_wiredWorkspaceEditor is not null)
        {
            _wiredWorkspaceEditor.PropertyChanged += OnWorkspaceStackChanged;
        }

        NotifyWorkspaceHistoryChanged();
    }

    // ── Series workspace navigation ──────────────────────────────────

    public IReadOnlyList<SeriesWorkspaceChoice> SeriesWorkspaceChoices =>
        _project.Workspaces
            .Select(entry => new SeriesWorkspaceChoice(entry.Id, entry.Name, entry.Id == _project.ActiveWorkspaceId))
            .ToArray();

    /// <summary>
    /// The getter builds a fresh choice for the active workspace on every read. The setter ignores
    /// null and re-selection of the active workspace; anything else goes through a switch command.
    /// </summary>
    public SeriesWorkspaceChoice SelectedSeriesWorkspace
    {
        get => new(_project.ActiveWorkspace.Id, _project.ActiveWorkspace.Name, true);
        set
        {
            if (value is null || value.Id == _project.ActiveWorkspaceId)
            {
                return;
            }

            // When the switch is rejected, raising PropertyChanged makes bound selectors re-read
            // the getter. They snap back to the still-active workspace instead of showing the
            // rejected choice.
            if (!ExecuteSeriesCommand(new SwitchProjectWorkspaceCommand(_project, value.Id)))
            {
                OnPropertyChanged(nameof(SelectedSeriesWorkspace));
            }
        }
    }

    [RelayCommand]
    private void SelectSeriesWorkspace(SeriesWorkspaceChoice choice)
    {
        // A null choice throws here, whereas assigning null to the property is silently ignored.
        ArgumentNullException.ThrowIfNull(choice);
        SelectedSeriesWorkspace = choice;
    }

    [RelayCommand]
    private void AddSeriesWorkspace(ProjectTemplate template)
    {
        // The default name comes from the count alone. With two workspaces the new one is "Story
        // 3"; after deleting one of three, the next add is again named "Story 3".
        if (ExecuteSeriesCommand(new AddProjectWorkspaceCommand(
            _project,
            $"Story {_project.Workspaces.Count + 1}",
            template)))
        {
            // The camera is fitted only when the add succeeded.
            Canvas.FitCameraToNewWorkspace();
        }
    }

    [RelayCommand]
    private void RenameSeriesWorkspace()
    {
        // Renames the active workspace to the current WorkspaceRenameText. A rejected rename
        // raises no change notifications.
        if (!ExecuteSeriesCommand(new RenameProjectWorkspaceCommand(_project, _project.ActiveWorkspaceId, WorkspaceRenameText)))
        {
            return;
        }

        // Both the choice list and the selected choice carry the name, so both are re-raised after
        // a successful rename.
        OnPropertyChanged(nameof(SeriesWorkspaceChoices));
        OnPropertyChanged(nameof(SelectedSeriesWorkspace));
    }

    /// <summary>
    /// CanExecute is re-queried from RefreshSeriesPresentation through NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSeriesWorkspace))]
    private void DeleteSeriesWorkspace()
    {
        // Re-checked because Execute can be invoked without a prior CanExecute call.
        if (!CanDeleteSeriesWorkspace())
        {
            return;
        }

        // The scene count and message are built before the delete, while the workspace still holds
        // its scenes. They sum SceneData across the story, off-screen and potential positions.
        // Example: 4 + 1 + 0 gives "Deleted 'Story 2' and 5 scenes"; a total of 1 says "scene"; 0
        // shows only the name.
        var deleted = _project.ActiveWorkspace;
        // Everything inside goes with the volume, so the toast names how many
        // scenes disappear with it.
        var containedScenes = deleted.StoryScenePosition.GetAllOfType<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData>().Count
            + deleted.OffScreenScenePosition.GetAllOfType<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData>().Count
            + deleted.PotentialScenePosition.GetAllOfType<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData>().Count;
        var message = containedScenes == 0
            ? $"Deleted '{deleted.Name}'"
            : $"Deleted '{deleted.Name}' and {containedScenes} {(containedScenes == 1 ? "scene" : "scenes")}";

        // A rejected delete shows no toast. On success the toast gets the canvas CommandManager,
        // where the delete was recorded, and a callback that refreshes canvas history after its
        // undo.
        if (!ExecuteSeriesCommand(new DeleteProjectWorkspaceCommand(_project, deleted.Id)))
        {
            return;
        }

        // Ribbon-level undo: one tap restores the volume and its contents.
        DeleteUndoToast.Show(
            _statusNotifications,
            Canvas.CommandManager,
            message,
            () => Canvas.NotifyHistoryChanged());
    }

    /// <summary>
    /// At least one workspace must always remain, so deleting the last one is disabled.
    /// </summary>
    private bool CanDeleteSeriesWorkspace() => _project.Workspaces.Count > 1;

    /// <summary>
    /// Every series command runs on the canvas CommandManager, so workspace changes share the
    /// canvas undo stack and the Workspace undo button. Canvas history is notified only on success.
    /// </summary>
    private bool ExecuteSeriesCommand(Core.CommandCore.Command command)
    {
        var result = Canvas.CommandManager.Execute(command);
        if (result.Success)
        {
            Canvas.NotifyHistoryChanged();
        }

        return result.Success;
    }

    /// <summary>
    /// List, selection, delete-enabled state and rename text refresh on every call. The costly
    /// retarget below runs only when the active id differs from _presentedWorkspaceId, so a refresh
    /// after a rename stops at the early return.
    /// </summary>
    private void RefreshSeriesPresentation()
    {
        OnPropertyChanged(nameof(SeriesWorkspaceChoices));
        OnPropertyChanged(nameof(SelectedSeriesWorkspace));
        DeleteSeriesWorkspaceCommand.NotifyCanExecuteChanged();
        WorkspaceRenameText = _project.ActiveWorkspace.Name;

        if (_presentedWorkspaceId == _project.ActiveWorkspaceId)
        {
            return;
        }

        // Switching the active volume retargets scene addressing, so every
        // stale scene surface closes or clears before the panes reload.
        EditSession.Dismiss();
        Peek.DismissTagPeek();
        // Without a _scope both writer-service steps are skipped. With one, open writers are
        // closed before the service is switched to the new managers.
        _scope?.WriterService.CloseAll();
        _scope?.WriterService.SwitchWorkspace(_project.WorkspaceManager, _project.TimelineManager);
        // The canvas's active edit and potentials are cleared before any pane is switched.
        Canvas.ActiveEdit = null;
        Canvas.ActivePotentials = null;

        Canvas.SwitchWorkspace(_project.WorkspaceManager);
        Library.SwitchWorkspace(_project.WorkspaceManager, _project.TimelineManager);
        Map.SwitchWorkspace();
        Export.SwitchWorkspace();
        // The id is recorded only after every pane has switched. If a SwitchWorkspace call throws,
        // the next refresh attempts the whole retarget again.
        _presentedWorkspaceId = _project.ActiveWorkspaceId;

        // Every analytics pane is marked dirty, but only a visible Analytics or Goals section
        // triggers its activation call now. Other sections trigger neither call.
        Analytics.MarkAllPanesDirty();
        if (ActiveSection == SectionNames.Analytics)
        {
            Analytics.OnActivated();
        }
        else if (ActiveSection == SectionNames.Goals)
        {
            Analytics.OnGoalsActivated();
        }
    }

    // ── Books ────────────────────────────────────────────────────────
    public IReorderTarget? BooksReorderTarget { get; set; }

    public IReorderTarget SectionNavigationReorderTarget { get; private set; } = null!;

    public event Action? SectionNavigationReconciling;

    public ReorderableNavigationItem? SelectedSectionNavigationItem
    {
        get => _selectedSectionNavigationItem;
        set
        {
            // SetProperty returns false for an unchanged value, so re-selecting the current item
            // does not navigate again. Setting null is stored but does not navigate.
            if (!SetProperty(ref _selectedSectionNavigationItem, value) || value is null)
            {
                return;
            }

            NavigateToSection(value.Key);
        }
    }

    /// <summary>Context handed to the Ribbon for the active section's body.
    /// Workspace, Corkboard, Map and Analytics return their own pane; Library,
    /// Goals, Beta Reading and Books return null so the Ribbon body collapses.</summary>
    public object? ActiveRibbonContext
    {
        get
        {
            // Any section name not listed falls back to Canvas, so such sections get the Workspace
            // ribbon body. The (object) cast gives the switch arms a common type.
            var context = ActiveSection switch
            {
                SectionNames.Workspace => (object)Canvas,
                SectionNames.Corkboard => Corkboard,
                SectionNames.Map => Map,
                SectionNames.Library => null,
                SectionNames.Analytics => Analytics,
                SectionNames.Goals => null,
                SectionNames.BetaReading => null,
                SectionNames.Books => null,
                _ => Canvas
            };
            return context;
        }
    }

    /// <summary>True when the Ribbon will show any body, so sections without
    /// one draw no empty strip.</summary>
    public bool HasActiveRibbonBody => ActiveRibbonContext is not null;

    // ── Active sub-tab helpers for button highlights ───
    public bool IsWorkspaceActive => ActiveSection == SectionNames.Workspace;
    public bool IsCorkboardActive => ActiveSection == SectionNames.Corkboard;
    public bool IsMapActive => ActiveSection == SectionNames.Map;
    public bool IsLibraryActive => ActiveSection == SectionNames.Library;
    public bool IsAnalyticsActive => ActiveSection == SectionNames.Analytics;
    public bool IsGoalsActive => ActiveSection == SectionNames.Goals;
    /// <summary>Workspace, Corkboard, Map and Analytics own their ambient
    /// previews; every other section uses a cheap shell fallback.</summary>
    public bool IsShellFallbackAmbientActive => ActiveSection is not (SectionNames.Workspace or SectionNames.Corkboard or SectionNames.Map or SectionNames.Analytics);
    public bool IsBetaReadingActive => ActiveSection == SectionNames.BetaReading;
    public bool IsBooksActive => ActiveSection == SectionNames.Books;

    /// <summary>True for the sections that host the docked scene editor.</summary>
    public bool IsDockedPeekSectionActive => ActiveSection is SectionNames.Workspace or SectionNames.Corkboard or SectionNames.Map or SectionNames.Analytics or SectionNames.BetaReading;

    // ── Context-aware undo/redo bar buttons ───────────────────

    /// <summary>The undo command for whatever section is currently active.</summary>
    public IRelayCommand? ActiveUndoCommand => ActiveSection switch
    {
        SectionNames.Workspace => WorkspaceUndoCommand,
        SectionNames.Library => LibraryUndoCommand,
        SectionNames.Map => MapUndoCommand,
        SectionNames.Corkboard => CorkboardUndoCommand,
        SectionNames.BetaReading => BetaReadingUndoCommand,
        _ => null,
    };
    /// <summary>The redo command for whatever section is currently active.</summary>
    public IRelayCommand? ActiveRedoCommand => ActiveSection switch
    {
        SectionNames.Workspace => WorkspaceRedoCommand,
        SectionNames.Library => LibraryRedoCommand,
        SectionNames.Map => MapRedoCommand,
        SectionNames.Corkboard => CorkboardRedoCommand,
        SectionNames.BetaReading => BetaReadingRedoCommand,
        _ => null,
    };

    // Created lazily on first access.
    private IRelayCommand? _workspaceUndoCmd, _workspaceRedoCmd;
    private IRelayCommand? _libraryUndoCmd, _libraryRedoCmd;
    private IRelayCommand? _mapUndoCmd, _mapRedoCmd;
    private IRelayCommand? _corkboardUndoCmd, _corkboardRedoCmd;
    private IRelayCommand? _betaReadingUndoCmd, _betaReadingRedoCmd;

    /// <summary>Undoes whichever of the docked scene editor and the canvas
    /// holds the newer change.</summary>
    public IRelayCommand WorkspaceUndoCommand => _workspaceUndoCmd ??= new RelayCommand(() =>
    {
        // Workspace undo weighs three candidates: the docked scene editor, a canvas scene's own
        // rename history, and the canvas stack. A rename history that ranks ahead of the docked
        // editor replaces it. Library.GetOrCreateSceneEditor may create that scene's editor on
        // demand.
        var sceneEditor = EditSession.Editor;
        // A scene renamed on the canvas holds the rename in its own history: when that is newer
        // than the docked editor's, the scene's own editor takes the editor's place.
        if (WorkspaceSceneHistory(redo: false) is { } renamed
            && CommandManager.IsMoreRecent(renamed.Sequence, sceneEditor?.History.NextUndoSequence))
            sceneEditor = Library.GetOrCreateSceneEditor(renamed.Scene, out _);
        // The scene editor wins only when IsMoreRecent ranks its next undo ahead of the canvas's.
        // Otherwise the canvas undoes, which is also the path when no editor exists.
        if (sceneEditor is not null && CommandManager.IsMoreRecent(sceneEditor.History.NextUndoSequence, Canvas.CommandManager.NextUndoSequence))
        {
            sceneEditor.UndoCommand.Execute(null);
            return;
        }
        Canvas.UndoCommand.Execute(null);
    }, () => EditSession.Editor?.CanUndo == true || Canvas.CanUndo || WorkspaceSceneHistory(redo: false) is not null);
    public IRelayCommand WorkspaceRedoCommand => _workspaceRedoCmd ??= new RelayCommand(() =>
    {
        // Mirrors undo: IsEarlier picks the candidate whose pending redo comes first, so redo
        // replays changes in the order undo removed them.
        var sceneEditor = EditSession.Editor;
        if (WorkspaceSceneHistory(redo: true) is { } renamed
            && CommandManager.IsEarlier(renamed.Sequence, sceneEditor?.History.NextRedoSequence))
            sceneEditor = Library.GetOrCreateSceneEditor(renamed.Scene, out _);
        if (sceneEditor is not null && CommandManager.IsEarlier(sceneEditor.History.NextRedoSequence, Canvas.CommandManager.NextRedoSequence))
        {
            sceneEditor.RedoCommand.Execute(null);
            return;
        }
        Canvas.RedoCommand.Execute(null);
    }, () => EditSession.Editor?.CanRedo == true || Canvas.CanRedo || WorkspaceSceneHistory(redo: true) is not null);

    /// <summary>
    /// A scene renamed on the canvas keeps the rename in its own node history, which undoes inside
    /// that scene's editor. Of the workspace's scenes, the one whose history holds the newest undo
    /// (for redo, the earliest redo) and that sequence; null when none holds one.
    /// </summary>
    private (SceneData Scene, long Sequence)? WorkspaceSceneHistory(bool redo)
    {
        (SceneData Scene, long Sequence)? found = null;
        // Visits every scene on the canvas workspace. Scenes without stored view-state history are
        // skipped, and each remaining sequence is compared against the best found so far.
        foreach (var scene in Canvas.Workspace.GetAllScenes())
        {
            var data = scene.Scene.Data;
            if (Library.ViewStateStore.TryGetHistory(data.Id.Value) is not { } history)
                continue;
            // For redo the pending redo sequence is compared with IsEarlier; for undo the pending
            // undo sequence is compared with IsMoreRecent.
            var sequence = redo ? history.NextRedoSequence : history.NextUndoSequence;
            if (redo ? CommandManager.IsEarlier(sequence, found?.Sequence) : CommandManager.IsMoreRecent(sequence, found?.Sequence))
                found = (data, sequence!.Value);
        }
        return found;
    }
    public IRelayCommand LibraryUndoCommand => _libraryUndoCmd ??= new RelayCommand(() =>
    {
        // Library undo uses the Library's active editor, not the edit session. Only editors
        // deriving from EditorHistoryViewModelBase have a history to weigh.
        var editor = Library.ActiveEditor as EditorHistoryViewModelBase;
        // The editor undoes only when its pending change ranks ahead of both the Library and the
        // canvas stacks.
        if (editor is not null && CommandManager.IsMoreRecent(editor.History.NextUndoSequence, Library.CommandManager.NextUndoSequence)
            && CommandManager.IsMoreRecent(editor.History.NextUndoSequence, Canvas.CommandManager.NextUndoSequence))
        {
            editor.UndoCommand.Execute(null);
            return;
        }

        // Otherwise the newer of the canvas and Library stacks undoes. When the canvas is not
        // ahead, including a tie, the Library stack undoes.
        if (CommandManager.IsMoreRecent(Canvas.CommandManager.NextUndoSequence, Library.CommandManager.NextUndoSequence))
        {
            Canvas.UndoCommand.Execute(null);
            return;
        }

        Library.UndoCommand.Execute(null);
    }, () => (Library.ActiveEditor is EditorHistoryViewModelBase l && l.CanUndo) || Library.CanUndo || Canvas.CanUndo);
    public IRelayCommand LibraryRedoCommand => _libraryRedoCmd ??= new RelayCommand(() =>
    {
        var editor = Library.ActiveEditor as EditorHistoryViewModelBase;
        // Redo counterpart: the editor replays only when its pending redo comes before both the
        // Library's and the canvas's.
        if (editor is not null && CommandManager.IsEarlier(editor.History.NextRedoSequence, Library.CommandManager.NextRedoSequence)
            && CommandManager.IsEarlier(editor.History.NextRedoSequence, Canvas.CommandManager.NextRedoSequence))
        {
            editor.RedoCommand.Execute(null);
            return;
        }

        // When the canvas redo is not earlier, the Library stack redoes.
        if (CommandManager.IsEarlier(Canvas.CommandManager.NextRedoSequence, Library.CommandManager.NextRedoSequence))
        {
            Canvas.RedoCommand.Execute(null);
            return;
        }

        Library.RedoCommand.Execute(null);
    }, () => (Library.ActiveEditor is EditorHistoryViewModelBase l && l.CanRedo) || Library.CanRedo || Canvas.CanRedo);

    public IRelayCommand MapUndoCommand => _mapUndoCmd ??= new RelayCommand(() =>
    {
        // Map, Corkboard and Beta Reading share one pattern. The docked editor acts when it holds
        // the more recent change; otherwise the section's own stack acts.
        var sceneEditor = EditSession.Editor;
        if (sceneEditor is not null && CommandManager.IsMoreRecent(sceneEditor.History.NextUndoSequence, Map.CommandManager.NextUndoSequence))
        {
            sceneEditor.UndoCommand.Execute(null);
            return;
        }
        Map.UndoCommand.Execute(null);
    }, () => EditSession.Editor?.CanUndo == true || Map.CanUndo);
    public IRelayCommand MapRedoCommand => _mapRedoCmd ??= new RelayCommand(() =>
    {
        var sceneEditor = EditSession.Editor;
        // IsEarlier picks the docked editor only when its pending redo comes before the Map
        // stack's.
        if (sceneEditor is not null && CommandManager.IsEarlier(sceneEditor.History.NextRedoSequence, Map.CommandManager.NextRedoSequence))
        {
            sceneEditor.RedoCommand.Execute(null);
            return;
        }
        Map.RedoCommand.Execute(null);
    }, () => EditSession.Editor?.CanRedo == true || Map.CanRedo);

    public IRelayCommand CorkboardUndoCommand => _corkboardUndoCmd ??= new RelayCommand(() =>
    {
        var sceneEditor = EditSession.Editor;
        // Same docked-editor-first rule, measured against the Corkboard stack.
        if (sceneEditor is not null && CommandManager.IsMoreRecent(sceneEditor.History.NextUndoSequence, Corkboard.CommandManager.NextUndoSequence))
        {
            sceneEditor.UndoCommand.Execute(null);
            return;
        }
        Corkboard.UndoCommand.Execute(null);
    }, () => EditSession.Editor?.CanUndo == true || Corkboard.CanUndo);
    public IRelayCommand CorkboardRedoCommand => _corkboardRedoCmd ??= new RelayCommand(() =>
    {
        var sceneEditor = EditSession.Editor;
        // Corkboard redo picks the docked editor only when its pending redo comes first.
        if (sceneEditor is not null && CommandManager.IsEarlier(sceneEditor.History.NextRedoSequence, Corkboard.CommandManager.NextRedoSequence))
        {
            sceneEditor.RedoCommand.Execute(null);
            return;
        }
        Corkboard.RedoCommand.Execute(null);
    }, () => EditSession.Editor?.CanRedo == true || Corkboard.CanRedo);

    public IRelayCommand BetaReadingUndoCommand => _betaReadingUndoCmd ??= new RelayCommand(() =>
    {
        var sceneEditor = EditSession.Editor;
        // Same docked-editor-first rule, measured against the Beta Reading stack.
        if (sceneEditor is not null && CommandManager.IsMoreRecent(sceneEditor.History.NextUndoSequence, BetaReading.CommandManager.NextUndoSequence))
        {
            sceneEditor.UndoCommand.Execute(null);
            return;
        }
        BetaReading.UndoCommand.Execute(null);
    }, () => EditSession.Editor?.CanUndo == true || BetaReading.CanUndo);
    public IRelayCommand BetaReadingRedoCommand => _betaReadingRedoCmd ??= new RelayCommand(() =>
    {
        var sceneEditor = EditSession.Editor;
        // Beta Reading redo picks the docked editor only when its pending redo comes first.
        if (sceneEditor is not null && CommandManager.IsEarlier(sceneEditor.History.NextRedoSequence, BetaReading.CommandManager.NextRedoSequence))
        {
            sceneEditor.RedoCommand.Execute(null);
            return;
        }
        BetaReading.RedoCommand.Execute(null);
    }, () => EditSession.Editor?.CanRedo == true || BetaReading.CanRedo);

    /// <summary>Whether the active section has work to undo/redo.
    /// Controls XAML button enablement.</summary>
    public bool HasActiveUndo => ActiveUndoCommand?.CanExecute(null) ?? false;
    /// <summary>
    /// Both flags are derived from CanExecute, so button enablement follows the same conditions the
    /// commands use. A section without a command yields false.
    /// </summary>
    public bool HasActiveRedo => ActiveRedoCommand?.CanExecute(null) ?? false;

    /// <summary>Descriptive label for the active section's top undo stack target.</summary>
    private string? ActiveUndoLabel => ActiveSection switch
    {
        SectionNames.Workspace => DockedSectionUndoLabel(Canvas.CommandManager),
        SectionNames.Library => LibraryUndoLabel(),
        SectionNames.Map => DockedSectionUndoLabel(Map.CommandManager),
        SectionNames.Corkboard => DockedSectionUndoLabel(Corkboard.CommandManager),
        SectionNames.BetaReading => DockedSectionUndoLabel(BetaReading.CommandManager),
        _ => null,
    };
    /// <summary>
    /// Redo labels use the same sources as the redo routing, so the tooltip names what a click
    /// would replay.
    /// </summary>
    private string? ActiveRedoLabel => ActiveSection switch
    {
        SectionNames.Workspace => DockedSectionRedoLabel(Canvas.CommandManager),
        SectionNames.Library => LibraryRedoLabel(),
        SectionNames.Map => DockedSectionRedoLabel(Map.CommandManager),
        SectionNames.Corkboard => DockedSectionRedoLabel(Corkboard.CommandManager),
        SectionNames.BetaReading => DockedSectionRedoLabel(BetaReading.CommandManager),
        _ => null,
    };

    /// <summary>Hover tooltip for the active Undo button: the exact label
    /// plus gesture hint.</summary>
    public string? ActiveUndoTooltip => BuildHistoryTooltip("Undo", HasActiveUndo, ActiveUndoLabel, _settings.Current.UndoGesture);
    /// <summary>
    /// The gesture text is read from current settings on each access.
    /// </summary>
    public string? ActiveRedoTooltip => BuildHistoryTooltip("Redo", HasActiveRedo, ActiveRedoLabel, _settings.Current.RedoGesture);

    /// <summary>
    /// Example: with a stack, label "Move scene" and gesture "Ctrl+Z", the tooltip is "Undo: Move
    /// scene (Ctrl+Z)". A null label gives "Undo last change (Ctrl+Z)", and an empty stack gives
    /// "Undo (Ctrl+Z)".
    /// </summary>
    private static string BuildHistoryTooltip(string verb, bool hasStack, string? label, string gesture)
        => hasStack
            ? (label is null ? $"{verb} last change ({gesture})" : $"{verb}: {label} ({gesture})")
            : $"{verb} ({gesture})";

    /// <summary>The docked scene editor's label wins when it holds the newer
    /// change; otherwise the section's own stack supplies the label.</summary>
    private string? DockedSectionUndoLabel(CommandManager sectionHistory)
        => EditSession.Editor is { } sceneEditor
            && CommandManager.IsMoreRecent(sceneEditor.History.NextUndoSequence, sectionHistory.NextUndoSequence)
                ? sceneEditor.History.NextUndoLabel
                : sectionHistory.NextUndoLabel;

    /// <summary>
    /// Same comparison as the docked redo commands, so the label names the stack a click would
    /// replay.
    /// </summary>
    private string? DockedSectionRedoLabel(CommandManager sectionHistory)
        => EditSession.Editor is { } sceneEditor
            && CommandManager.IsEarlier(sceneEditor.History.NextRedoSequence, sectionHistory.NextRedoSequence)
                ? sceneEditor.History.NextRedoLabel
                : sectionHistory.NextRedoLabel;

    /// <summary>
    /// Uses the same three-way choice as LibraryUndoCommand, so the tooltip names the change a
    /// click would actually undo.
    /// </summary>
    private string? LibraryUndoLabel()
    {
        // History-capable editors own their stack; otherwise the newer of the
        // canvas and library stacks supplies the label.
        if (Library.ActiveEditor is EditorHistoryViewModelBase editor
            && CommandManager.IsMoreRecent(editor.History.NextUndoSequence, Library.CommandManager.NextUndoSequence)
            && CommandManager.IsMoreRecent(editor.History.NextUndoSequence, Canvas.CommandManager.NextUndoSequence))
        {
            return editor.History.NextUndoLabel;
        }

        // A tie falls to the Library stack here, matching the command.
        return CommandManager.IsMoreRecent(Canvas.CommandManager.NextUndoSequence, Library.CommandManager.NextUndoSequence)
            ? Canvas.CommandManager.NextUndoLabel
            : Library.CommandManager.NextUndoLabel;
    }
}
