using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.Views.Docking;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Docking
{
    /// <summary>
    /// View host for the docked scene editor panel: a <see cref="PeekShellControl"/> (clone
    /// toolbar + back/forward) whose body is the shared <see cref="SceneReadView"/>, plus the
    /// drag-to-resize grip — wraps the same <see cref="SceneEditSession"/> peeks use,
    /// and owns the per-panel width seam.
    /// </summary>
    public partial class DockedSceneEditorHost : BoundViewControl<SceneEditSession>
    {
        private const string PanelWidthKey = "DockedSceneEditor.PanelWidth";

        // Persisted width default: the pre-shell reading column width (286).
        private readonly double _defaultPanelWidth;

        public bool TagPeekOpensInline { get; set; } = true;

        /// <summary>
        /// Wiring order matters: InitializeComponent must run first so HostPanel, the grips and
        /// Shell exist before they are sized or subscribed. The width starts at the default until a
        /// scene's stored width is applied on bind.
        /// </summary>
        public DockedSceneEditorHost()
        {
            InitializeComponent();
            _defaultPanelWidth = 286;
            HostPanel.MinWidth = 260;
            HostPanel.Width = _defaultPanelWidth;

            // Drag-to-resize grips — mirror of DockedImagePaneHost (edge side flips per dock).
            PanelResizeGrip.Attach(ResizeGrip, HostPanel, this, 260, 900, true);
            // The same 260–900 range as MinWidth on HostPanel. The bool picks which edge the grip
            // drags from, so only the grip on the docked side is effectively used.
            PanelResizeGrip.Attach(ResizeGripRight, HostPanel, this, 260, 900, false);
            AddHandler(EditorNavigation.NavigationRequestedEvent, OnEditorNavigationRequested);

            PeekInputContainment.Attach(this);

            // Peek shell: × = fold; ↗ = close-and-promote to the Library page;
            // tear-off floats the editor as its own window, inheriting this host's width.
            Shell.CloseRequested += (_, _) => Session?.Dismiss();
            Shell.OpenInLibraryRequested += (_, _) => Session?.RequestOpenInLibrary();
            Shell.TearOffRequested += OnShellTearOffRequested;
        }

        private SceneEditSession? Session => Vm;

        /// <summary>Presenter duty: surfaces that raise chip-peek requests accept them inline.</summary>
        private void OnEditorNavigationRequested(object? sender, EditorNavigationRequestedEventArgs e)
        {
            var session = Session;
            if (session is null) return;

            // A tag request is always marked handled, whether it opens inline or as a window. A
            // note request is only handled when peeks open inline, so otherwise it keeps routing
            // to outer presenters.
            if (e.TagId is { } tagId)
            {
                if (TagPeekOpensInline) session.OpenTagPeek(new TagId(tagId));
                else session.OpenTagPeekAsWindow(new TagId(tagId), TopLevel.GetTopLevel(this) as Window);
                e.Handled = true;
            }
            else if (e.NoteId is { } noteId && TagPeekOpensInline)
            {
                session.OpenNotePeek(new BackgroundNoteId(noteId));
                e.Handled = true;
            }
        }

        // ── BoundViewControl ─────────────────────────────────────────────────

        protected override void OnViewModelBound(SceneEditSession session)
        {
            session.NotifyPresenterAttached(this);
            if (session.IsOpen) ApplyPanelWidthForCurrentScene(session);
            session.EditorClosing += OnSessionEditorClosing;
            session.Changed += OnSessionChanged;
        }

        protected override void OnViewModelUnbound(SceneEditSession session)
        {
            // Persist the width being abandoned under the scene it belonged to.
            if (session.IsOpen)
            {
                // Written before unsubscribing so the width the user dragged to is not lost when a
                // different session is bound. A closed session has no current scene to key it
                // under.
                session.ViewState.Set(session.CurrentSceneId, PanelWidthKey, HostPanel.Width);
            }
            session.EditorClosing -= OnSessionEditorClosing;
            session.Changed -= OnSessionChanged;
            session.NotifyPresenterDetached(this);
        }

        private void OnSessionEditorClosing(SceneId closingSceneId)
        {
            var session = Session;
            if (session is null) return;
            // Keyed by the id passed in rather than CurrentSceneId, so the width lands on the
            // scene that is closing even if the session has already moved on.
            session.ViewState.Set(closingSceneId, PanelWidthKey, HostPanel.Width);
        }

        private void OnSessionChanged()
        {
            var session = Session;
            if (session is not null && session.IsOpen)
            {
                ApplyPanelWidthForCurrentScene(session);
            }
        }

        private void ApplyPanelWidthForCurrentScene(SceneEditSession session)
        {
            // A scene with no stored width falls back to 286, so a scene opened for the first time
            // never inherits the previous scene's dragged width.
            HostPanel.Width = session.ViewState.TryGet(session.CurrentSceneId, PanelWidthKey, out double stored)
                ? stored
                : _defaultPanelWidth;
        }

        // ── Tear-off: float the editor as its own window ──────────────────────

        private void OnShellTearOffRequested(object? sender, PanelUndockRequestedEventArgs e)
        {
            var editorVm = Session?.Editor;
            if (editorVm is null) return;

            var owner = TopLevel.GetTopLevel(this) as Window;
            // Bounds are captured before the window opens and the peek is dismissed, so the
            // floating window inherits this host's size. A drag-supplied screen position overrides
            // the captured one.
            var (position, width, height) = PanelUndock.CaptureBounds(this, owner);

            // Handed to the writer service's pane path (the same one Library's editor pop-out uses).
            var window = editorVm.WriterService.OpenWriter(
                editorVm.Draft,
                this,
                false,
                e.ScreenPosition ?? position,
                width,
                height);

            // Hand the live mouse drag to the new window.
            if (e.DragPointer is { } dragPointer)
            {
                // Runs before Dismiss, so the pointer still belongs to this live visual when the
                // move is handed over.
                PanelUndock.TryBeginMoveDrag(window, dragPointer);
            }

            // Fold the peek: the editor now lives in its own window.
            Session?.Dismiss();
        }
    }
}
