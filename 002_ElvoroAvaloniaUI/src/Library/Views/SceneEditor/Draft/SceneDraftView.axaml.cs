using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Microsoft.Extensions.DependencyInjection;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AvaloniaUI.Formatting;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// The Draft tab: a document-emulation view for conventional prose tools. Wraps the shared
/// <see cref="TextEditor"/> with the standard Format Strip, Doc chrome, and annotation-edit
/// popup so its toolbar and document behaviours stay identical to other scene document panes.
/// </summary>
public partial class SceneDraftView : UserControl
{
    /// <summary>
    /// This is the fraction of the viewport height where the caret line is kept while typing. For
    /// example, 0.45 of a 800-pixel viewport puts the line about 360 pixels from the top.
    /// </summary>
    private const double TypewriterAnchorFraction = 0.45;

    /// <summary>Sandbox documents used only when the view has no draft pane wired yet.</summary>
    private readonly DraftDocumentStore _fallbackDocuments = new();

    private readonly SubscriptionBag _subs = new();
    private readonly DispatcherDebouncer _readerMarkFlash;
    private Guid? _flashedReaderMarkId;
    private string _readerMarkTooltip = string.Empty;

    /// <summary>Caret position whose comments have already flown in — guards against fly-in loops.</summary>
    private DraftCommentId? _lastCaretCommentId;

    private DraftPaneViewModel? _pane;
    private IDisposable? _documentUndoRegistration;
    private EditorGestures? _gestures;
    private bool _isAttached;
    private (int, int)? _pendingCreateSpan;
    private AnnotationId? _editingAnnotationId;

    /// <summary>
    /// This throws when used unbound. Callers that may run without a pane check HasPane or _pane
    /// first.
    /// </summary>
    private DraftPaneViewModel Pane => _pane ?? throw new InvalidOperationException("Draft pane is not attached.");
    private bool HasPane => _pane is not null;

    public SceneDraftView()
    {
        InitializeComponent();
        PartAnnotationInboxList.ItemTemplate = AnnotationSuggestionTemplate;
        // Both snapshot flyouts (the chrome button and the overflow menu) show the snapshots panel
        // built in code.
        foreach (Button snapshotsButton in new[] { PartSnapshotsButton, PartSnapshotsOverflowButton })
            if (snapshotsButton.Flyout is Flyout { Content: ContentControl snapshotsBody })
                snapshotsBody.ContentTemplate = CreateSnapshotsTemplate();

        // The debouncer calls ClearReaderMarkFlash once the flash duration passes after the last
        // Poke. Revealing another mark restarts the window.
        _readerMarkFlash = new DispatcherDebouncer(ReaderMarkFlashDuration, ClearReaderMarkFlash);

        PartSnapshotComparison.CloseRequested += () => CloseSnapshotComparison(true);

        PartEditor.DocumentSource = target => ResolveDraftDocument(target);
        PartEditor.CommitOverride = CommitDraftWithComments;
        PartEditor.AnchorsRebuilt += OnAnchorsRebuilt;
        PartEditor.DocumentAssigned += RestoreDraftPosition;
        PartEditor.AnnotateRequested += OnAnnotateRequested;
        PartEditor.CommentRequested += ShowCommentFlyoutForSpan;
        PartEditor.RegisterCommentTrack(ReadCommentsFromDomain, DomainHasCommentId);
        PartFormatToolbar.Target = PartEditor;

        PartShowAnnotationsToggle.IsChecked = PartEditor.ShowAnnotations;
        PartShowAnnotationsOverflowToggle.IsChecked = PartEditor.ShowAnnotations;
        PartShowAnnotationsToggle.Click += (_, _) => ToggleShowAnnotations(PartShowAnnotationsToggle.IsChecked ?? false);
        PartShowAnnotationsOverflowToggle.Click += (_, _) => ToggleShowAnnotations(PartShowAnnotationsOverflowToggle.IsChecked ?? false);

        PartEditor.AddBackgroundRenderer(new DraftCommentBackgroundRenderer(CurrentCommentSpans));
        PartEditor.AddLineTransformer(new DraftCommentColorizer(CurrentCommentSpans));
        PartEditor.AddLeftMargin(new DraftCommentMargin(CurrentMarginCommentSpans, OnCommentDotClicked));
        PartEditor.AddBackgroundRenderer(new ReaderMarkBackgroundRenderer(CurrentReaderMarkSpans, () => _flashedReaderMarkId));

        PartEditor.PointerMoved += OnProsePointerMovedForReaderMarks;
        PartEditor.PointerExited += (_, _) => ClearReaderMarkTooltip();
        PartEditor.AddHandler(InputElement.KeyDownEvent, OnProseKeyDown, RoutingStrategies.Tunnel);
        PartEditor.CaretMoved += OnCaretPositionChanged;
        PartEditor.SelectionChanged += (_, _) => SyncAnnotationControls();
        PartEditor.EditAnnotationContentRequested += OnEditAnnotationContentRequested;

        PartEditAnnotationComposer.RemoveButton.SetValue(ToolTip.TipProperty, "Remove this annotation");
        PartEditAnnotationComposer.RemoveButton.SetValue(Avalonia.Automation.AutomationProperties.NameProperty, "Remove annotation");
        PartEditAnnotationComposer.RemoveButton.Click += OnEditAnnotationRemoveClick;
        PartEditAnnotationComposer.DoneButton.Click += (_, _) => PartEditAnnotationPopup.IsOpen = false;
        PartEditAnnotationPopup.Closed += (_, _) => CommitAnnotateComposerOnClose();

        DataContextChanged += OnDataContextChanged;

        AttachedToVisualTree += (_, _) =>
        {
            _isAttached = true;
            RefreshLiveSubscriptions();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // The position is recorded before the subscriptions are torn down and the draft is
            // committed, while the editor still holds the live caret and scroll values.
            RecordDraftPosition();
            _isAttached = false;
            _subs.UnsubscribeAll();
            _readerMarkFlash.Stop();
            _flashedReaderMarkId = null;
            ClearReaderMarkTooltip();
            // The commit comes last, after the flash timer and tooltip are cleared, so any pending
            // draft edits are flushed whenever the view leaves the tree.
            CommitDraft();
        };
    }

