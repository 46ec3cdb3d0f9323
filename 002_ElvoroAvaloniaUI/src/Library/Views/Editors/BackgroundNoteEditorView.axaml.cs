/*
 * Binds a background note's editor view model to a text surface and a per-pane side panel surface,
 * and shows a placeholder instead of the editor while the note is open elsewhere. Binding attaches
 * the view, listens for property changes, sets up the writer surface only when this view should
 * show the editor, then attaches panels and applies visibility. Unbinding reverses these steps,
 * committing the draft first when this view holds it. A window-host flag keeps the editor visible
 * regardless of IsOpenElsewhere and hides the fullscreen button.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Persistence;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

/// <summary>
/// Standard view for a background note: the manuscript editor with a title header and the
/// side panels of the per-pane panel surface.
/// </summary>
public partial class BackgroundNoteEditorView : BoundViewControl<BackgroundNoteEditorViewModel>
{
    /// <summary>
    /// Set only by PrepareForWindowHost. When true, the editor stays visible even if the note is
    /// open elsewhere, and IsOpenElsewhere changes are ignored.
    /// </summary>
    private bool _isWindowHost;

    public BackgroundNoteEditorView()
    {
        InitializeComponent();

        // Wire the per-pane side surface to its controls bar, which offers fullscreen.
        PartPanels.UseControlsBar(PartPanelControls);
        PartPanels.FullscreenRequested += OnFullscreenRequested;
        PartPanelControls.ShowFullscreen = true;
    }

    protected override void OnViewModelBound(BackgroundNoteEditorViewModel vm)
    {
        vm.AttachView();
        vm.PropertyChanged += OnEditorPropertyChanged;
        // Skipped when another host has the note open, unless this view is the host window. In
        // that case the placeholder is shown instead.
        if (!vm.IsOpenElsewhere || _isWindowHost)
            InitializeWriterSurface(vm);
        AttachPanels(vm);
        ApplyDetachedLibraryState(vm);
    }

    protected override void OnViewModelUnbound(BackgroundNoteEditorViewModel vm)
    {
        vm.PropertyChanged -= OnEditorPropertyChanged;
        // Commits only while this view holds the live draft. When the note is open elsewhere, the
        // draft is not committed from here.
        if (!vm.IsOpenElsewhere)
            PartWriterSurface.CommitDraft();
        PartPanels.Detach();
        PartWriterSurface.Detach();
        vm.DetachView();
    }

    /// <summary>Hosts this note's side panels with a background-note panel context built from
    /// the note's draft pane.</summary>
    private void AttachPanels(BackgroundNoteEditorViewModel vm)
    {
        DraftPaneViewModel pane = vm.Draft;
        PartPanels.Attach(new EditorPanelContext(vm.Panels, EditorSubjectKind.BackgroundNote)
        {
            Pane = pane,
            NoteEditor = vm,
            Settings = pane.Settings,
            WriterService = pane.WriterService,
            WindowFactory = pane.WindowFactory,
            References = pane.WriterService.References,
            Windowed = false,
        });
    }

    /// <summary>Initializes the text surface for the note's draft; its lifted toolbar and
    /// document chrome move into the per-pane panel surface.</summary>
    private void InitializeWriterSurface(BackgroundNoteEditorViewModel vm)
    {
        PartWriterSurface.Initialize(vm.Draft);
        // Only when the surface lifts a toolbar pair do its text toolbar and document chrome move
        // into the panels.
        if (PartWriterSurface.LiftedToolbar is var (text, chrome))
        {
            PartPanels.AdoptToolbar(text);
            PartPanels.AdoptDocChrome(chrome);
        }
    }

    private void OnEditorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not BackgroundNoteEditorViewModel vm) return;

        // A window host never reacts here. Otherwise, moving elsewhere commits the draft before
        // hiding it, and coming back reinitializes the surface.
        if (e.PropertyName == nameof(BackgroundNoteEditorViewModel.IsOpenElsewhere) && !_isWindowHost)
        {
            if (vm.IsOpenElsewhere)
                PartWriterSurface.CommitDraft();
            else
                InitializeWriterSurface(vm);

            ApplyDetachedLibraryState(vm);
        }
    }

    private void OnFullscreenRequested(object? sender, System.EventArgs e)
    {
        BackgroundNoteEditorViewModel? vm = Vm;
        if (vm is null) return;

        if (!vm.IsOpenElsewhere)
            PartWriterSurface.CommitDraft();

        vm.Draft.WriterService.OpenWriter(vm.Draft, this, fullscreen: true);
    }

    private void ApplyDetachedLibraryState(BackgroundNoteEditorViewModel vm)
    {
        // Example: a library pane with IsOpenElsewhere true and no window host gives showEditor
        // false. The header and surface are then hidden and the placeholder is shown.
        bool showEditor = _isWindowHost || !vm.IsOpenElsewhere;
        PartEditorHeader.IsVisible = showEditor;
        PartWriterSurface.IsVisible = showEditor;
        PartElsewherePlaceholder.IsVisible = !showEditor;
    }

    internal void PrepareForWindowHost()
    {
        _isWindowHost = true;
        PartPanelControls.ShowFullscreen = false;
        BackgroundNoteEditorViewModel? vm = Vm;
        // If no view model is bound yet, OnViewModelBound applies the state later using the flag.
        if (vm is not null)
            ApplyDetachedLibraryState(vm);
    }

    internal void CommitDraft() => PartWriterSurface.CommitDraft();
}
