/*
 * Shows a background note in a floating window in one of two modes. The first is a read-only
 * reference view with an edit button that hands off to the writer service. The second is an editor
 * view bound to a note editor view model. Each initializer sets the data context, title bar and
 * body, and stores the callback that docking back runs. Docking back commits the editable
 * surface's draft, unhooks editor and settings events, clears held references, then invokes that
 * callback. In editable mode, undo and redo keys are caught on the tunnel route unless a text
 * input has focus.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.Views.Editors;

namespace Elvoro.AvaloniaUI.Writer;

/// <summary>
/// Floating reference surface for a committed background note.
/// Stays bound to the checked-out note so accepted checker edits update it.
/// </summary>
public partial class BackgroundNoteReferenceWindow : Window
{
    private Action? _dockBack;
    private Library.Views.Editors.BackgroundNoteEditorView? _editableSurface;
    private Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel? _editor;
    private BackgroundNoteReferencePresentation? _presentation;
    private Composition.IWriterService? _writerService;
    private ShellShortcutGestures? _gestures;
    private readonly WindowRedock _redock;

    public BackgroundNoteReferenceWindow()
    {
        InitializeComponent();
        // The redock helper is given DockNoteBackIntoWriter as the action it runs when docking
        // back.
        _redock = new WindowRedock(this, DockNoteBackIntoWriter);
        _redock.ShowButton(PartDockButton);

        Focusable = true;
        PositionChanged += (_, _) => FloatingWindowMoveDrag.MarkTick();
        // Tunnel routing lets the window see key presses before the focused child control can
        // handle them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Read-only mode: the presentation is the data context, renaming is turned off, and the edit
    /// button is shown.
    /// </summary>
    internal void Initialize(
        BackgroundNoteReferencePresentation presentation,
        Action dockBack,
        Composition.IWriterService writerService)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        _presentation = presentation;
        _writerService = writerService ?? throw new ArgumentNullException(nameof(writerService));

        DataContext = presentation;
        PartTitleBar.Title = presentation.Title;
        Title = presentation.Title;
        PartTitleBar.CanRename = false;
        PartTitleBar.ApplyRenameCommand = null;

        PartEditButton.IsVisible = true;
        PartBody.Child = new BackgroundNoteReferenceView { DataContext = presentation };

        _dockBack = dockBack ?? throw new ArgumentNullException(nameof(dockBack));
    }

    internal void InitializeEditable(
        Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel editor,
        BackgroundNoteReferencePresentation presentation,
        Action dockBack)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(presentation);
        _editor = editor;
        _presentation = presentation;

        PartEditButton.IsVisible = false;
        DataContext = editor;
        PartTitleBar.CanRename = editor.CanRenameSubject;
        PartTitleBar.ApplyRenameCommand = editor.ApplyTitleCommand;
        // The two-way binding keeps the title bar's rename draft and the editor's TitleDraft in
        // step in both directions.
        PartTitleBar.Bind(EditorTitleBar.RenameDraftProperty, new Avalonia.Data.Binding("TitleDraft") { Source = editor, Mode = Avalonia.Data.BindingMode.TwoWay });
        PartTitleBar.Title = editor.DisplayTitle;
        Title = editor.DisplayTitle;
        // This handler and the settings handler below are removed in DockNoteBackIntoWriter.
        editor.PropertyChanged += OnEditorPropertyChanged;

        UpdateEditableBody();
        // Gestures come from the settings current at this moment and are refreshed whenever the
        // settings raise Changed.
        _gestures = new ShellShortcutGestures(editor.Draft.Settings.Current);
        editor.Draft.Settings.Changed += OnGestureSettingsChanged;

        _dockBack = dockBack ?? throw new ArgumentNullException(nameof(dockBack));
    }

    private void OnEditorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only DisplayTitle changes are mirrored; all other property changes are ignored.
        if (e.PropertyName != nameof(Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel.DisplayTitle))
            return;

        if (_editor is not { } editor)
            return;

        PartTitleBar.Title = editor.DisplayTitle;
        Title = editor.DisplayTitle;
    }

    private void OnGestureSettingsChanged(UserSettings settings)
    {
        _gestures?.Refresh(settings);
    }

    private void UpdateEditableBody()
    {
        if (_editor is not { } editor)
            return;

        // A new editor view is built on each call and kept in _editableSurface so docking back can
        // commit its draft.
        var editorView = new Library.Views.Editors.BackgroundNoteEditorView();
        editorView.PrepareForWindowHost();
        editorView.DataContext = editor;
        _editableSurface = editorView;
        PartBody.Child = editorView;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While a text input has focus, undo and redo keys are left to that input.
        if (FocusDismissal.IsTextInputFocused(this))
            return;

        if (_editor is not { } editor)
            return;

        var gestures = _gestures;
        if (gestures is null)
            return;

        // Undo is checked first, so if one key matches both gestures, only undo runs.
        if (gestures.Undo.Matches(e))
        {
            editor.UndoCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (gestures.Redo.Matches(e))
        {
            editor.RedoCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void DockNoteBackIntoWriter()
    {
        // The callback is captured and cleared first, so a second call, such as a close after
        // docking, does not invoke it again.
        var dock = _dockBack;
        _dockBack = null;

        if (_editableSurface is { } surface)
        {
            // The draft is committed before the view is detached, so pending edits reach the
            // editor.
            surface.CommitDraft();
            PartBody.Child = null;
            _editableSurface = null;
        }

        if (_editor is not null)
        {
            _editor.Draft.Settings.Changed -= OnGestureSettingsChanged;
            _editor.PropertyChanged -= OnEditorPropertyChanged;
            _editor = null;
        }

        _presentation = null;
        _writerService = null;
        dock?.Invoke();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing goes through the redock helper before it is disposed and the data context is
        // cleared.
        _redock.DockBack();
        _redock.Dispose();
        DataContext = null;
        base.OnClosed(e);
    }

    private void OnEditRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_presentation is not { } presentation)
            return;

        // The window closes only when the writer service reports that it activated an existing
        // item for this note's id. If the service is null or reports false, the window stays open.
        if (_writerService?.TryActivateExisting(presentation.Id) == true)
            Close();
    }
}
