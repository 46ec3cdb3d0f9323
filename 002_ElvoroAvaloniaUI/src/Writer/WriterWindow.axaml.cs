using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.FocusReading;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AppDomain.Workspace;
using Elvoro.AvaloniaUI.Interactivity;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Writer
{
    /// <summary>
    /// The draft's standalone window: hosts the writing surface over the same
    /// <see cref="DraftPaneViewModel"/> session as the docked panel, with its own title bar,
    /// scene or note switcher, and plan/write modes.
    /// </summary>
    public partial class WriterWindow : Window
    {
        private enum WriterViewMode
        {
            Plan,
            Write
        }

        private DraftPaneViewModel? _pane;
        private AtmosphereController? _atmosphere;
        private IWriterService? _writerService;
        private ISceneSwitchService? _switchService;
        private IReadOnlyList<FocusSceneChoice> _scenes = System.Array.Empty<FocusSceneChoice>();
        private IReadOnlyList<BackgroundNoteReferenceChoice> _notes = System.Array.Empty<BackgroundNoteReferenceChoice>();
        private ShellShortcutGestures? _gestures;
        private WorkspaceManager? _scopeWorkspace;
        private TimelineManager? _scopeTimelineManager;
        private TimelineView? _switcherTimeline;
        private WindowRedock? _redock;
        private WriterViewMode _mode = WriterViewMode.Write;
        private SceneEditorViewModel? _boundReferenceEditor;
        private EditorHistoryViewModelBase? _boundTitleEditor;
        /// <summary>
        /// The pane this window binds; throws if the window was never seeded through
        /// <see cref="Initialize"/>.
        /// </summary>
        private DraftPaneViewModel Pane =>
            _pane ?? throw new System.InvalidOperationException("Writer window has no draft pane.");

        /// <summary>
        /// The seeded atmosphere controller; throws if the window was never seeded through
        /// <see cref="Initialize"/>.
        /// </summary>
        private AtmosphereController Atmosphere =>
            _atmosphere ?? throw new System.InvalidOperationException("Writer window has no atmosphere controller.");

        /// <summary>The open reference windows keyed by note id, for tests.</summary>
        internal IReadOnlyDictionary<System.Guid, BackgroundNoteReferenceWindow>
            ReferenceWindowsForTests => PartPanels.ReferenceWindowsForTests;

        public WriterWindow()
        {
            InitializeComponent();

            // The title bar's previous/next commands and its switcher move between scenes (or notes).
            PartExitButton.Click += (_, _) => Close();
            PartTitleBar.PreviousCommand = new RelayCommand(() => StepIdentity(-1), () => CanStepIdentity(-1));
            PartTitleBar.NextCommand = new RelayCommand(() => StepIdentity(1), () => CanStepIdentity(1));
            PartTitleBar.EntitySwitchRequested += OnTitleBarSwitchRequested;
            PartModePlanButton.Click += (_, _) => SetMode(WriterViewMode.Plan);
            PartModeWriteButton.Click += (_, _) => SetMode(WriterViewMode.Write);
            Focusable = true;

            // Tunneling, so the window sees its keys before the focused control handles them.
            AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Seed the window over the pane: it binds the same <see cref="DraftPaneViewModel"/>
        /// instance as the docked session. The host chooses fullscreen or windowed presentation.
        /// </summary>
        internal void Initialize(DraftPaneViewModel pane, IWriterService writerService, bool fullscreen)
        {
            ArgumentNullException.ThrowIfNull(pane);
            ArgumentNullException.ThrowIfNull(writerService);
            _pane = pane;
            _writerService = writerService;
            DataContext = pane;
            _gestures = new ShellShortcutGestures(pane.Settings.Current);
            pane.Settings.Changed += OnGestureSettingsChanged;

            // The atmosphere controller must exist before ApplyPresentation, which calls into it
            // and throws through the Atmosphere property otherwise.
            _atmosphere = new AtmosphereController(
                PartChrome, PartSurface, pane.ThemeService, pane.Settings,
                pane.AmbientRenderer, PartPanels.SetFocusMode, PartWriterSurface.FocusProse,
                [PartPanelControls, PartPanels.ToolsRow]);
            _atmosphere.SeedAppearance();

            InitializeWriterSurface(pane);
            RebindReferenceModes(pane);
            RefreshNotes();
            ApplyPresentation(fullscreen);

            _atmosphere.WirePopupTracking();

            // Once the tree is loaded, focus the prose surface so typing goes straight there.
            Dispatcher.UIThread.Post(
                delegate
                {
                    Activate();
                    Focus();
                    PartWriterSurface.FocusProse();
                },
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Attaches the service through which the scene switcher and prev/next switch scenes,
        /// then refreshes the scene list.
        /// </summary>
        internal void AttachSceneSwitch(ISceneSwitchService switchService)
        {
            _switchService = switchService;
            RefreshScenes();
        }

        /// <summary>
        /// Scopes the scene switcher with a timeline picker over the given workspace, seeded to
        /// the given timeline.
        /// </summary>
        internal void AttachTimelineScope(WorkspaceManager workspace, TimelineManager timelineManager,
            TimelineView seedTimeline)
        {
            _scopeWorkspace = workspace;
            _scopeTimelineManager = timelineManager;
            _switcherTimeline = seedTimeline;
            RebuildTimelinePicker();
        }

        /// <summary>
        /// Shows the timeline picker when the workspace has choice focuses and hides it otherwise;
        /// either way the scene list is refreshed.
        /// </summary>
        private void RebuildTimelinePicker()
        {
            // Without a scope or without choice focuses the picker is hidden and the scene list is
            // left unfiltered only when no timeline was seeded.
            if (_scopeWorkspace == null || _scopeTimelineManager == null
                || !_scopeWorkspace.HasChoiceFocuses())
            {
                PartTimelinePicker.IsVisible = false; // the single-timeline surface: no choices
                PartTimelinePicker.DataContext = null;
                RefreshScenes();
                return;
            }
            // Fork-grouped, like the ribbon switchers.
            var picker = TimelineChooserVm.BuildWithForkGroups(
                _scopeWorkspace, _scopeTimelineManager, OnSwitcherTimelinePicked,
                "All timelines");
            // Seed to the current timeline, then adopt whatever the picker settled on.
            picker.SyncSelection(_switcherTimeline);
            PartTimelinePicker.DataContext = picker;
            PartTimelinePicker.IsVisible = true;
            // The picker may settle on a different timeline than the seed, for example when the
            // seed is not among its choices, so the window adopts its selection.
            _switcherTimeline = picker.SelectedTimeline;
            RefreshScenes();
        }

        private void OnSwitcherTimelinePicked(TimelineView timeline)
        {
            _switcherTimeline = timeline;
            RefreshScenes();
        }

        /// <summary>
        /// Wires the dock button: a scene draft docks back into the scene edit session, a
        /// background note asks the host to open it in the Library. Does nothing once wired.
        /// </summary>
        internal void AttachRedock(SceneEditSession editSession, bool edgeDocking = true)
        {
            var pane = _pane;
            // Wiring happens at most once; a second call, including the one from RedockToScene,
            // keeps the first wiring and its edit session.
            if (pane is null || _redock != null)
            {
                return;
            }
            if (pane.SceneOrNull is not null)
            {
                if (editSession is null)
                {
                    return;
                }
                // Docking back is available only while the edit session is closed.
                _redock = new WindowRedock(this, () => DockSceneIntoPeek(editSession),
                    () => !editSession.IsOpen);
                _redock.WatchAvailability(editSession, nameof(SceneEditSession.IsOpen));
                if (edgeDocking)
                {
                    // Dragging the window to an edge docks the scene editor on that side.
                    _redock.EnableEdgeDocking(side =>
                        editSession.Slot.MoveTo(DockedEditorPanel.SceneEditor, side));
                }
                _redock.ShowButton(PartDockButton, "Another scene is already docked");
                return;
            }
            var writerService = _writerService;
            if (writerService is null)
            {
                return;
            }
            // The note id captured now is only a fallback; the dock button opens the note this
            // window currently shows.
            var noteId = pane.EntityId;
            _redock = new WindowRedock(this, () =>
            {
                // Mid-typed text is committed before the Library opens the note, so it sees the
                // latest prose.
                PartWriterSurface.CommitDraft();
                writerService.RequestOpenBackgroundNoteInLibrary(_pane?.EntityId ?? noteId);
            });
            _redock.ShowButton(PartDockButton, null);
        }

        private void DockSceneIntoPeek(SceneEditSession editSession)
        {
            var scene = _pane?.SceneOrNull;
            if (scene is null)
            {
                return;
            }
            // Commit any mid-typed text before the session opens the scene.
            PartWriterSurface.CommitDraft();
            editSession.Open(scene.Id);
        }

        /// <inheritdoc cref="WindowRedock.TryDockBack"/>
        internal void RedockToScene(SceneEditSession editSession, DockSide side)
        {
            AttachRedock(editSession);
            _redock?.TryDockBack(side);
        }

        /// <summary>
        /// Refills the title bar's scene switcher, narrowed to the picked timeline when one is
        /// scoped; the list stays empty when the pane has no scene switcher.
        /// </summary>
        private void RefreshScenes()
        {
            if (_pane?.HasSceneSwitcher != true)
            {
                _scenes = System.Array.Empty<FocusSceneChoice>();
                return;
            }
            var workspaceScenes = _switchService?.ScenesInLibraryOrder()
                ?? System.Array.Empty<FocusSceneChoice>();
            // Scoped to a timeline, the choices narrow to that timeline's scenes.
            _scenes = _switcherTimeline is { } timeline && _scopeWorkspace is { } workspace
                ? FilterScenesToTimeline(workspaceScenes, workspace, timeline)
                : workspaceScenes;
            PartTitleBar.ItemsSource = _scenes.Count > 0 ? _scenes : null;
            PartTitleBar.SwitcherPlaceholder = "Switch scene…";
            PartTitleBar.ShowNavigation = _scenes.Count > 0;
            // The previous/next commands cache CanExecute, so they must be re-queried whenever the
            // list or the bound scene changes.
            NotifyIdentityStepAvailability();
        }

        /// <summary>
        /// Keeps the scenes on the timeline's route, plus the potentials of the scenes in its
        /// included focuses, in the given order.
        /// </summary>
        private static IReadOnlyList<FocusSceneChoice> FilterScenesToTimeline(
            IReadOnlyList<FocusSceneChoice> scenes, WorkspaceManager workspace, TimelineView timeline)
        {
            var onRouteIds = workspace.SceneDataIdsForTimeline(timeline);

            // Potential scenes hang off the scenes of the timeline's included focuses.
            var potentialIdsOnRoute = workspace.GetAllFocuses()
                .Where(focus => timeline.IncludedFocusIds.Contains(focus.Id))
                .SelectMany(focus => focus.Scenes.Items)
                .SelectMany(workspaceScene => workspaceScene.Scene.Data.Potentials.Items)
                .Select(potential => potential.Data.Id)
                .ToHashSet();

            return scenes
                .Where(scene => onRouteIds.Contains(scene.SceneId)
                    || (scene.IsPotential && potentialIdsOnRoute.Contains(scene.SceneId)))
                .ToList();
        }

        /// <summary>
        /// On close, persists changed atmosphere settings, then detaches the window from the
        /// pane, its editors and the timeline picker.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            // Settings are persisted before the atmosphere controller is disposed, because
            // PersistOnClose reads its current values.
            if (_pane is { } pane)
            {
                PersistOnClose(pane);
                pane.Settings.Changed -= OnGestureSettingsChanged;
            }
            _atmosphere?.Dispose();
            _redock?.Dispose();
            PartPanels.Detach();
            PartWriterSurface.Detach();
            // Passing null unsubscribes from the bound editors so they do not keep this closed
            // window alive.
            BindReferenceEditor(null);
            BindTitleEditor(null);
            PartPlanView.DataContext = null;
            PartReadView.Model = null;
            PartTimelinePicker.DataContext = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Move the window's mode and title controls to the pane's current editors (hiding the
        /// mode switch when there is no scene editor): called at initialize and again after each
        /// switch, since the shell controls bind outside the writing surface.
        /// </summary>
        private void RebindReferenceModes(DraftPaneViewModel pane)
        {
            BindReferenceEditor(pane.SceneEditor);
            BindTitleEditor(pane.OwningEditor);
            PartPlanView.DataContext = _boundReferenceEditor;
            PartReadView.Model = _boundReferenceEditor;
            PartModeGroup.IsVisible = _boundReferenceEditor is not null;
        }

        private void BindReferenceEditor(SceneEditorViewModel? editor)
        {
            if (ReferenceEquals(_boundReferenceEditor, editor))
            {
                return;
            }
            if (_boundReferenceEditor is not null)
            {
                _boundReferenceEditor.PropertyChanged -= OnReferenceEditorPropertyChanged;
            }
            _boundReferenceEditor = editor;
            if (_boundReferenceEditor is not null)
            {
                _boundReferenceEditor.PropertyChanged += OnReferenceEditorPropertyChanged;
            }
            UpdatePlanContentVisibility();
        }

        private void OnReferenceEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SceneEditorViewModel.ShowReadView))
            {
                return;
            }
            UpdatePlanContentVisibility();
        }

        private void BindTitleEditor(EditorHistoryViewModelBase? editor)
        {
            if (!ReferenceEquals(_boundTitleEditor, editor))
            {
                if (_boundTitleEditor is not null)
                {
                    _boundTitleEditor.PropertyChanged -= OnTitleEditorPropertyChanged;
                }
                _boundTitleEditor = editor;
                if (_boundTitleEditor is not null)
                {
                    _boundTitleEditor.PropertyChanged += OnTitleEditorPropertyChanged;
                }
            }
            // Rename state is reset even when the same editor is rebound, and is cleared when the
            // editor is null.
            PartTitleBar.CanRename = editor?.CanRenameSubject == true;
            PartTitleBar.ApplyRenameCommand = editor?.ApplyTitleCommand;
            if (editor is null)
            {
                return;
            }
            // Binding again replaces the previous two-way binding on the rename draft with one
            // over the new editor.
            PartTitleBar.Bind(EditorTitleBar.RenameDraftProperty,
                new Avalonia.Data.Binding(nameof(EditorHistoryViewModelBase.TitleDraft))
                {
                    Source = editor,
                    Mode = Avalonia.Data.BindingMode.TwoWay,
                });
            PartTitleBar.Title = editor.DisplayTitle;
            Title = editor.DisplayTitle;
        }

        private void OnTitleEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(EditorHistoryViewModelBase.DisplayTitle)
                || sender is not EditorHistoryViewModelBase editor)
            {
                return;
            }
            PartTitleBar.Title = editor.DisplayTitle;
            Title = editor.DisplayTitle;
        }

        private void PersistOnClose(DraftPaneViewModel pane)
        {
            // Measure, dim, backdrop effect and intensity, and column colour go back to the
            // settings only when one of them changed.
            var settings = pane.Settings.Current;
            // The paper colour is compared and stored as its string form; with no current facing
            // colour an empty string stands in, so clearing the colour also counts as a change.
            var paperHex = Atmosphere.CurrentFacingColor?.ToString() ?? string.Empty;
            var measure = pane.Measure;
            // Measure tolerates drift under half a unit and the opacity-style values a thousandth,
            // so rounding noise from sliders does not rewrite the settings on every close.
            if (System.Math.Abs(settings.DraftFocusMeasure - measure) > 0.5
                || System.Math.Abs(settings.DraftFocusDim - PartSurface.DimOpacity) > 0.001
                || System.Math.Abs(Atmosphere.SeedIntensity - Atmosphere.CurrentIntensity) > 0.001
                || settings.AmbientEffect != Atmosphere.CurrentEffect
                || paperHex != settings.DraftFocusColumnBackground)
            {
                // When any one value differs, all five are written back together from the window's
                // current state, not just the one that changed.
                settings.DraftFocusMeasure = measure;
                settings.DraftFocusDim = PartSurface.DimOpacity;
                settings.AmbientEffectIntensity = Atmosphere.CurrentIntensity;
                settings.AmbientEffect = Atmosphere.CurrentEffect;
                settings.DraftFocusColumnBackground = paperHex;
                pane.Settings.Apply(settings);
            }
        }

        /// <summary>
        /// Sets up fullscreen or windowed presentation.
        /// </summary>
        private void ApplyPresentation(bool fullscreen)
        {
            // At initialize the redock is not yet wired, so this only affects a redock attached
            // earlier.
            _redock?.SetFullscreenPresentation(fullscreen);
            if (fullscreen)
            {
                EnterFullscreen();
            }
            else
            {
                EnterWindowed();
            }
        }

        private void EnterFullscreen()
        {
            Atmosphere.EnterPresentation(fullscreen: true);
            WindowState = WindowState.FullScreen;
            // Fullscreen sets write mode after showing the mode group; windowed does the reverse,
            // and either way the window opens in write mode.
            SetMode(WriterViewMode.Write);
            PartModeGroup.IsVisible = _pane?.SceneEditor is not null;
        }

        private void EnterWindowed()
        {
            Atmosphere.EnterPresentation(fullscreen: false);
            WindowState = WindowState.Normal;
            PartModeGroup.IsVisible = _pane?.SceneEditor is not null;
            SetMode(WriterViewMode.Write);
        }

        private void InitializeWriterSurface(DraftPaneViewModel pane)
        {
            // The panel surface hosts the controls bar and adopts the writer surface's lifted toolbar.
            PartPanels.UseControlsBar(PartPanelControls);
            PartWriterSurface.Initialize(pane);
            if (PartWriterSurface.LiftedToolbar is { } liftedToolbar)
            {
                PartPanels.AdoptToolbar(liftedToolbar.FormatStrip);
                PartPanels.AdoptDocChrome(liftedToolbar.DocChrome);
            }
            // Panels attach only when the pane has an owning editor; its subject kind is a scene
            // when the pane has a scene and a background note otherwise.
            if (pane.OwningEditor is { } editor)
            {
                PartPanels.Attach(new EditorPanelContext(editor.Panels,
                    pane.SceneOrNull is null ? EditorSubjectKind.BackgroundNote : EditorSubjectKind.Scene)
                {
                    Pane = pane,
                    NoteEditor = editor as BackgroundNoteEditorViewModel,
                    Settings = pane.Settings,
                    WriterService = pane.WriterService,
                    WindowFactory = pane.WindowFactory,
                    References = pane.WriterService.References,
                    Availability = new EditorPanelAvailability(editor is SceneEditorViewModel sceneEditor && sceneEditor.HasReaderFeedback),
                    Windowed = true,
                });
            }
        }

        private void SetMode(WriterViewMode mode)
        {
            // Leaving write mode commits mid-typed prose first, so the plan and read views show
            // the latest text; staying in write mode commits nothing.
            if (_mode == WriterViewMode.Write && mode != WriterViewMode.Write)
            {
                PartWriterSurface.CommitDraft();
            }
            _mode = mode;
            PartModePlanButton.IsChecked = mode == WriterViewMode.Plan;
            PartModeWriteButton.IsChecked = mode == WriterViewMode.Write;
            var writing = mode == WriterViewMode.Write;
            PartWriterSurface.IsVisible = writing;
            PartPanels.ShowToolbar = writing;
            UpdatePlanContentVisibility();
        }

        private void UpdatePlanContentVisibility()
        {
            var plan = _mode == WriterViewMode.Plan;
            var readText = _boundReferenceEditor?.ShowReadView == true;
            // In plan mode exactly one of the plan view and the read view shows, chosen by the
            // editor's ShowReadView; in write mode both are hidden.
            PartPlanView.IsVisible = plan && !readText;
            PartReadHost.IsVisible = plan && readText;
        }

        private void StepIdentity(int direction)
        {
            if (_pane?.SceneOrNull is not null)
            {
                StepScene(direction);
            }
            else
            {
                StepNote(direction);
            }
        }

        private bool CanStepIdentity(int direction)
        {
            var sceneMode = _pane?.SceneOrNull is not null;
            var count = sceneMode ? _scenes.Count : _notes.Count;
            if (count == 0)
            {
                return false;
            }
            var index = sceneMode ? CurrentSceneIndex() : CurrentNoteIndex();
            if (index < 0)
            {
                return false;
            }
            // Stepping stops at either end of the list rather than wrapping; for example index 0
            // with direction -1 gives target -1 and is refused.
            var target = index + direction;
            return target >= 0 && target < count;
        }

        private void NotifyIdentityStepAvailability()
        {
            (PartTitleBar.PreviousCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            (PartTitleBar.NextCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        }

        private void OnTitleBarSwitchRequested(object? sender, EntitySwitchRequestedEventArgs e)
        {
            switch (e.Entity)
            {
                case FocusSceneChoice scene:
                    SwitchToScene(scene.SceneId);
                    break;
                case BackgroundNoteReferenceChoice note:
                    SwitchToBackgroundNote(note.NoteId);
                    break;
            }
        }

        private void RefreshNotes()
        {
            // A scene window keeps an empty note list, so CanStepIdentity and StepNote see zero
            // notes and prev/next stay disabled.
            if (_pane?.SceneOrNull is not null || _pane is null)
            {
                _notes = System.Array.Empty<BackgroundNoteReferenceChoice>();
                return;
            }
            _notes = _writerService?.BackgroundNotes?.Choices()
                ?? System.Array.Empty<BackgroundNoteReferenceChoice>();
            PartTitleBar.ItemsSource = _notes.Count > 0 ? _notes : null;
            PartTitleBar.SwitcherPlaceholder = "Switch note…";
            PartTitleBar.ShowNavigation = _notes.Count > 0;
            NotifyIdentityStepAvailability();
        }

        private void SwitchToBackgroundNote(System.Guid noteId)
        {
            // Only a note-bound pane may switch notes; a scene pane or a missing writer service
            // ends the call.
            if (_pane is not { SceneOrNull: null } || _writerService is not { } writerService)
            {
                return;
            }
            var editor = writerService.BackgroundNotes?.OpenForEditing(noteId);
            if (editor is null)
            {
                return;
            }
            // If another window already holds the target note, that window is activated and this
            // one keeps its current note.
            if (writerService.TryActivateExisting(noteId))
            {
                return; // another window already has this note: it takes the focus
            }
            // Re-picking the current note is a no-op, checked after the other-window test so an
            // already-open note elsewhere still gets activated.
            if (_pane.EntityId == noteId)
            {
                return;
            }
            // Commit before replacing the pane, since the surface is about to rebuild over the new
            // note's draft.
            PartWriterSurface.CommitDraft();
            var oldId = _pane.EntityId;
            // The old pane's settings handler stays subscribed and unsubscribing in OnClosed uses
            // whichever pane is current at close.
            _pane = editor.Draft;
            InitializeWriterSurface(_pane);
            RebindReferenceModes(_pane);
            writerService.NotifyBackgroundNoteChanged(this, oldId, noteId);
            RefreshNotes();
            if (_mode == WriterViewMode.Write)
            {
                // Focus is posted at background priority so it runs after the rebuilt surface has
                // been laid out.
                Dispatcher.UIThread.Post(PartWriterSurface.FocusProse, DispatcherPriority.Background);
            }
        }

        /// <summary>prev/next among this draft's scenes' list.</summary>
        private void StepScene(int direction)
        {
            if (_scenes.Count == 0)
            {
                return;
            }
            var index = CurrentSceneIndex();
            if (index < 0)
            {
                return; // no scene bound: nothing to step from
            }
            var target = index + direction;
            if (target < 0 || target >= _scenes.Count)
            {
                return;
            }
            SwitchToScene(_scenes[target].SceneId);
        }

        private void StepNote(int direction)
        {
            var current = CurrentNoteIndex();
            // With no current note the index is -1, so every direction is rejected by the current
            // < 0 test.
            var target = current + direction;
            if (current < 0 || target < 0 || target >= _notes.Count)
            {
                return;
            }
            SwitchToBackgroundNote(_notes[target].NoteId);
        }

        private int CurrentNoteIndex()
        {
            if (_pane?.SceneOrNull is not null)
            {
                return -1;
            }
            for (var index = 0; index < _notes.Count; index++)
            {
                if (_notes[index].NoteId == _pane?.EntityId)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>The bound scene's index in <see cref="_scenes"/> (by id), or -1 if scene-less.</summary>
        private int CurrentSceneIndex()
        {
            // -1 also covers a scene that the timeline filter removed from the list, which
            // disables prev/next while that scene is open.
            if (_pane?.SceneOrNull is not { } scene || _scenes.Count == 0)
            {
                return -1;
            }
            for (var index = 0; index < _scenes.Count; index++)
            {
                if (_scenes[index].SceneId == scene.Id)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Switches this window's draft to another scene via the host (<see cref="AttachSceneSwitch"/>),
        /// rebinding in place: the surface rebuilds over the new pane and the host is notified.
        /// Without the attachment the call does nothing.
        /// </summary>
        private void SwitchToScene(SceneId sceneId)
        {
            // A same-scene request, a scene-less pane or no attached switch service ends the call
            // before anything is committed.
            if (_switchService is null || _pane?.SceneOrNull is not { } oldScene || oldScene.Id == sceneId)
            {
                return;
            }
            // The scene id's underlying value is the key the writer service uses to find another
            // window already editing it.
            if (_writerService?.TryActivateExisting(sceneId.Value) == true)
            {
                return; // another shell window already edits this scene: it takes the focus
            }
            PartWriterSurface.CommitDraft();
            // The switch service moves the shared session onto the target and returns its draft pane.
            var pane = _switchService.SwitchTo(sceneId);
            // If the switch service returns no pane or a scene-less one, the window stays on its
            // old pane; the draft has already been committed.
            if (pane?.Scene is null)
            {
                return;
            }
            var oldId = oldScene.Id;
            _pane = pane;
            InitializeWriterSurface(_pane);
            RebindReferenceModes(_pane);
            _writerService?.NotifySceneChanged(this, oldId, sceneId);
            NotifyIdentityStepAvailability();
            if (_mode == WriterViewMode.Write)
            {
                Dispatcher.UIThread.Post(PartWriterSurface.FocusProse, DispatcherPriority.Background);
            }
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape returns early in both states, so it never reaches the undo/redo gestures
            // below.
            if (e.Key == Key.Escape)
            {
                // Esc leaves a fullscreen writer; windowed, it is left to the focused control.
                if (WindowState == WindowState.FullScreen)
                {
                    Close();
                    e.Handled = true;
                }
                return;
            }
            // Alt+Left and Alt+Right step scenes even while a text box has focus, because this
            // check runs before the text-input guard below; in a note window StepScene finds no
            // scenes and does nothing, but the key is still marked handled.
            var switchStep = e is { KeyModifiers: KeyModifiers.Alt } ? e.Key switch
            {
                Key.Left => -1,
                Key.Right => 1,
                _ => 0,
            } : 0;
            if (switchStep != 0)
            {
                StepScene(switchStep);
                e.Handled = true;
            }

            // Undo and redo are left to a focused text control so its own text history wins over
            // the editor's command history.
            if (FocusDismissal.IsTextInputFocused(this))
            {
                return;
            }
            var editor = _pane?.OwningEditor;
            if (editor is null)
            {
                return;
            }
            var gestures = _gestures;
            if (gestures is null)
            {
                return;
            }
            if (gestures.Undo.Matches(e))
            {
                editor.UndoCommand.Execute(null);
                e.Handled = true;
            }
            else if (gestures.Redo.Matches(e))
            {
                editor.RedoCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnGestureSettingsChanged(UserSettings settings) => _gestures?.Refresh(settings);

        internal Task ApplyPaperColorPickAsync(
            Func<Action<Avalonia.Media.Color>, Task<Avalonia.Media.Color?>> showPicker)
                => Atmosphere.ApplyPaperColorPickAsync(showPicker);
    }
}
