/*
 * Code-behind for the scene editor view: it shows exactly one of three bodies (writer surface,
 * plan view, rendered view) according to the view model's mode flags, and hosts the shared panel
 * framework over the scene's draft. On bind it subscribes to property changes, syncs the mode
 * toggles, hides every body, prepares the writer surface if write mode is on, attaches the panels
 * and reveals the active body. Later changes to the write-mode, read-view and reader-feedback
 * properties rerun the relevant parts of that sequence. On unbind it unsubscribes, detaches the
 * panels and writer surface, and then detaches the view model.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls.Primitives;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Views;

public partial class SceneEditorView : BoundViewControl<EditorHistoryViewModelBase>
{
    public SceneEditorView()
    {
        InitializeComponent();

        this.PartModePlanButton.Click += (_, _) => this.SetPlanMode();
        this.PartModeWriteButton.Click += (_, _) => this.TrySetWriteMode();
        this.PartPanels.FullscreenRequested += OnFullscreenRequested;
        this.PartPanelControls.ShowFullscreen = true;
    }

    /// <summary>
    /// Null when the DataContext is not a SceneEditorViewModel, so each click handler below returns
    /// early in that case.
    /// </summary>
    public SceneEditorViewModel? ViewModel => this.DataContext as SceneEditorViewModel;

    protected override void OnViewModelBound(EditorHistoryViewModelBase vm)
    {
        // Runs for any bound view model, not only scene editors, and is paired with DetachView at
        // the end of OnViewModelUnbound.
        vm.AttachView();

        if (vm is SceneEditorViewModel editor)
        {
            editor.PropertyChanged += this.OnEditorPropertyChanged;
            SyncModeButtons(editor);
            // Hiding every body first lets ShowActiveBody just turn one on rather than track which
            // body was showing.
            this.HideModeBodies();

            if (editor.ShowWriteMode)
                InitializeWriterSurface(editor);

            AttachPanels(editor);
            ShowActiveBody(editor);
        }
    }

    protected override void OnViewModelUnbound(EditorHistoryViewModelBase vm)
    {
        if (vm is SceneEditorViewModel editor)
            editor.PropertyChanged -= this.OnEditorPropertyChanged;

        this.PartPanels.Detach();
        this.PartWriterSurface.Detach();
        vm.DetachView();
    }

    /// <summary>
    /// Attach the shared panel framework against the scene's draft pane.
    /// </summary>
    private void AttachPanels(SceneEditorViewModel editor)
    {
        DraftPaneViewModel draft = editor.Draft;

        this.PartPanels.UseControlsBar(this.PartPanelControls);
        this.PartPanels.Attach(new EditorPanelContext(editor.Panels, EditorSubjectKind.Scene)
        {
            Pane = draft,
            Settings = draft.Settings,
            WriterService = draft.WriterService,
            WindowFactory = draft.WindowFactory,
            References = draft.WriterService.References,
            Availability = new EditorPanelAvailability(editor.HasReaderFeedback),
            Windowed = false
        });
    }

    private void InitializeWriterSurface(SceneEditorViewModel editor)
    {
        this.PartWriterSurface.Initialize(editor.Draft);
        // The pattern matches only when the surface exposes a lifted toolbar; both parts are then
        // handed to the panel host before the panels are attached.
        if (this.PartWriterSurface.LiftedToolbar is var (toolbar, docChrome))
        {
            this.PartPanels.AdoptToolbar(toolbar);
            this.PartPanels.AdoptDocChrome(docChrome);
        }

        AttachPanels(editor);
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SceneEditorViewModel editor)
            return;

        if (e.PropertyName == nameof(SceneEditorViewModel.ShowWriteMode))
        {
            SyncModeButtons(editor);
            if (editor.ShowWriteMode)
            {
                // Bodies are hidden before initialization so the writer surface is not visible
                // while it is being set up.
                this.HideModeBodies();
                InitializeWriterSurface(editor);
            }
            else
            {
                // Committing before hiding flushes text typed in the surface into the draft, so
                // leaving write mode keeps it.
                this.PartWriterSurface.CommitDraft();
                this.HideModeBodies();
            }

            ShowActiveBody(editor);
            return;
        }

        // Only the panel availability is refreshed here; the body is unchanged.
        if (e.PropertyName == nameof(SceneEditorViewModel.HasReaderFeedback))
            this.PartPanels.RefreshAvailability(new EditorPanelAvailability(editor.HasReaderFeedback));

        if (e.PropertyName == nameof(SceneEditorViewModel.ShowReadView))
        {
            this.HideModeBodies();
            ShowActiveBody(editor);
        }
    }

    private void HideModeBodies()
    {
        this.PartWriterSurface.IsVisible = false;
        this.PartPlanView.IsVisible = false;
        this.PartRenderedView.IsVisible = false;
    }

    private void ShowActiveBody(SceneEditorViewModel editor)
    {
        // The chrome toolbar belongs to the writing surface; anywhere else it has nothing to drive.
        this.PartPanels.ShowToolbar = editor.ShowWriteMode;

        // Write mode takes precedence over the read view, and the plan view is the fallback. For
        // example, ShowWriteMode false with ShowReadView true shows the rendered view.
        if (editor.ShowWriteMode)
        {
            this.PartWriterSurface.IsVisible = true;
            return;
        }

        if (editor.ShowReadView)
        {
            this.PartRenderedView.IsVisible = true;
            return;
        }

        this.PartPlanView.IsVisible = true;
    }

    private void SyncModeButtons(SceneEditorViewModel editor)
    {
        // The two toggles mirror the single ShowWriteMode flag, so exactly one of them is checked.
        this.PartModePlanButton.IsChecked = !editor.ShowWriteMode;
        this.PartModeWriteButton.IsChecked = editor.ShowWriteMode;
    }

    private void SetPlanMode()
    {
        SceneEditorViewModel? editor = this.ViewModel;
        if (editor is null)
            return;

        editor.ShowWriteMode = false;
        // A direct resync keeps the toggle state matching the flag, even when the assignment above
        // triggers no mode handler.
        SyncModeButtons(editor);
    }

    private void TrySetWriteMode()
    {
        SceneEditorViewModel? editor = this.ViewModel;
        if (editor is null)
            return;

        // An existing writer for this scene's id is activated first. If that succeeds, the editor
        // stays in its current mode and only the toggles are resynced, which undoes the clicked
        // check state.
        if (!editor.ShowWriteMode)
        {
            if (editor.WriterService.TryActivateExisting(editor.Draft.Scene.Id.Value))
            {
                SyncModeButtons(editor);
                return;
            }
        }

        editor.ShowWriteMode = true;
        SyncModeButtons(editor);
    }

    private void OnFullscreenRequested(object? sender, EventArgs e)
        => OpenElsewhere();

    /// <summary>
    /// 'Open elsewhere': opens the scene's draft in the separate writer workspace.
    /// Commits any unflushed draft text first, so the workspace opens on current text.
    /// </summary>
    private void OpenElsewhere()
    {
        SceneEditorViewModel? editor = this.ViewModel;
        if (editor is null)
            return;

        // The surface's text is committed only in write mode, the only time the surface is
        // initialized and shown.
        if (editor.ShowWriteMode)
            this.PartWriterSurface.CommitDraft();

        editor.WriterService.OpenWriter(editor.Draft, this, fullscreen: true);
    }
}
