using System;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.Views.Docking;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Writer;

namespace Elvoro.AvaloniaUI.Analytics.Views.TagPeek;

/// <summary>
/// The "peek" panel — a floating panel that shows a <see cref="TagPeekSession"/> inside a
/// <see cref="PeekShellControl"/>: the open tag peek is rendered by <see cref="PreviewContent"/>
/// and the open background note by <see cref="NoteContent"/>. The header offers back / forward
/// navigation, close, tear-off and "Open in Library"; grips on both sides resize the panel.
/// </summary>
public partial class TagPeekPanel : BoundViewControl<TagPeekSession>
{
    private IStoryLinkNavigator? _navigator;
    private Library.ViewModels.Editing.Tag.TagEditorViewModel? _attachedTagEditor;

    public TagPeekPanel()
    {
        InitializeComponent();

        // Starting and minimum width of the peek panel.
        PanelRoot.MinWidth = 260;
        PanelRoot.Width = 286;

        // The shell's requests are re-raised with this panel as the sender, so the host sees the
        // panel and not its inner shell.
        Shell.CloseRequested += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        Shell.OpenInLibraryRequested += (_, _) => OpenInLibraryRequested?.Invoke(this, EventArgs.Empty);
        Shell.TearOffRequested += (_, e) => UndockRequested?.Invoke(this, e);
        // Both grips resize the same root; the left one grows the width toward the left edge.
        PanelResizeGrip.Attach(ResizeGrip, PanelRoot, this, 260, 900);
        PanelResizeGrip.Attach(ResizeGripLeft, PanelRoot, this, 260, 900, fromLeftEdge: true);

        // Route tag/note link clicks inside the panel through the CURRENT Navigator.
        // Read the live Navigator each time so re-pointing the host works.
        StoryLinkNavigationInterceptor.Attach(this, () => Navigator);

        // Keep presses inside the open panel from reaching the window behind it.
        PeekInputContainment.Attach(this);
    }

    protected override void OnViewModelBound(TagPeekSession vm)
    {
        vm.PropertyChanged += OnSessionPropertyChanged;
        AttachTagEditor(vm.OpenTagPeek);
        NoteContent.Show(vm.OpenNotePeek);
    }

    // Attaches the editor's view when a new tag editor is shown and detaches the previous one.
    private void AttachTagEditor(Library.ViewModels.Editing.Tag.TagEditorViewModel? editor)
    {
        // Rebinding the same editor must not detach and reattach it, which would refill its
        // derived panels for nothing.
        if (ReferenceEquals(_attachedTagEditor, editor))
        {
            return;
        }

        // Only one editor stays attached at a time; the previous one is detached before the field
        // moves to the new one.
        _attachedTagEditor?.DetachView();
        _attachedTagEditor = editor;
        // A null editor leaves the panel with nothing attached, which is how unbinding clears it.
        if (editor is null)
        {
            return;
        }

        // Attach FIRST, then populate the derived panels.
        editor.AttachView();
        // The derived panels are filled only after the view is attached, so they are populated
        // against an attached view.
        editor.FillDerivedPanels();
    }

    protected override void OnViewModelUnbound(TagPeekSession vm)
    {
        vm.PropertyChanged -= OnSessionPropertyChanged;
        // Passing null detaches the current editor, so an unbound session keeps no editor attached
        // to this panel.
        AttachTagEditor(null);
        NoteContent.Show(null);
    }

    private void OnSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a session sender is handled, because the new editor or note is read back from it.
        if (sender is not TagPeekSession session)
        {
            return;
        }

        // Each property may hold a NEW editor instance — re-attach when it changes.
        if (e.PropertyName == nameof(TagPeekSession.OpenTagPeek))
        {
            AttachTagEditor(session.OpenTagPeek);
        }

        if (e.PropertyName == nameof(TagPeekSession.OpenNotePeek))
        {
            NoteContent.Show(session.OpenNotePeek);
        }
    }

    /// <summary>
    /// The navigator that link clicks and the header's back / forward buttons drive.
    /// <c>null</c> while nothing is bound.
    /// </summary>
    /// <remarks>
    /// The setter re-points the reading <see cref="TagPreviewContentView"/> at the session's
    /// shared scroll state when the navigator is a <see cref="TagPeekSession"/>.
    /// </remarks>
    public IStoryLinkNavigator? Navigator
    {
        get => _navigator;
        set
        {
            _navigator = value;
            // Any navigator that is not a session clears the shared scroll state instead of
            // keeping the previous session's.
            PreviewContent.ScrollState = (value as TagPeekSession)?.ScrollState;
            // The header arrows stay disabled while no navigator is set.
            Shell.BackCommand = value?.GoBackCommand;
            Shell.ForwardCommand = value?.GoForwardCommand;
        }
    }

    /// <summary>The dock slot this panel is hosted in — passed through to the shell.</summary>
    public DockedEditorSlot Slot
    {
        get => Shell.Slot;
        set => Shell.Slot = value;
    }

    /// <summary>Raised when the shell asks to close the peek panel.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised when the shell asks to tear the panel off.</summary>
    public event EventHandler<PanelUndockRequestedEventArgs>? UndockRequested;

    /// <summary>
    /// "Open in Library" (the header button): the host shows this peek's tag in the Library.
    /// </summary>
    public event EventHandler? OpenInLibraryRequested;
}