    /// <summary>
    /// The workspace document for a conversation target — the pane's, which retargeting reuses, so
    /// switching back to a target restores its text even if edits are still debouncing. The private
    /// store is the sandbox fallback for a view with no pane wired (the design surface).
    /// </summary>
    private TextDocument ResolveDraftDocument(IAnnotatedText target) =>
        (PartEditor.DataContext as DraftPaneViewModel ?? _pane) is { } pane
            ? pane.GetDraftDocument(target)
            : _fallbackDocuments.GetDocument(target);

    private void RecordDraftPosition()
    {
        if (_pane?.ViewState is not { } state)
        {
            return;
        }

        state.DraftCaretOffset = PartEditor.CaretOffset;
        state.DraftScrollOffset = PartEditor.VerticalScrollOffset;
    }

    /// <summary>
    /// Restores the draft's caret and scroll offset once the text has loaded. Deferred past layout
    /// because scrolling is a no-op while the document has no measured height.
    /// </summary>
    private void RestoreDraftPosition()
    {
        if (_pane?.ViewState is null)
        {
            return;
        }

        // Loaded priority runs after layout has measured the document. Scrolling any earlier would
        // have no height to scroll within.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The pane may have been swapped or cleared between posting and running, so the view
            // state is read again here.
            if (_pane?.ViewState is not { } state)
            {
                return;
            }

            WithCaretMoveHandlersDetached(() =>
            {
                // The saved offset may be past the end if the text got shorter since it was
                // recorded. Clamping keeps CaretOffset within the document.
                PartEditor.CaretOffset = Math.Min(state.DraftCaretOffset, PartEditor.TextLength);
                PartEditor.ScrollToVerticalOffset(state.DraftScrollOffset);
            });
        }, global::Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Scrolls the caret line toward the upper-middle of the prose window so the
    /// user sees the next lines of writing as they appear, when the typewriter
    /// setting is enabled.
    /// </summary>
    private void OnCaretPositionChangedForTypewriter(object? sender, EventArgs e)
    {
        var pane = _pane;
        if (pane is null)
        {
            return;
        }

        if (!pane.Settings.Current.DraftTypewriterEnabled)
        {
            return;
        }

        PartEditor.ScrollCaretToViewportFraction(TypewriterAnchorFraction);
    }

