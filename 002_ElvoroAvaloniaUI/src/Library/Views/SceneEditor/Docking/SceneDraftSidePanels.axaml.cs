/*
 * Listens to the draft pane bound as DataContext and, when it asks for a comment, scrolls the
 * comments list to that comment's row once layout has run.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Docking;

/// <summary>Draft-panel right column: the comments list, scrolled to a requested comment.</summary>
public partial class SceneDraftSidePanels : UserControl
{
    /// <summary>
    /// Pane whose SelectCommentRequested event this view is attached to; null while DataContext is
    /// null or another type.
    /// </summary>
    private DraftPaneViewModel? _pane;

    public SceneDraftSidePanels()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detach from the previous pane first so it stops driving this view.
        if (_pane is not null) _pane.SelectCommentRequested -= OnSelectCommentRequested;
        _pane = DataContext as DraftPaneViewModel;
        if (_pane is not null) _pane.SelectCommentRequested += OnSelectCommentRequested;
    }

    private void OnSelectCommentRequested(DraftCommentId commentId, bool openPanel)
    {
        if (_pane is null) return;
        // Matches rows by id; an id with no row leaves the list unscrolled.
        var target = _pane.CommentRows.FirstOrDefault(r => r.CommentId == commentId);
        if (target is null) return;

        // Defer past layout: scrolling before arrange no-ops.
        Dispatcher.UIThread.Post(() => { PartCommentsList.ContainerFromItem(target)?.BringIntoView(); },
            DispatcherPriority.Loaded);
    }
}
