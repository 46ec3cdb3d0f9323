/*
 * Manages the one docked scene editor in the analytics area: it opens scenes by id, keeps
 * back/forward history and keeps the editor in step with domain mutations. Scene ids are resolved
 * against the library, the recycle bin and the undo history, and editors come from the
 * LibraryViewModel. Assigning Editor drives the rest. The changing hook captures view state and
 * raises EditorClosing, and the changed hook rewires Committed, docks or undocks the slot,
 * registers with the scene-switch service and raises Changed. A mutation subscription refreshes
 * the editor, or dismisses it when its scene no longer resolves, until Dispose ends it.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.Views.Floating;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit
{
    public sealed partial class SceneEditSession : ObservableObject, IDisposable, ISceneEditSession, IFocusSceneSwitchHost
    {
        /// <summary>
        /// Invoked when the current editor raises Committed; the handler is moved between editors
        /// in OnEditorChanged, so only the docked editor forwards commits.
        /// </summary>
        private readonly Action _onCommitted;
        private readonly IMutationEvents _mutationEvents;
        private readonly TagPeekSession _peek;
        private readonly ProjectManager _project;
        private readonly LibraryViewModel _library;
        private readonly IDisposable _mutationSubscription;

        /// <summary>
        /// IsOpen is derived from Editor, so it is notified with it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen))]
        private SceneEditorViewModel? _editor;

        /// <summary>
        /// Optional; when set, the session becomes its active host each time a non-null editor is
        /// shown.
        /// </summary>
        internal ISceneSwitchService? SceneSwitch { get; set; }

        SceneFolder IFocusSceneSwitchHost.StoryScenePosition =>
            _project.LibraryManager.StoryScenePosition;

        SceneFolder IFocusSceneSwitchHost.OffScreenScenePosition =>
            _project.LibraryManager.OffScreenScenePosition;

        SceneFolder IFocusSceneSwitchHost.PotentialScenePosition =>
            _project.LibraryManager.PotentialScenePosition;

        /// <summary>
        /// Open leaves the previous editor in place when the id cannot be resolved, so the id check
        /// returns null rather than another scene's draft.
        /// </summary>
        DraftPaneViewModel? IFocusSceneSwitchHost.SwitchToScene(SceneId sceneId)
        {
            Open(sceneId);
            var editor = Editor;
            if (editor is null || !new SceneId(editor.Id).Equals(sceneId))
                return null;
            return editor.Draft;
        }

        public SceneNavHistory History { get; } = new();
        public ViewStateBag ViewState { get; } = new();
        public ReadSurfaceScrollState ScrollState { get; } = new();

        public SceneEditSession(ProjectManager project, LibraryViewModel library, TagPeekSession peek,
            Action onCommitted, DockedEditorSlot slot,
            IMutationEvents mutationEvents)
        {
            ArgumentNullException.ThrowIfNull(project);
            ArgumentNullException.ThrowIfNull(library);
            ArgumentNullException.ThrowIfNull(peek);
            ArgumentNullException.ThrowIfNull(onCommitted);
            _project = project;
            _library = library;
            _peek = peek;
            _onCommitted = onCommitted;
            Slot = slot ?? throw new ArgumentNullException(nameof(slot));
            _mutationEvents = mutationEvents
                ?? throw new ArgumentNullException(nameof(mutationEvents));

            // Back and forward skip entries whose scene no longer resolves, and they set Editor
            // through ShowDocked, not Open, because Open would push again and drop the forward
            // entries.
            GoBackCommand = new RelayCommand(
                () =>
                {
                    if (History.MoveBack(SceneExists) is { } back)
                        ShowDocked(back);
                },
                () => History.CanGoBack);
            GoForwardCommand = new RelayCommand(
                () =>
                {
                    if (History.MoveForward(SceneExists) is { } forward)
                        ShowDocked(forward);
                },
                () => History.CanGoForward);
            // Both commands' CanExecute reads History, so they are re-queried whenever it moves.
            History.Changed += () =>
            {
                GoBackCommand.NotifyCanExecuteChanged();
                GoForwardCommand.NotifyCanExecuteChanged();
            };

            // Any mutation that matches these kinds and aspects runs OnAfterMutation, which
            // refreshes or closes the open editor.
            var interest = new MutationInterest(
                EntityKinds.Scene | EntityKinds.Trait | EntityKinds.Tag
                | EntityKinds.Map
                | EntityKinds.BackgroundNote | EntityKinds.Annotation,
                ChangeAspects.Lifecycle | ChangeAspects.Metadata |
                ChangeAspects.Content | ChangeAspects.Structure |
                ChangeAspects.Ordering | ChangeAspects.DraftText
                | ChangeAspects.Association | ChangeAspects.Layout);

            _mutationSubscription = _mutationEvents.Subscribe(interest, _ => OnAfterMutation());
        }

        public RelayCommand GoBackCommand { get; }
        public RelayCommand GoForwardCommand { get; }

        /// <summary>
        /// A scene counts as existing if it resolves in the library, the recycle bin or the undo
        /// history passed to the resolver.
        /// </summary>
        public bool SceneExists(SceneId sceneId) => ResolveSceneData(sceneId) is not null;

        private SceneData? ResolveSceneData(SceneId sceneId)
            => TriHomeSceneResolver.FindIncludingBins(
                sceneId, _project.LibraryManager, _project.LibraryRecycleBin, _project.UndoHistory);

        /// <summary>
        /// The editor is fetched or created by the library; its out flag is discarded.
        /// </summary>
        internal SceneEditorViewModel? ResolveEditor(SceneId sceneId)
            => ResolveSceneData(sceneId) is { } data
                ? _library.GetOrCreateSceneEditor(data, out _)
                : null;

        private void ShowDocked(SceneId sceneId)
        {
            // An id that no longer resolves leaves the current editor showing.
            if (ResolveEditor(sceneId) is { } editor)
                Editor = editor;
        }

        public TagPeekSession Peek => _peek;
        public LibraryViewModel Library => _library;

        public void OpenTagPeek(TagId tagId) => _peek.OpenTagPeekForTag(tagId);
        public void OpenNotePeek(BackgroundNoteId noteId) => _peek.OpenNotePeekForNote(noteId);

        public FloatingTagPeekWindow? OpenTagPeekAsWindow(TagId tagId, Window owner)
        {
            // A tag missing from the registry falls back to the docked peek and returns null
            // instead of opening a window.
            if (!_library.Manager.Registry.Tags.Exists(tagId.Value))
            {
                _peek.OpenTagPeekForTag(tagId);
                return null;
            }

            return _peek.WindowFactory.CreateTagPeekWindow(
                tagId, _library, _peek, owner, null, 0, 0, primary: true);
        }

        public bool IsOpen => Editor is not null;

        public SceneId CurrentSceneId => Editor is { } editor ? new SceneId(editor.Id) : SceneId.None;

        public DockedEditorSlot Slot { get; }

        public event Action? Changed;
        public event Action<object>? PresenterAttached;
        public event Action<object>? PresenterDetached;
        public event Action<SceneId>? EditorClosing;
        public event Action<SceneId>? OpenInLibraryRequested;

        /// <summary>Open or switch the docked editor to a scene. No-op if already on that scene.
        /// The previous scene's <see cref="EditorClosing"/> fires before the new editor becomes
        /// active, so callers can capture per-scene view state.</summary>
        public void Open(SceneId sceneId)
        {
            // Reopening the current scene pushes no history and raises no events.
            if (Editor is not null && new SceneId(Editor.Id) == sceneId)
                return;

            // Unresolvable ids are ignored before history is touched.
            var sceneData = ResolveSceneData(sceneId);
            if (sceneData is null)
                return;

            // Push discards forward entries, so opening a new scene after going back drops them.
            History.Push(sceneId);
            Editor = _library.GetOrCreateSceneEditor(sceneData, out _);
        }

        /// <summary>Close the docked editor.</summary>
        public void Dismiss() => Editor = null;

        /// <summary>
        /// Raised only while an editor is open, carrying that editor's scene id.
        /// </summary>
        public void RequestOpenInLibrary()
        {
            if (Editor is { } editor)
                OpenInLibraryRequested?.Invoke(new SceneId(editor.Id));
        }

        public void NotifyPresenterAttached(object presenter) => PresenterAttached?.Invoke(presenter);

        public void NotifyPresenterDetached(object presenter) => PresenterDetached?.Invoke(presenter);

        public void Dispose()
        {
            // Ends the mutation subscription so OnAfterMutation stops running.
            _mutationSubscription.Dispose();
        }

        private void OnEditorCommitted() => _onCommitted();

        private void OnAfterMutation()
        {
            // Without an open editor there is nothing to refresh.
            if (Editor?.Id is not { } id)
                return;

            var sceneId = new SceneId(id);
            // When the scene no longer resolves anywhere, its stored view state is dropped and the
            // editor is closed. Dismiss still runs the changing hook, which raises EditorClosing.
            if (ResolveSceneData(sceneId) is null)
            {
                ViewState.Clear(sceneId);
                Dismiss();
                return;
            }
            // The scene still exists, so the editor reloads its contents from the domain.
            Editor.RefreshFromDomain();
        }

        /// <summary>
        /// Runs before the field changes, so EditorClosing handlers and the view-state capture
        /// still see the outgoing editor. Reassigning the same instance captures nothing.
        /// </summary>
        partial void OnEditorChanging(SceneEditorViewModel? oldValue, SceneEditorViewModel? newValue)
        {
            if (oldValue is not null && !ReferenceEquals(oldValue, newValue))
            {
                _library.ViewStateStore.Capture(oldValue);
                EditorClosing?.Invoke(new SceneId(oldValue.Id));
            }
        }

        partial void OnEditorChanged(SceneEditorViewModel? oldValue, SceneEditorViewModel? newValue)
        {
            // Moving the Committed handler keeps commits from an editor that is no longer shown
            // from reaching _onCommitted.
            if (oldValue is not null)
                oldValue.Committed -= OnEditorCommitted;
            if (newValue is not null)
                newValue.Committed += OnEditorCommitted;

            // The panel docks whenever an editor is set and undocks only on a change to none;
            // switching between two editors leaves it docked.
            if (newValue is not null)
                Slot.Dock(DockedEditorPanel.SceneEditor);
            else if (oldValue is not null)
                Slot.Undock(DockedEditorPanel.SceneEditor);

            if (newValue is not null)
                SceneSwitch?.SetActiveHost(this);

            // Raised last, after the slot and scene-switch host are updated.
            Changed?.Invoke();
        }
    }
}