    /// <summary>
    /// Programmatic caret writes (restoring the saved position, jumping to a reader mark) must not run
    /// the typewriter scroll or the comment fly-in, which both treat a caret move as user navigation
    /// and would recentre or reveal — scroll-jacking the view back over to the comment margin.
    /// </summary>
    private void WithCaretMoveHandlersDetached(Action write)
    {
        // Both caret handlers are removed so a programmatic caret write fires neither. The finally
        // block always re-adds them, even if the write throws, so they are never lost.
        PartEditor.CaretMoved -= OnCaretPositionChangedForTypewriter;
        PartEditor.CaretMoved -= OnCaretPositionChanged;
        try
        {
            write();
        }
        finally
        {
            // Re-adding assumes each handler was subscribed once on entry. Removing an absent
            // handler is a no-op, but adding always adds, so a handler that wasn't attached before
            // ends up attached afterward.
            PartEditor.CaretMoved += OnCaretPositionChangedForTypewriter;
            PartEditor.CaretMoved += OnCaretPositionChanged;
        }
    }

    // ---- live subscriptions ----

    private void RefreshLiveSubscriptions()
    {
        // Every refresh starts from an empty bag, so repeated calls from attach and DataContext
        // changes never stack up duplicate handlers.
        _subs.UnsubscribeAll();

        // Subscriptions exist only while the view is both attached and bound to a pane. Either one
        // missing leaves the bag empty.
        if (!_isAttached || !HasPane)
        {
            return;
        }

        var pane = _pane!;
        ApplyTypography();
        _gestures = new EditorGestures(pane.Settings.Current);

        _subs.Add(
            () => pane.Settings.Changed += OnSettingsChanged,
            () => pane.Settings.Changed -= OnSettingsChanged);

        // The prose resource is baked at attach and keyed to purpose, so it
        // must be reapplied when the app theme flips.
        _subs.Add(
            () => ThemeEvents.AppThemeChanged += ApplyTypography,
            () => ThemeEvents.AppThemeChanged -= ApplyTypography);

        // The typewriter handler is tied to the bag's lifetime. WithCaretMoveHandlersDetached also
        // adds it back, so its detach and reattach must stay balanced with this subscription.
        _subs.Add(
            () => PartEditor.CaretMoved += OnCaretPositionChangedForTypewriter,
            () => PartEditor.CaretMoved -= OnCaretPositionChangedForTypewriter);

        if (pane.SceneEditor?.ReaderFeedback is { } readerFeedback)
        {
            _subs.Add(
                () => readerFeedback.InlineMarksChanged += OnReaderMarksChanged,
                () => readerFeedback.InlineMarksChanged -= OnReaderMarksChanged);
            _subs.Add(
                () => readerFeedback.RevealMarkRequested += RevealReaderMark,
                () => readerFeedback.RevealMarkRequested -= RevealReaderMark);
        }

        if (pane.SceneEditor?.Panels is { } panels)
        {
            _subs.Add(
                () => panels.Changed += OnPanelArrangementChanged,
                () => panels.Changed -= OnPanelArrangementChanged);
        }
    }

    private void OnReaderMarksChanged() => PartEditor.RedrawProse();

    private void OnPanelArrangementChanged(object? sender, EventArgs e)
    {
        // Hiding annotations removes the marks too — drop any pinned tooltip
        // with them, so none is left floating over an editor where nothing is
        // being indicated any more.
        if (!AreReaderMarksShown())
        {
            ClearReaderMarkTooltip();
        }

        PartEditor.RedrawProse();
    }

