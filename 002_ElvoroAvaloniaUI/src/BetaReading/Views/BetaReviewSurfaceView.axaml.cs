using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using AvaloniaEdit.Document;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaReviewSurfaceView : UserControl
{
    /// <summary>
    /// Null until a model is attached. Every handler returns early while it is null.
    /// </summary>
    private BetaReadingViewModel? _model;

    // Per-panel feedback carry-over content state.
    private readonly Dictionary<EditorPanelSide, BetaFeedbackPanel> _feedbackBoards = new();

    // Reaction stamp chips, keyed by the stampable BetaFeedbackReaction.
    private readonly Dictionary<BetaFeedbackReaction, ToggleButton> _reactionStamps = new();

    // The existing mark the composer is refining, or null when adding a new mark.
    private BetaReviewAnnotationVm? _pendingAnnotation;

    // The comment in the composer when it was opened with an existing mark.
    // Compared at close so a comment edit is saved exactly once, without
    // persisting a new comment on every keystroke.
    private string _composerOpenedWithComment = string.Empty;

    // The existing review mark whose action menu (Edit content / Adjust span /
    // Remove) is showing in the pill card, or null when the composer is for a
    // new selection or an unselected offer.
    private BetaReviewAnnotationVm? _pendingActionMenuMark;

    // Review-only span adjust — active when the author chose "Adjust span"
    // from the mark action menu. Drag + handles set the transient buffer
    // range; Enter/Escape ends the mode without opening the composer.
    private Guid? _spanAdjustOnlyAnnotationId;
    /// <summary>
    /// The selection captured when the pill was offered. It is kept because clicking in the popup
    /// can change or clear the editor's live selection.
    /// </summary>
    private (int Offset, int Length, string Excerpt)? _pendingSelection;
    private readonly AnnotationSpanAdjustment _reviewSpanAdjustment = new();
    private AnnotationSpanAdjustLayer? _reviewSpanAdjustLayer;

    public BetaReviewSurfaceView()
    {
        InitializeComponent();
        PartPanels.UseControlsBar(PartPanelControls);
        PartPanels.FullscreenRequested +=
            (_, _) => FullscreenRequested?.Invoke(this, EventArgs.Empty);

        PartReadingModeButton.Click += (_, _) => _model?.ReturnToReviewCommand.Execute(null);
        PartOverallModeButton.Click += (_, _) => _model?.ShowReviewOverallCommand.Execute(null);

        // Scene switching goes through the title bar's entity picker.
        PartTitleBar.EntitySwitchRequested += OnSceneSwitchRequested;

        // Pointer release and context requests are handled on the review body
        // in the tunnel phase, so the surface sees them before the manuscript
        // editor's own handling.
        PartReviewBody.AddHandler(
            InputElement.PointerReleasedEvent,
            OnManuscriptPointerReleased,
            RoutingStrategies.Tunnel);
        PartReviewBody.AddHandler(
            InputElement.ContextRequestedEvent,
            OnManuscriptContextRequested,
            RoutingStrategies.Tunnel);

        PartAnnotateButton.Click += OnAnnotateRequested;
        PartAnnotateComment.DoneButton.Click += (_, _) => PartAnnotatePopup.IsOpen = false;
        PartAnnotateComment.RemoveButton.Click += OnRemoveMarkRequested;
        ToolTip.SetTip(PartAnnotateComment.RemoveButton, "Remove this mark");
        AutomationProperties.SetName(PartAnnotateComment.RemoveButton, "Remove mark");
        PartAnnotatePopup.Closed += (_, _) => CloseAnnotateComposer();
        BuildReactionStamps();

        PartMarkEditContentButton.Click += (_, _) =>
        {
            if (_pendingActionMenuMark is not { } m)
                return;
            HideMarkActionMenu();
            OpenComposerForExistingMark(m);
        };
        PartMarkAdjustSpanButton.Click += (_, _) =>
        {
            if (_pendingActionMenuMark is not { } m)
                return;
            HideMarkActionMenu();
            EnterSpanAdjustOnlyMode(m);
        };

        // Handled at tunnel phase on the whole surface, so Escape ends span adjust before focused
        // children see it.
        AddHandler(InputElement.KeyDownEvent, OnSurfaceKeyDownForSpanAdjust, RoutingStrategies.Tunnel);

        _reviewSpanAdjustLayer = new AnnotationSpanAdjustLayer(
            PartManuscript.TextViewForOverlayLayers,
            () => PartManuscript.Document,
            () => _reviewSpanAdjustment,
            () => ReaderMarkWash.ReaderHoney,
            DragReviewSpanBoundaryTo,
            CommitReviewSpanAdjust,
            RevertReviewSpanAdjust);
        PartManuscript.InsertTextViewOverlayLayer(_reviewSpanAdjustLayer);

        // The wash layer reads ReviewMarkWashes lazily on each render. That lets previews and
        // resizes show up without rewiring.
        new ProseWashLayer(PartManuscript, () =>
            _model?.ReviewMarkWashes ?? Array.Empty<ProseWashSpan>());
    }

    // The three annotate-popup names (PartAnnotateExcerpt / PartAnnotateCommentBox /
    // PartAnnotateRemoveButton) now live on AnnotationComposerView.
    private Avalonia.Controls.TextBlock PartAnnotateExcerpt => PartAnnotateComment.ExcerptText;
    private Avalonia.Controls.TextBox PartAnnotateCommentBox => PartAnnotateComment.CommentBox;
    private Avalonia.Controls.Button PartAnnotateRemoveButton => PartAnnotateComment.RemoveButton;

    private void BuildReactionStamps()
    {
        foreach (var reaction in Enum.GetValues<BetaFeedbackReaction>())
        {
            if (!reaction.IsStamped())
                continue;
            var chip = new ToggleButton
            {
                Tag = reaction,
                Content = new PhosphorIcon
                {
                    Icon = BetaFeedbackReaderVocabularyDisplay.Glyph(reaction),
                    FontSize = 13,
                    Foreground = BetaFeedbackReaderVocabularyDisplay.ReactionBrush,
                },
                [ToolTip.TipProperty] = BetaFeedbackReaderVocabularyDisplay.Label(reaction),
                [AutomationProperties.NameProperty] = BetaFeedbackReaderVocabularyDisplay.Label(reaction),
            };
            chip.Classes.Add("chip-button");
            chip.Click += OnReactionStampRequested;
            _reactionStamps[reaction] = chip;
            PartAnnotateStamps.Children.Add(chip);
        }
    }

    private void RefreshStampChips(BetaFeedbackReaction reaction)
    {
        foreach (var (r, chip) in _reactionStamps)
        {
            bool on = r == reaction;
            chip.IsChecked = on;
            chip.Classes.Set("selected", on);
        }
    }

    /// <summary>
    /// Opens the small mark pill — its reaction stamp icons and, when a passage is
    /// in scope, comment composer — at the right-click position or just below the
    /// current selection.
    /// </summary>
    private void OnManuscriptPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_model is null)
            return;
        // Only a right-button release offers the pill here.
        if (e.InitialPressMouseButton != MouseButton.Right)
            return;
        e.Handled = true;
        OfferAnnotatePill(e.GetPosition(PartManuscript));
    }

    private void OnManuscriptContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_model is null)
            return;
        // Block the editor's own context menu on this surface; the review
        // carries its own actions in the mark pill.
        e.Handled = true;
        Point? pointerPosition = e.TryGetPosition(PartManuscript, out var pos) ? pos : (Point?)null;
        OfferAnnotatePill(pointerPosition);
    }

    /// <summary>
    /// The single source of truth for "what does the author actually want to
    /// annotate from this interaction," used by both the pointer-release and the
    /// context-request handlers. Resolution order:
    /// <list type="number">
    /// <item>Live selection present → annotate the whole selection (overlapping
    /// marks shown on top — the author is extending).</item>
    /// <item>No selection, pointer on one or more existing marks → open the
    /// mark's action pill directly (sole), or a small picker (overlapping).</item>
    /// <item>No selection, pointer on no mark → nothing (the user right-clicked
    /// empty prose).</item>
    /// </list>
    /// </summary>
    private void OfferAnnotatePill(Point? pointerPosition)
    {
        if (_model is null)
            return;
        _pendingSelection = CurrentSelection();
        int? pointerOffset = _pendingSelection is null && pointerPosition is { } pos
            ? PartManuscript.OffsetFromPoint(pos)
            : null;
        OfferAnnotatePillCore(pointerOffset);
    }

    /// <summary>
    /// Decides what the pill-open surface should show once
    /// <see cref="_pendingSelection"/> has been seeded. <paramref name="pointerOffsetWhenNoSelection"/>
    /// is non-null only when there's no live selection — the offset the
    /// pointer is over for the no-selection right-click gesture.
    /// </summary>
    private void OfferAnnotatePillCore(int? pointerOffsetWhenNoSelection)
    {
        // Three outcomes decided in order: no selection and no mark under the pointer closes the
        // popup; a sole mark goes straight to its action menu; several marks get the picker with
        // stamps hidden. A live selection always reaches the pill, whatever it overlaps.
        if (_model is not { } model)
            return;
        var overlapping = FindOverlappingMarks(model, pointerOffsetWhenNoSelection);

        if (_pendingSelection is null)
        {
            if (overlapping.Count == 0)
            {
                PartAnnotatePopup.IsOpen = false;
                return;
            }
            if (overlapping.Count == 1)
            {
                OfferMarkActionMenu(overlapping[0]);
                PartAnnotatePopup.IsOpen = true;
                return;
            }
            HideAnnotatePill();
            PartAnnotateStamps.IsVisible = false;
            ShowMarkPicker(overlapping);
            PartAnnotatePopup.IsOpen = true;
            return;
        }

        // A fresh selection offer is never editing an existing mark, so stamps pressed now must
        // add a new annotation rather than restamp a stale one.
        _pendingAnnotation = null;

        // Reset the pill back to its original pill state (reaction stamps + expand
        // arrow), discarding any composer-open state left from the previous
        // popup open. The two visual modes are mutually exclusive: a fresh offer
        // starts pill-only.
        PartAnnotatePill.IsVisible = true;
        PartAnnotateComment.IsVisible = false;
        PartAnnotateStamps.IsVisible = true;
        RefreshStampChips(BetaFeedbackReaction.None);
        ShowMarkPicker(overlapping);

        PartAnnotatePopup.IsOpen = true;
    }

    /// <summary>
    /// The existing review marks whose span a gesture over this surface overlaps:
    /// the live selection's overlap when there is one (the author extending an
    /// annotation over an already-annotated region — the earlier marks show on top),
    /// otherwise the marks under the right-click position.
    /// </summary>
    private IReadOnlyList<BetaReviewAnnotationVm> FindOverlappingMarks(
        BetaReadingViewModel model, int? pointerOffsetWhenNoSelection)
    {
        // Half-open overlap test: a mark from 10 to 15 (start 10, length 5) and a selection from
        // 15 to 18 do not overlap, since 10 < 18 but 15 < 15 fails.
        if (_pendingSelection is (var selStart, var selLength, _))
        {
            return model.SelectedUnitAnnotations
                .Where(mark => RangesOverlap(mark.Start, mark.Length, selStart, selLength))
                .ToArray();
        }
        if (pointerOffsetWhenNoSelection is int offset)
        {
            // Pointer hit test is half-open too: a mark at start 10, length 5 matches offsets 10
            // through 14, not 15.
            return model.SelectedUnitAnnotations
                .Where(mark => offset >= mark.Start && offset < mark.Start + mark.Length)
                .ToArray();
        }
        return Array.Empty<BetaReviewAnnotationVm>();
    }

    /// <summary>
    /// Two spans that only touch end to start do not count as overlapping. A zero-length span
    /// overlaps nothing, because one of the two comparisons can never hold.
    /// </summary>
    private static bool RangesOverlap(int aStart, int aLength, int bStart, int bLength) =>
        aStart < bStart + bLength && bStart < aStart + aLength;


    private (int Offset, int Length, string Excerpt)? CurrentSelection()
    {
        int length = PartManuscript.SelectionLength;
        // A zero or negative selection length counts as no selection, so a caret alone never
        // offers a new mark.
        if (length <= 0)
            return null;
        return (PartManuscript.SelectionStart, length, PartManuscript.SelectedText);
    }

    private void OnReactionStampRequested(object? sender, RoutedEventArgs e)
    {
        if (_model is null
            || sender is not ToggleButton { Tag: BetaFeedbackReaction reaction })
            return;

        // Stamping an existing mark edits it; clicking the mark's active stamp
        // clears the reaction (None) rather than resending the same value.
        if (_pendingAnnotation is { } pending)
        {
            // Pressing the mark's current stamp again clears it. For example, with Reaction
            // already set to a value, pressing that same chip sends None.
            var newReaction = pending.Reaction == reaction
                ? BetaFeedbackReaction.None
                : reaction;
            _model.SetReviewMarkReaction(pending, newReaction);
            RefreshStampChips(newReaction);
            return;
        }

        // With no existing mark and no pending selection there is nothing to stamp, so the click
        // is ignored.
        if (_pendingSelection is not (var offset, var length, var excerpt))
            return;
        // The selection is consumed before the model call, so a second click cannot add a
        // duplicate mark for the same range.
        _pendingSelection = null;
        var annotation = _model.AddReviewAnnotation(offset, length, excerpt);
        PartAnnotatePopup.IsOpen = false;
        PartManuscript.ClearSelection();
        // AddReviewAnnotation may return null. The popup is already closed and the selection
        // already cleared, so a failed add just ends quietly with no reaction set.
        if (annotation is null)
            return;
        _model.SetReviewMarkReaction(annotation, reaction);
    }

    /// <summary>
    /// Adds a mark for the pending selection and opens the composer for it, with
    /// the reaction stamps and the comment box shown and the comment box focused.
    /// </summary>
    private void OnAnnotateRequested(object? sender, RoutedEventArgs e)
    {
        if (_model is not { } model
            || _pendingSelection is not (var offset, var length, var excerpt))
            return;

        // The mark is created right away, before any comment is typed. The composer then edits it
        // as an existing mark, so its comment is saved through the same close path.
        var annotation = model.AddReviewAnnotation(offset, length, excerpt);
        _pendingSelection = null;
        PartManuscript.ClearSelection();
        if (annotation is null)
        {
            PartAnnotatePopup.IsOpen = false;
            return;
        }
        OpenComposerForExistingMark(annotation);
        PartAnnotateCommentBox.Focus();
    }

    /// <summary>
    /// Shows the small action card for one existing review mark — Edit content /
    /// Adjust span / Remove. Reaction stamps and the comment composer are hidden
    /// until the author picks Edit content (which calls
    /// <see cref="OpenComposerForExistingMark"/>).
    /// </summary>
    private void OfferMarkActionMenu(BetaReviewAnnotationVm mark)
    {
        _pendingSelection = null;
        // Any running span adjust is ended first, so its preview and handles do not stay on screen
        // under the action card.
        if (_reviewSpanAdjustment.IsActive)
        {
            _reviewSpanAdjustment.Exit();
            _model?.EndReviewMarkResizePreview();
            _reviewSpanAdjustLayer?.NotifyStateChanged();
        }
        HideAnnotatePill();
        HideMarkPicker();
        PartAnnotateStamps.IsVisible = false;
        _pendingActionMenuMark = mark;
        PartAnnotatePopupCard.IsVisible = true;
        PartMarkActionMenu.IsVisible = true;
    }

    private void HideMarkActionMenu()
    {
        _pendingActionMenuMark = null;
        PartMarkActionMenu.IsVisible = false;
    }

    /// <summary>
    /// Enters the composer pill for an existing review mark — reaction stamps and
    /// the comment box both shown. Any span adjust in progress is ended first.
    /// </summary>
    private void OpenComposerForExistingMark(BetaReviewAnnotationVm annotation)
    {
        _pendingAnnotation = annotation;
        _pendingSelection = null;
        // Same teardown as in the action menu: exit the adjustment, end the model preview, then
        // redraw the layer, in that order, so the overlay reflects the ended state.
        if (_reviewSpanAdjustment.IsActive)
        {
            _reviewSpanAdjustment.Exit();
            _model?.EndReviewMarkResizePreview();
            _reviewSpanAdjustLayer?.NotifyStateChanged();
        }
        _spanAdjustOnlyAnnotationId = null;
        PartAnnotatePopupCard.IsVisible = true;
        PartAnnotateExcerpt.Text = annotation.ExcerptText;
        // The comment held when the composer opened is stored, so the close can tell whether it
        // changed and save an edit only once.
        _composerOpenedWithComment = annotation.Comment;
        PartAnnotateCommentBox.Text = annotation.Comment;
        RefreshStampChips(annotation.Reaction);
        HideAnnotatePill();
        HideMarkPicker();
        PartAnnotateStamps.IsVisible = true;
        PartAnnotateComment.IsVisible = true;
    }

    /// <summary>Begins review-only span adjust — no content composer.</summary>
    private void EnterSpanAdjustOnlyMode(BetaReviewAnnotationVm mark)
    {
        // The popup closes before the adjustment starts. This lets its Closed handler run
        // CloseAnnotateComposer while _pendingAnnotation is still set, and the line after it
        // clears it.
        PartAnnotatePopup.IsOpen = false;
        _pendingAnnotation = null;
        _spanAdjustOnlyAnnotationId = mark.AnnotationId;
        // The adjustment starts from the mark's stored span and is transient. Nothing reaches the
        // model until commit, apart from the resize preview.
        _reviewSpanAdjustment.Enter(new AnnotationId(mark.AnnotationId), mark.Start, mark.Length);
        _reviewSpanAdjustLayer?.NotifyStateChanged();
        HideAnnotatePill();
        HideMarkPicker();
        PartAnnotateStamps.IsVisible = false;
        PartAnnotatePopupCard.IsVisible = false;
    }

    private void OnSurfaceKeyDownForSpanAdjust(object? sender, KeyEventArgs e)
    {
        // Escape is intercepted at tunnel phase only while span-only adjust is active, so the
        // editor keeps Escape the rest of the time.
        if (_spanAdjustOnlyAnnotationId is null || e.Key != Key.Escape)
            return;
        e.Handled = true;
        RevertReviewSpanAdjust();
    }

    private BetaReviewAnnotationVm? ResolveSpanAdjustMark()
    {
        // The mark is looked up again by id each time, because the annotation list can be rebuilt
        // during a drag. A mark that is gone yields null and the drag is ignored.
        if (_spanAdjustOnlyAnnotationId is not { } id)
            return null;
        return _model?.SelectedUnitAnnotations.FirstOrDefault(m => m.AnnotationId == id);
    }

    private void DragReviewSpanBoundaryTo(SpanBoundaryKind boundary, int rawOffset, bool altPrecision)
    {
        if (_model is not { } model)
            return;
        var mark = ResolveSpanAdjustMark();
        if (mark is null)
            return;

        // MoveBoundary gets the document length, so the new boundary is bounded by the current
        // text.
        var (newStart, newEnd) = AnnotationSpanAdjustMath.MoveBoundary(
            _reviewSpanAdjustment.Start,
            _reviewSpanAdjustment.End,
            boundary,
            rawOffset,
            PartManuscript.Document.TextLength);

        _reviewSpanAdjustment.SetSpan(newStart, newEnd);
        // The model receives start and length, while the adjustment keeps start and end. For
        // example, an end of 30 with a start of 22 previews a length of 8.
        model.PreviewReviewMarkResize(mark.AnnotationId, newStart, newEnd - newStart);
        _reviewSpanAdjustLayer?.NotifyStateChanged();
    }

    private void CommitReviewSpanAdjust()
    {
        // Commit can run from the layer after an Escape revert or a composer open has already
        // exited the adjustment. The guard keeps that from resizing twice.
        if (!_reviewSpanAdjustment.IsActive)
            return;

        // The span is read before Exit, since Exit ends the adjustment state these values come
        // from.
        var id = _reviewSpanAdjustment.AnnotationId;
        int start = _reviewSpanAdjustment.Start;
        int length = _reviewSpanAdjustment.End - start;

        _reviewSpanAdjustment.Exit();
        _reviewSpanAdjustLayer?.NotifyStateChanged();
        // The resize is persisted first and only then is the preview ended. This keeps the prose
        // wash from briefly falling back to the old span.
        _model?.ResizeReviewAnnotation(id.Value, start, length);
        _model?.EndReviewMarkResizePreview();
        _spanAdjustOnlyAnnotationId = null;
        // The popup card is made visible again, because span-only mode hid it and the next offer
        // reuses the same card.
        PartAnnotatePopupCard.IsVisible = true;
        PartAnnotatePopup.IsOpen = false;
    }
}
