using System;
using Avalonia.Controls;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Text.Editor;

namespace Elvoro.AvaloniaUI.Text.Rendering;

/// Renders document content.
public class TextRenderer : Decorator
{
    /// <summary>
    /// Every DataContext change goes through AttachViewModel, and a context that is not a
    /// ProseEditorViewModel detaches the current one.
    /// </summary>
    public TextRenderer()
        => DataContextChanged += (_, _) => AttachViewModel(DataContext as ProseEditorViewModel);

    protected ProseEditorViewModel? ViewModel { get; private set; }

    private void AttachViewModel(ProseEditorViewModel? viewModel)
    {
        // Resetting the same view model must not fire a detach and re-attach pair.
        if (ReferenceEquals(viewModel, ViewModel))
        {
            return;
        }

        // The old model is detached before ViewModel is replaced, so overrides still see the
        // outgoing instance in their hook.
        if (ViewModel is not null)
        {
            OnViewModelDetaching(ViewModel);
        }

        ViewModel = viewModel;

        if (ViewModel is not null)
        {
            OnViewModelAttached(ViewModel);
        }
    }

    /// <summary>
    /// Hooks for subclasses to subscribe and unsubscribe; the attach and detach calls always come
    /// in pairs for one instance.
    /// </summary>
    protected virtual void OnViewModelAttached(ProseEditorViewModel viewModel) { }
    protected virtual void OnViewModelDetaching(ProseEditorViewModel viewModel) { }

    /// Ask the hosting editor to navigate to a tag reference by id.
    protected void RaiseTagNavigation(Guid tagId)
        => EditorNavigation.RaiseTag(this, tagId);

    /// Ask the hosting editor to navigate to an annotation by id.
    protected void RaiseNoteNavigation(Guid noteId)
        => EditorNavigation.RaiseNote(this, noteId);
}