    /// <summary>
    /// The marks the renderer should indicate. None unless the arrangement and
    /// the editor's own annotations display say the reader's should be shown
    /// (see <see cref="ReaderMarkVisibility"/>) — but a mark still inside its
    /// flash window is always included, so focusing one is visible even when
    /// the Reader has just been closed.
    /// </summary>
    internal IReadOnlyList<SceneReaderMarkSpan> CurrentReaderMarkSpans()
    {
        // A flashing mark forces the full list through even while marks are hidden. That way a
        // reveal is visible right after the Reader closes.
        if (!AreReaderMarksShown() && _flashedReaderMarkId is null)
        {
            return Array.Empty<SceneReaderMarkSpan>();
        }

        return _pane?.SceneEditor?.ReaderFeedback?.InlineMarks ?? Array.Empty<SceneReaderMarkSpan>();
    }

    private bool AreReaderMarksShown() =>
        ReaderMarkVisibility.ShouldPaint(_pane?.SceneEditor?.Panels, PartEditor.ShowAnnotations);

    /// <summary>The Reader annotation currently flashing, for tests.</summary>
    internal Guid? FlashedReaderMarkIdForTests => _flashedReaderMarkId;

    /// <summary>
    /// Jumps the caret to one reader annotation and flashes its mark until the flash
    /// duration has gone by.
    /// </summary>
    private void RevealReaderMark(Guid annotationId)
    {
        if (_pane?.SceneEditor?.ReaderFeedback is not { } readerFeedback)
        {
            return;
        }

        // A FirstOrDefault that finds no match returns the default span, whose Length is zero. The
        // guard below treats that the same as a mark of zero length.
        var mark = readerFeedback.InlineMarks.FirstOrDefault(candidate => candidate.AnnotationId == annotationId);
        if (mark.Length <= 0)
        {
            return;
        }

        // The mark's start can lie past the end of edited text, so it is clamped to the document
        // length.
        var offset = Math.Min(mark.Start, PartEditor.TextLength);
        WithCaretMoveHandlersDetached(() =>
        {
            PartEditor.CaretOffset = offset;
            PartEditor.ScrollToOffset(offset);
            PartEditor.FocusProse();
        });

        // The flash is set after the caret write, so the redraw below paints the newly flashing
        // mark.
        _flashedReaderMarkId = annotationId;
        _readerMarkFlash.Poke();
        PartEditor.RedrawProse();
    }

    /// <summary>
    /// The debounce target — one flash has gone by. Idempotent, so a redundant fire changes nothing.
    /// </summary>
    private void ClearReaderMarkFlash()
    {
        if (_flashedReaderMarkId is null)
        {
            return;
        }

        _flashedReaderMarkId = null;
        PartEditor.RedrawProse();
    }

    /// <summary>
    /// Resolves the reader's marks under the pointer into this editor's tooltip: the character itself
    /// does nothing different when a mark is attached, so the tooltip is what discloses them — who
    /// said it and what, rather than counts the print screen cannot supply.
    /// </summary>
    private void OnProsePointerMovedForReaderMarks(object? sender, PointerEventArgs e)
    {
        if (!AreReaderMarksShown() || _pane?.SceneEditor?.ReaderFeedback is not { } readerFeedback)
        {
            ClearReaderMarkTooltip();
            return;
        }

        // OffsetFromPoint yields nothing when the pointer is off the text. In that case the
        // description is empty and the tooltip is cleared.
        var description = PartEditor.OffsetFromPoint(e.GetPosition(PartEditor)) is { } offset
            ? readerFeedback.DescribeMarksAt(offset)
            : string.Empty;
        if (description.Length == 0)
        {
            ClearReaderMarkTooltip();
            return;
        }

        // Assigned only on change: the TextEditor's own tooltip behaviour reads movement off this tip's
        // control, so re-assigning an unchanged string on every pointer move would keep restarting it
        // and the tooltip would never appear.
        if (description == _readerMarkTooltip)
        {
            return;
        }

        _readerMarkTooltip = description;
        ToolTip.SetTip(PartEditor, description);
    }

    private void ClearReaderMarkTooltip()
    {
        // An empty cached tooltip means none is set, so repeated pointer moves avoid reassigning
        // null to the tip.
        if (_readerMarkTooltip.Length == 0)
        {
            return;
        }

        _readerMarkTooltip = string.Empty;
        ToolTip.SetTip(PartEditor, null);
    }

    // ---- typography ----

