using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>Per-scene reader comments grouped by reader: one card per reader
/// with that reader's beats listed beneath it (each beat clickable to navigate
/// to the next, and wrapping in the beat's actual lifecycle colour). The
/// selected reader filters the list to one; "All readers" shows everyone.
/// In-run beats (if any) sit above, in their own card.</summary>
public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    protected override void OnVmBound()
    {
        OverlayHost.Children.Clear();
        // Order matters: BoundInRun reads child 0 and BoundPopup reads child 1, so these two adds
        // must stay first and in this sequence.
        OverlayHost.Children.Add(new InRunOverlayView { DataContext = VM.InRun });
        OverlayHost.Children.Add(new SceneCommentsPopupView { DataContext = VM.Popup });
        // The overlay is recreated per scene; rebind each one and re-home it into
        // a card for the currently-shown group (handles selection-var renames).
        PopupBindings = new();
        // The rail is M:N — a beat can appear under several readers. While the
        // viewer is on a beat's own reader group the click where-used popover is
        // redundant (the card you are browsing is already scoped
        // to the reader). Stand it down while such an arrival is active; a
        // fresh explicit selection re-arms it. OnVmDetaching drops the subscription.
        VM.Selection.SelectionChanged += OnSelectionForRedirect;

        VM.SelectedGroups.CollectionChanged += OnSelectedGroupsChanged;
        VM.InRunGroup.PropertyChanged += OnInRunGroupChanged;
        Rebuild();
    }

    protected override void OnVmDetaching()
    {
        // Every handler attached in OnVmBound is removed here, so a rebound view does not keep
        // rebuilding for a detached model.
        VM.SelectedGroups.CollectionChanged -= OnSelectedGroupsChanged;
        VM.Selection.SelectionChanged -= OnSelectionForRedirect;
        VM.InRunGroup.PropertyChanged -= OnInRunGroupChanged;
    }

    private InRunOverlayView BoundInRun =>
        (InRunOverlayView)OverlayHost.Children[0];
    private SceneCommentsPopupView BoundPopup =>
        (SceneCommentsPopupView)OverlayHost.Children[1];

    private void OnSelectedGroupsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void OnInRunGroupChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // While an in-run animation is playing a beat counts as current; once it
        // settles (IsGlowing false) re-evaluate so a now-reachable beat emboldens.
        if (e.PropertyName == nameof(InRunUIGroupVm.IsGlowing)
            || e.PropertyName == nameof(InRunUIGroupVm.AnimatedCommentStoryElementId)
            || e.PropertyName == nameof(InRunUIGroupVm.ViewingCommentStoryElementId))
            Dispatcher.UIThread.Post(Rebuild);
    }

    private void Rebuild()
    {
        // Dispose the previous beat bindings before destroying the panel.
        for (int i = ItemsPanel.Children.Count - 1; i >= 0; i--)
            if (ItemsPanel.Children[i] is IDisposable d) d.Dispose();
        // Clear only after every disposable child has been disposed, or its bindings would outlive
        // the panel.
        ItemsPanel.Children.Clear();
        BoundInRun.Group = null;

        foreach (var group in VM.SelectedGroups)
        {
            // The body beat is rendered separately as the viewer lead.
            if (group.IsViewerLead) continue;
            if (group.IsInRun)
            {
                // The in-run group gets no card of its own; it is handed to the overlay, and a
                // later in-run group in the same pass replaces an earlier one.
                BoundInRun.Group = group;
            }
            else
            {
                BinddComment comment = new BinddComment { Group = group };
                ItemsPanel.Children.Add(comment);
                WireRefClicks(comment);
            }
        }
    }

    /// <summary>
    /// Fires whenever the active card-selection changes. When the arrival
    /// group matches the selection's beat (i.e. the viewer is exploring
    /// the beat's home reader), stand down the click-redirect; otherwise
    /// re-arm it against the new selection.
    /// </summary>
    private void OnSelectionForRedirect(object? sender, SceneCommentSelectionEventArgs e)
    {
        // Redirect stands down only when an arrival group exists, it names the same story element
        // as the selection, and no popup variable is set; any other selection re-arms it.
        bool isBrowsingHomeReader =
               e.RedirectGroup != null
            && e.RedirectGroup.StoryElementId == e.StoryElementId
            && e.PopupVar == null;

        VM.Selection.RedirectSuppressed = isBrowsingHomeReader;
    }
}
