using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.VisualCore.Guidance;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.Guidance;

using Canvas = Avalonia.Controls.Canvas;

/// <summary>
/// An advisory overlay above the main area. It draws only the "you are here"
/// highlight for the guided tour, which stays inside the canvas.
///
/// While a step's section cue resolves, the ring stack tracks that control's
/// bounds live. Unresolved cues - no top level, no registered anchor, or the
/// anchor not translatable into this overlay - leave the overlay empty rather
/// than recentering on a stale rectangle.
/// </summary>
public sealed partial class TourHighlightOverlay : UserControl
{
    private DesktopGuidedTourViewModel? _viewModel;
    private readonly SubscriptionBag _subscriptions = new();

    // The step whose anchor was already scrolled into view, so that each step's
    // cue is scrolled into view at most once rather than on every geometry change.
    private GuidedTourStep? _scrolledIntoViewForStep;

    public TourHighlightOverlay()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // LayoutUpdated is subscribed only while attached, so a detached
        // instance doesn't keep recomputing. The trailing Reposition() on
        // attach catches DataContext changes that raced ahead of the attach.
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The handler is added on each attach and removed on detach, so attach/detach cycles never
        // stack duplicate LayoutUpdated handlers.
        _subscriptions.Add(
            () => LayoutUpdated += OnLayoutUpdated,
            () => LayoutUpdated -= OnLayoutUpdated);
        Reposition();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _subscriptions.UnsubscribeAll();
        // Forgetting the step on detach means a re-attached overlay scrolls the current cue into
        // view again.
        _scrolledIntoViewForStep = null;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooking the previous view model keeps a replaced DataContext from driving Reposition
        // on a control that no longer shows it.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnGuideStateChanged;
        }

        _viewModel = DataContext as DesktopGuidedTourViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnGuideStateChanged;
        }

        Reposition();
    }

    private void OnGuideStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored. Geometry changes arrive through LayoutUpdated
        // instead.
        if (e.PropertyName == nameof(DesktopGuidedTourViewModel.CurrentStep)
            || e.PropertyName == nameof(DesktopGuidedTourViewModel.IsOpen)
            || e.PropertyName == nameof(DesktopGuidedTourViewModel.IsBrowsingTopics)
            || e.PropertyName == nameof(DesktopGuidedTourViewModel.IsCurrentTargetAvailable))
        {
            Reposition();
        }

        // Hiding the highlight forgets the scrolled step, so the next tour
        // run's first cue can never skip the scroll into view.
        if (e.PropertyName == nameof(DesktopGuidedTourViewModel.IsOpen)
            || e.PropertyName == nameof(DesktopGuidedTourViewModel.IsBrowsingTopics))
        {
            if (_viewModel?.IsSectionHighlightVisible != true)
            {
                _scrolledIntoViewForStep = null;
            }
        }
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        Reposition();
    }

    /// <summary>
    /// Repositions the section halo and/or the ring stack. Resolves the current
    /// step's cue through the window-wide TourAnchors registry. If the cue can't
    /// be resolved, we hide the target layer rather than recentering on a stale
    /// rectangle.
    /// </summary>
    internal void Reposition()
    {
        // The XAML binds the control's IsVisible to the same flag. The inner layers are still
        // reset here so that showing the overlay again doesn't briefly reveal old ring positions.
        if (_viewModel?.IsSectionHighlightVisible != true)
        {
            SpotlightCanvas.IsVisible = false;
            SectionHalo.IsVisible = false;
            return;
        }

        GuidedTourStep? displayedStep = _viewModel?.CurrentStep;
        TopLevel? topLevel = displayedStep is not null ? TopLevel.GetTopLevel(this) : null;
        Control? target = topLevel is not null
            ? TourAnchors.Find(topLevel, displayedStep!.CueId)
            : null;
        // TranslatePoint yields null when the anchor and this overlay share no common visual root,
        // for example an anchor in another window. That case hides the rings just like a missing
        // anchor.
        if (target is null || target.TranslatePoint(new Point(), this) is not { } targetTopLeft)
        {
            SpotlightCanvas.IsVisible = false;
            SectionHalo.IsVisible = false;
            return;
        }

        // A cue that resolves but is scrolled out of view is brought into view
        // once per step; .Post keeps the scrolling off this layout pass.
        if (displayedStep != null
            && _viewModel?.IsSectionHighlightVisible == true
            && displayedStep != _scrolledIntoViewForStep
            && target.Bounds.Width > 0
            && target.Bounds.Height > 0)
        {
            // The step is recorded before the post rather than after the scroll. Repeated
            // LayoutUpdated passes therefore queue only one scroll per step, even if that scroll
            // later finds nothing to do.
            _scrolledIntoViewForStep = displayedStep;
            ScrollAnchorIntoViewOnce(target);
        }

        // The precise ring stack supersedes the coarse section halo.
        SectionHalo.IsVisible = false;
        SpotlightCanvas.IsVisible = true;
        var bounds = new Rect(targetTopLeft, target.Bounds.Size);

        // Paddings grow with each ring's border thickness (2, 4, 8). For a 100×40 target at
        // (50,20), the outer ring sits at (36,6) and is 128×68.
        PositionRing(InnerRing, bounds, Padding: 6);
        PositionRing(MidRing, bounds, Padding: 10);
        PositionRing(OuterRing, bounds, Padding: 14);
    }

    /// <summary>
    /// Brings a step's cued anchor into view - both axes. Deferred, because
    /// scrolling inside Reposition would run inside a layout pass. The
    /// adjustment is a single offset change, clamped to the scroll range.
    /// </summary>
    private static void ScrollAnchorIntoViewOnce(Control target)
    {
        // Background priority lets the pending layout finish first, so the target's bounds and the
        // viewer's extent are current when the offset is computed.
        Dispatcher.UIThread.Post(
            () =>
            {
                // The nearest enclosing scroll viewer does the scrolling.
                if (target.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault() is not { } scrollViewer
                    || target.TranslatePoint(new Point(), scrollViewer) is not { } topLeft)
                {
                    return;
                }
                var bounds = new Rect(topLeft, target.Bounds.Size);
                // Viewport is a size, so this rect starts at the origin. This matches topLeft,
                // which is measured relative to the scroll viewer's own box rather than its
                // content.
                var viewport = new Rect(scrollViewer.Viewport);

                // ScrollDelta returns how far to shift the offset on one axis. With a viewport of
                // 0..100, a span of 120..150 gives +50, a span of -20..30 gives -20, and a span of
                // 10..90 gives 0. A span wider than the viewport that starts above it aligns its
                // near edge.
                double dx = ScrollDelta(bounds.Left, bounds.Right, viewport.Left, viewport.Right);
                double dy = ScrollDelta(bounds.Top, bounds.Bottom, viewport.Top, viewport.Bottom);
                if (dx == 0 && dy == 0)
                {
                    return;
                }

                // The extent can be smaller than the viewport, so the range is floored at 0.
                // Without this, Math.Clamp would get max < min and throw.
                var maxDelta = new Point(
                    Math.Max(0, scrollViewer.Extent.Width - scrollViewer.Viewport.Width),
                    Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height));
                scrollViewer.Offset = new Vector(
                    Math.Clamp(scrollViewer.Offset.X + dx, 0, maxDelta.X),
                    Math.Clamp(scrollViewer.Offset.Y + dy, 0, maxDelta.Y));
            },
            DispatcherPriority.Background);
    }

    /// <summary>
    /// How far one axis of an anchor's extent has to move to sit inside the viewport
    /// span it cannot already fit within: the near edge wins when both ends overflow.
    /// </summary>
    private static double ScrollDelta(double spanNear, double spanFar, double viewportNear, double viewportFar)
    {
        if (spanNear < viewportNear)
        {
            return spanNear - viewportNear;
        }

        return spanFar > viewportFar ? spanFar - viewportFar : 0;
    }

    private static void PositionRing(Border ring, Rect targetBounds, double Padding)
    {
        Canvas.SetLeft(ring, targetBounds.X - Padding);
        Canvas.SetTop(ring, targetBounds.Y - Padding);
        // Target sizes are non-negative, so this clamp only matters if the padding is ever made
        // negative.
        ring.Width = Math.Max(0, targetBounds.Width + (Padding * 2));
        ring.Height = Math.Max(0, targetBounds.Height + (Padding * 2));
    }
}