    private void ApplyTypography()
    {
        if (!HasPane)
        {
            return;
        }

        var settings = _pane!.Settings.Current;
        var fontFamily = ResolveDraftFontFamily(settings.DraftFontFamily);

        PartEditor.ApplyProseTypography(
            settings.DraftFontSize,
            fontFamily,
            ThemeBrush.Resolve("TextFillColorPrimaryBrush"),
            lineHeightFactor: TextRenderMetrics.NaturalLineHeightFactor * settings.DraftLineSpacing);
        // The comparison view receives the raw spacing rather than the 1.16-scaled height.
        PartSnapshotComparison.ApplyProseTypography(settings.DraftFontSize, fontFamily, settings.DraftLineSpacing);
    }

    private void OnSettingsChanged(UserSettings settings)
    {
        ApplyTypography();
        _gestures = new EditorGestures(settings);
    }

    /// <summary>
    /// A blank or whitespace setting falls back to the platform default font rather than building
    /// an invalid family name.
    /// </summary>
    private static FontFamily ResolveDraftFontFamily(string draftFontFamily) =>
        string.IsNullOrWhiteSpace(draftFontFamily) ? FontFamily.Default : new FontFamily(draftFontFamily);

    /// <summary>
    /// One-off detach so the shell can hoist the Format Strip into the
    /// main toolbar slot while this view is active. Returns the detached
    /// strip and doc chrome so the caller can put them back on deactivate.
    /// </summary>
    public DetachedToolbar? DetachToolbarForFocus()
    {
        // When the strip has no Panel parent, it has already been detached, so null is returned
        // and nothing is removed twice.
        if (PartFormatStrip.Parent is not Panel parent)
        {
            return null;
        }

        parent.Children.Remove(PartFormatStrip);
        parent.Children.Remove(PartDocChrome);
        // Hosted elsewhere, the strip and the chrome keep binding to this view's pane rather than
        // to whatever their new host holds.
        PartFormatStrip.Bind(DataContextProperty, this.GetObservable(DataContextProperty));
        PartDocChrome.Bind(DataContextProperty, this.GetObservable(DataContextProperty));

        return new DetachedToolbar(PartFormatStrip, PartDocChrome);
    }

    /// <summary>
    /// Reference-only setting: the reference sheet has authored panels, a
    /// Snapshots History and a popped-out Annotation Inbox none of which apply,
    /// and the other three chrome toggles mean nothing without those panels.
    /// </summary>
    public void SetReferenceOnlyDocumentChrome(bool referenceOnly)
    {
        if (!referenceOnly)
        {
            // ClearValue rather than setting true, so any styled or bound visibility from the
            // markup applies again.
            PartSnapshotsButton.ClearValue(Visual.IsVisibleProperty);
            PartSnapshotsOverflowButton.ClearValue(Visual.IsVisibleProperty);
            PartAnnotationInboxButton.ClearValue(Visual.IsVisibleProperty);
            PartShowAnnotationsToggle.ClearValue(Visual.IsVisibleProperty);
            PartShowAnnotationsOverflowToggle.ClearValue(Visual.IsVisibleProperty);
            PartDocOverflowButton.ClearValue(Visual.IsVisibleProperty);
            return;
        }

        PartSnapshotsButton.IsVisible = false;
        PartSnapshotsOverflowButton.IsVisible = false;
        PartAnnotationInboxButton.IsVisible = false;
        PartShowAnnotationsToggle.IsVisible = false;
        PartShowAnnotationsOverflowToggle.IsVisible = false;
        PartDocOverflowButton.IsVisible = false;
    }

    /// <summary>Delegates focus to the prose surface so the editor's shortcuts bind to it.</summary>
    public void FocusProse() => PartEditor.FocusProse();

    private void ToggleShowAnnotations(bool isChecked)
    {
        PartEditor.ShowAnnotations = isChecked;
        // Both toggles are kept in step, so the overflow copy always matches the toolbar copy.
        PartShowAnnotationsToggle.IsChecked = isChecked;
        PartShowAnnotationsOverflowToggle.IsChecked = isChecked;
        if (!isChecked)
        {
            ClearReaderMarkTooltip();
        }
    }

    // ---- snapshots and comparison ----

    private Button ActiveSnapshotsButton => PartSnapshotsButton.IsVisible ? PartSnapshotsButton : PartSnapshotsOverflowButton;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // An open comparison belongs to the old pane, so it is closed without notifying before the
        // swap.
        CloseSnapshotComparison(false);

        // The undo hooks are tied to the old pane and are released before a new one is registered.
        _documentUndoRegistration?.Dispose();
        _documentUndoRegistration = null;

        // Handlers are removed from the old pane before it is replaced, so its events no longer
        // reach this view.
        if (_pane is not null)
        {
            _pane.CommentsChanged -= OnCommentsChanged;
            _pane.ScrollToCommentRequested -= ScrollToComment;
            _pane.ViewSnapshotRequested -= OnViewSnapshotRequested;
            _pane.RestoreSnapshotRequested -= OnRestoreSnapshotRequested;
        }

        // A DataContext of another type leaves the view paneless and unsubscribed.
        _pane = DataContext as DraftPaneViewModel;
        RefreshLiveSubscriptions();

        if (_pane is null)
        {
            return;
        }

        _pane.CommentsChanged += OnCommentsChanged;
        _pane.ScrollToCommentRequested += ScrollToComment;
        _pane.ViewSnapshotRequested += OnViewSnapshotRequested;
        _pane.RestoreSnapshotRequested += OnRestoreSnapshotRequested;

        _documentUndoRegistration = _pane.RegisterDocumentUndoHandlers(
            RegisterDocumentCommentUndo,
            ExecuteDocumentSnapshotRestore);

        // Anchors are rebuilt only once the new pane's handlers are wired, so the comments come
        // from the new pane.
        RebuildCommentAnchors();
    }

    private void OnAnchorsRebuilt() => PartEditor.RedrawProse();

    private void OnCommentsChanged() => PartEditor.RebuildSpanTracks();

    private void RebuildCommentAnchors()
    {
        if (_pane is null)
        {
            return;
        }

        PartEditor.RebuildSpanTracks();
    }

    /// <summary>
    /// Domain comments as live spans. Comments wholly past the end are dropped from the domain first;
    /// partially overflowing ones are clipped without being removed.
    /// </summary>
    private IReadOnlyList<LiveSpan> ReadCommentsFromDomain()
    {
        if (_pane is null)
        {
            return Array.Empty<LiveSpan>();
        }

        var docLength = PartEditor.TextLength;
        var spans = new List<LiveSpan>();
        List<DraftCommentId>? dropIds = null;

        foreach (var comment in _pane.Comments)
        {
            // A comment starting at or past the end can't anchor anywhere in the current text. It
            // is queued for removal instead of being turned into a span.
            if (comment.Start >= docLength)
            {
                (dropIds ??= new List<DraftCommentId>()).Add(comment.Id);
                continue;
            }

            // Clips a comment that runs past the end of the text to the document length. Example:
            // with a document of 100 characters, a comment at Start 90 with Length 20 becomes a
            // span of 10. Comments starting at or past the end were already collected for removal
            // above.
            var end = Math.Min(comment.Start + comment.Length, docLength);
            // A zero-length comment, or a length that is negative or overflows past int.MaxValue,
            // gives an end at or before the start. It is skipped without being dropped from the
            // domain.
            if (end <= comment.Start)
            {
                continue;
            }

            spans.Add(new LiveSpan(comment.Id.Value, SpanTrackKind.Comment, comment.Start, end - comment.Start,
                null, string.Empty, BirthSequence: comment.BirthSequence));
        }

        // Removal is reported in one batch after the loop. Calling back into the pane inside the
        // loop could change the Comments collection while it is being enumerated.
        if (dropIds is not null)
        {
            // Only deaths are reported here, so the anchor list is empty. Clipped comments stay in
            // the domain unchanged.
            _pane.ReconcileCommentDeaths(dropIds, Array.Empty<DraftCommentAnchor>());
        }

        return spans;
    }

    /// <summary>
    /// A comment awaiting revival counts as existing, so its span is not treated as dead while an
    /// undo is restoring it.
    /// </summary>
    private bool DomainHasCommentId(Guid id) => _pane?.CommentExistsOrPendingRevival(new DraftCommentId(id)) ?? false;
}
