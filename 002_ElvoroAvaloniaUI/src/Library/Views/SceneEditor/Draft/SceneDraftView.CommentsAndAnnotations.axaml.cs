using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Formatting;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Text.Colorizers;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// The scene editor's inline draft surface: hosts the prose editor with its comment spans,
/// the annotation composer popup, and the snapshot comparison view.
/// </summary>
public partial class SceneDraftView : UserControl
{
    /// <summary>The draft pane's unresolved comments rendered as caret-walk spans, or none when the
    /// pane is unavailable or the editor is hiding annotations.</summary>
    private IReadOnlyList<DraftCommentColorizer.CommentSpan> CurrentCommentSpans()
    {
        if (_pane is null || !PartEditor.ShowAnnotations)
        {
            return System.Array.Empty<DraftCommentColorizer.CommentSpan>();
        }

        var spans = new List<DraftCommentColorizer.CommentSpan>();
        foreach (var comment in _pane.Comments)
        {
            if (comment.Resolved)
            {
                continue;
            }
            var live = PartEditor.TryGetSpan(comment.Id.Value);
            // Empty or collapsed spans (End equal to Start) are dropped, so a comment whose text
            // was fully deleted gets no highlight.
            if (live is { } liveSpan && liveSpan.End > liveSpan.Start)
            {
                spans.Add(new DraftCommentColorizer.CommentSpan(liveSpan.Start, liveSpan.End, comment.Id.Value, liveSpan.BirthSequence));
            }
        }
        return spans;
    }

    /// <summary>The same unresolved comments as the colorizer's spans, presented as margin-gutter
    /// spans. Resolved comments and comments whose live span has died are skipped.</summary>
    private IReadOnlyList<DraftCommentMargin.MarginCommentSpan> CurrentMarginCommentSpans()
    {
        if (_pane is null || !PartEditor.ShowAnnotations)
        {
            return System.Array.Empty<DraftCommentMargin.MarginCommentSpan>();
        }

        var spans = new List<DraftCommentMargin.MarginCommentSpan>();
        foreach (var comment in _pane.Comments)
        {
            if (comment.Resolved)
            {
                continue;
            }
            var live = PartEditor.TryGetSpan(comment.Id.Value);
            // This keeps the same filter as CurrentCommentSpans so the margin dots and the
            // colorized spans always list the same comments.
            if (live is { } liveSpan && liveSpan.End > liveSpan.Start)
            {
                spans.Add(new DraftCommentMargin.MarginCommentSpan(
                    liveSpan.Start, liveSpan.End, comment.Id.Value, liveSpan.BirthSequence));
            }
        }
        return spans;
    }

    private void OnCommentDotClicked(System.Guid commentId)
    {
        _pane?.RequestSelectComment(new DraftCommentId(commentId), openPanel: true);
    }

    private void OnCaretPositionChanged(object? sender, System.EventArgs e)
    {
        if (_pane is null)
        {
            return;
        }

        var caret = PartEditor.CaretOffset;
        var containing = new List<(DraftCommentId Id, int Start, int Birth)>();
        foreach (var comment in _pane.Comments)
        {
            if (comment.Resolved)
            {
                continue;
            }
            var live = PartEditor.TryGetSpan(comment.Id.Value);
            // Both ends are inclusive here, unlike the colorizer and margin, so a caret sitting
            // just past a comment's last character still counts as inside it. Empty spans can
            // match too.
            if (live is { } liveSpan && caret >= liveSpan.Start && caret <= liveSpan.End)
            {
                containing.Add((comment.Id, liveSpan.Start, liveSpan.BirthSequence));
            }
        }

        // Several unresolved comments can hold the caret at once, so SpanWinner picks one of them
        // by start, birth sequence and id. An empty list gives no target, and that null is stored
        // like any other value.
        var target = SpanWinner.TryResolve(containing, c => c.Start, c => c.Birth, c => c.Id.Value, out var winner)
            ? winner.Id : (DraftCommentId?)null;
        // The target is only acted on when it changes, so caret moves inside the same comment do
        // not re-select it on every keystroke.
        if (target == _lastCaretCommentId)
        {
            return;
        }
        _lastCaretCommentId = target;
        if (target is { } commentId)
        {
            // Caret walk: do not raise the reading-comment pane, the user is editing, not answering.
            _pane.RequestSelectComment(commentId, openPanel: false);
        }
    }

    /// <summary>Commits the prose editor's pending edits.</summary>
    public void CommitDraft()
    {
        PartEditor.Commit();
    }

    /// <summary>Forwards the editor's text to the view model's
    /// <see cref="DraftPaneViewModel.CommitDraft(string, IReadOnlyList{TextAnnotationAnchor}, IReadOnlyList{DraftCommentAnchor}, IReadOnlyList{FormatSpanAnchor})"/>
    /// with the live annotation, comment, and formatting anchors read off the editor, after
    /// reconciling the anchors that died.</summary>
    private void CommitDraftWithComments(ProseEditorViewModel viewModel)
    {
        if (viewModel is not DraftPaneViewModel pane)
        {
            return;
        }

        // Nothing is committed while the pane is refreshing.
        if (pane.IsRefreshing)
        {
            return;
        }

        // All died ids and current anchors are read off the editor before any reconcile call runs,
        // so every reconcile step sees the same snapshot of the buffer.
        var diedAnnotations = PartEditor.DiedAnnotationIds();
        var diedComments = PartEditor.DiedCommentIds();
        var diedFormats = PartEditor.DiedFormatIds();
        var annotationAnchors = PartEditor.CurrentAnnotationAnchors();
        var commentAnchors = PartEditor.CurrentCommentAnchors();
        var formatAnchors = PartEditor.CurrentFormatAnchors();

        // Reconcile deaths first, then commit the current anchors.
        pane.ReconcileAnnotationDeaths(diedAnnotations, annotationAnchors);
        pane.ReconcileCommentDeaths(diedComments, commentAnchors);
        pane.ReconcileFormatDeaths(diedFormats, formatAnchors);

        // Commit runs only after all three reconciles, so the view model has dropped the dead
        // anchors before it stores the current ones.
        pane.CommitDraft(PartEditor.Text, annotationAnchors, commentAnchors, formatAnchors);
    }

    /// <summary>Configures the annotate composer's choice picker from the editor's current
    /// selection: the selection text seeds the picker's priority and search text, and the
    /// tags and background notes already applied to the selection are excluded (no exclusion
    /// when nothing is applied).</summary>
    private void SyncAnnotationControls()
    {
        // With no selection, both picker texts are set to empty, which clears any seed left by the
        // previous open.
        var selectionText = PartEditor.SelectionLength > 0 ? PartEditor.SelectedText : string.Empty;
        PartEditAnnotationPicker.PriorityText = selectionText;
        PartEditAnnotationPicker.SeedSearchText = selectionText;

        var appliedTags = PartEditor.MentionTagIdsOnSelection();
        var appliedNotes = PartEditor.MentionNoteIdsOnSelection();
        // A null predicate when nothing is applied means the picker excludes nothing. Tags and
        // notes are kept in separate id sets, so an id only excludes a choice of its own kind.
        PartEditAnnotationPicker.ExcludeEntity = appliedTags.Count == 0 && appliedNotes.Count == 0
            ? null
            : entity => entity switch
            {
                ArcEntityChoice choice => appliedTags.Contains(choice.Id),
                BackgroundNoteChoice choice => appliedNotes.Contains(choice.Id),
                _ => false,
            };
    }

    /// <summary>Fires when a selection gesture wants the user to annotate the selection. Sets up
    /// for creating a new annotation and opens the popup composer.</summary>
    private void OnAnnotateRequested()
    {
        if (PartEditor.SelectionLength <= 0)
        {
            return;
        }
        // Clearing the edit id here matters because CommitAnnotateComposerOnClose checks the
        // pending create first. A stale edit id would otherwise survive into the next close.
        _editingAnnotationId = null;
        _pendingCreateSpan = (PartEditor.SelectionStart, PartEditor.SelectionLength);
        SyncAnnotationControls();
        PartEditAnnotationComposer.CommentBox.Text = string.Empty;
        PartEditAnnotationPicker.SelectedItem = null;
        PartEditAnnotationComposer.RemoveButton.IsVisible = false;
        PartEditAnnotationPopup.IsOpen = true;
    }

    /// <summary>Test-only seam: invoke the same annotate gesture the editor's
    /// <c>AnnotateRequested</c> fires on a right-click selection, so a headless test
    /// can open the surface's annotation composer popup.</summary>
    internal void RaiseAnnotateRequestedForTests() => OnAnnotateRequested();

    /// <summary>Test-only handles on the annotation composer parts so headless tests can assert
    /// on visual state (popup state, picker selection, comment text, remove-button visibility).</summary>
    internal Avalonia.Controls.Primitives.Popup AnnotateComposerPopupForTests => PartEditAnnotationPopup;
    internal Elvoro.AvaloniaUI.Shared.Picker.EntityPickerControl AnnotateComposerPickerForTests => PartEditAnnotationPicker;
    internal TextBox AnnotateComposerCommentBoxForTests => PartEditAnnotationComposer.CommentBox;
    internal Button AnnotateComposerRemoveButtonForTests => PartEditAnnotationComposer.RemoveButton;

    /// <summary>Fires when the user wants to edit an existing annotation's content. Looks the
    /// annotation up in the editor and opens the composer on it.</summary>
    private void OnEditAnnotationContentRequested(AnnotationId annotationId)
    {
        var annotation = PartEditor.FindAnnotationForEdit(annotationId);
        if (annotation is null)
        {
            return;
        }
        // Create and edit are mutually exclusive. Clearing the pending span keeps a close from
        // creating a new annotation instead of editing this one.
        _pendingCreateSpan = null;
        _editingAnnotationId = annotationId;
        PartEditAnnotationComposer.CommentBox.Text = annotation.Comment;
        PartEditAnnotationPicker.SelectedItem = FindAnnotationChoice(annotation);
        PartEditAnnotationComposer.RemoveButton.IsVisible = true;
        PartEditAnnotationPopup.IsOpen = true;
    }

    /// <summary>Finds the picker item matching an existing annotation's tag or background note,
    /// or <see langword="null"/> when the picker has no such item.</summary>
    private IPickerEntity? FindAnnotationChoice(TextAnnotation annotation)
    {
        if (PartEditAnnotationPicker.ItemsSource is not System.Collections.Generic.IEnumerable<IPickerEntity> items)
        {
            return null;
        }
        // An annotation with a tag id is matched only against tag choices. Any other annotation is
        // matched against note choices by its note id, which may be null.
        return annotation.TagId is { } tagId
            ? items.OfType<ArcEntityChoice>().FirstOrDefault(choice => choice.Id == tagId)
            : items.OfType<BackgroundNoteChoice>().FirstOrDefault(choice => choice.Id == annotation.NoteId);
    }

    private void OnEditAnnotationRemoveClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_editingAnnotationId is not { } annotationId)
        {
            return;
        }

        // The edit id is cleared before the popup closes. When the close handler then runs, it
        // finds neither a pending create nor an edit, and commits nothing.
        _editingAnnotationId = null;
        PartEditor.RemoveAnnotationById(annotationId);
        PartEditAnnotationPopup.IsOpen = false;
        Pane!.RefreshAnnotationInbox();
    }

    /// <summary>Commits the composer's state (picker + comment) when the popup closes: a pending
    /// create goes through <see cref="CommitCreateFromComposer"/>, an edit applies the picked
    /// target and comment to the existing annotation.</summary>
    private void CommitAnnotateComposerOnClose()
    {
        if (_pendingCreateSpan is { } span)
        {
            CommitCreateFromComposer(span);
            return;
        }
        if (_editingAnnotationId is not { } annotationId)
        {
            return;
        }
        // The id is cleared even when the edit is abandoned below, so a later close cannot reapply
        // it.
        _editingAnnotationId = null;
        var comment = PartEditAnnotationComposer.CommentBox.Text ?? string.Empty;
        var (tagTarget, noteTarget) = ReadPickedTarget();
        // With nothing picked, the edit is dropped entirely. The typed comment is lost rather than
        // saved without a target.
        if (tagTarget is null && noteTarget is null)
        {
            return;
        }
        PartEditor.CommitAnnotationContentEdit(annotationId, tagTarget, noteTarget, comment);
        Pane!.RefreshAnnotationInbox();
    }

    /// <summary>Creates the annotation from the composer's picked target and comment.</summary>
    private void CommitCreateFromComposer((int start, int length) span)
    {
        // The pending span is consumed up front, so an early return still leaves no create hanging
        // for the next close.
        _pendingCreateSpan = null;
        var comment = PartEditAnnotationComposer.CommentBox.Text ?? string.Empty;
        var (tagTarget, noteTarget) = ReadPickedTarget();
        // This rejects both a combined target and an empty one. The popup closes without creating
        // anything.
        if (tagTarget is { } tagId && noteTarget is not null
            || tagTarget is null && noteTarget is null)
        {
            // Belt-and-braces: the picker only emits one target; refuse to fake a combined create.
            return;
        }
        if (tagTarget is { } t)
        {
            PartEditor.CreateAnnotationWithComment(t, span.start, span.length, comment);
        }
        else if (noteTarget is { } n)
        {
            PartEditor.CreateNoteAnnotationWithComment(n, span.start, span.length, comment);
        }
        Pane!.RefreshAnnotationInbox();
    }

    /// <summary>Reads the picker's currently-selected target, returning a Tag- or Note-id
    /// (the other null) or both null when nothing is picked. Resets the picker's selection
    /// afterward.</summary>
    private (TagId? Tag, BackgroundNoteId? Note) ReadPickedTarget()
    {
        var picked = PartEditAnnotationPicker.SelectedItem;
        // Reading the target also clears the selection, so every call after the first returns
        // (null, null).
        PartEditAnnotationPicker.SelectedItem = null;
        return picked switch
        {
            ArcEntityChoice arc => (arc.Id, null),
            BackgroundNoteChoice note => (null, note.Id),
            _ => (null, null),
        };
    }

    /// <summary>A suggestion was accepted from the annotation inbox: create a tag for it and
    /// refresh the inbox.</summary>
    private void OnCreateAnnotationSuggestionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AnnotationInboxSuggestionVm suggestion })
        {
            return;
        }
        // A null tag id means no tag was made. In that case the inbox is left as it is.
        var tagId = Pane!.CreateTagForSuggestion(suggestion);
        if (tagId is null)
        {
            return;
        }
        Pane.RefreshAnnotationInbox();
    }

    /// <summary>A suggestion was dismissed from the annotation inbox.</summary>
    private void OnDismissAnnotationSuggestionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button { Tag: AnnotationInboxSuggestionVm suggestion })
        {
            Pane!.DismissAnnotationSuggestion(suggestion);
        }
    }

    /// <summary>The add-comment gesture on a selection opens the comment flyout.</summary>
    private void OnProseKeyDown(object? sender, KeyEventArgs e)
    {
        if (_gestures is null)
        {
            return;
        }

        if (!_gestures.AddComment.Matches(e))
        {
            return;
        }
        if (PartEditor.SelectionLength <= 0)
        {
            return;
        }
        ShowCommentFlyout(PartEditor, PartEditor.SelectionStart, PartEditor.SelectionLength);
        e.Handled = true;
    }

    /// <summary>Opens the same comment flyout as the keyboard gesture for the given span.</summary>
    private void ShowCommentFlyoutForSpan(int start, int length)
        => ShowCommentFlyout(PartEditor, start, length);

    /// <summary>Opens a small flyout anchored to <paramref name="anchor"/> for commenting
    /// on the prose span <c>[start, start + length)</c>.</summary>
    private void ShowCommentFlyout(Control anchor, int start, int length)
    {
        // The span must be non-empty and fit inside the current text. For example, with start 10,
        // length 5 and a text length of 12, nothing opens.
        if (_pane is null || length <= 0 || start + length > PartEditor.TextLength)
        {
            return;
        }
        var box = new TextBox { PlaceholderText = "Comment…", AcceptsReturn = false, MinWidth = 240, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Flyout? flyout = null;
        box.KeyDown += (_, k) =>
        {
            if (k.Key == Key.Return)
            {
                var text = (box.Text ?? string.Empty).Trim();
                if (text.Length > 0)
                {
                    // start and length are captured when the flyout opens. Edits made while it is
                    // open are not re-mapped onto that span.
                    CommitDraft();              // so the comment's anchor maps into the editor buffer
                    _pane.AddComment(text, start, length);
                }
                // Return always closes the flyout, even with empty or blank text, in which case no
                // comment is added.
                flyout?.Hide();
                k.Handled = true;
            }
            else if (k.Key == Key.Escape)
            {
                flyout?.Hide();
                k.Handled = true;
            }
        };
        var content = new StackPanel { Spacing = 6, Margin = new Thickness(4), MinWidth = 240 };
        content.Children.Add(new TextBlock { Text = "Comment on the selection", Classes = { "meta" } });
        content.Children.Add(box);
        content.Children.Add(new TextBlock { Text = "Enter to add · Esc to cancel", Classes = { "caption" } });
        flyout = new Flyout { Content = content, Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.ShowAt(anchor);
        box.Focus();
    }

    /// <summary>Moves the caret to the comment's position in the prose, scrolls it into view and
    /// focuses the prose.</summary>
    private void ScrollToComment(DraftCommentId commentId)
    {
        if (_pane is null)
        {
            return;
        }

        // Resolve the comment's live position: its anchored span's current start, or the stored
        // Start when the span has died.
        var offset = PartEditor.TryGetSpan(commentId.Value) is { } span
            ? span.Start
            : _pane.Comments.FirstOrDefault(comment => comment.Id == commentId) is { } comment ? comment.Start : -1;
        if (offset < 0)
        {
            return;
        }

        // Clamp to the current text length; the deliberate move runs with the caret handlers
        // detached so it does not re-run comment selection.
        offset = System.Math.Min(offset, PartEditor.TextLength);
        WithCaretMoveHandlersDetached(() =>
        {
            PartEditor.CaretOffset = offset;
            PartEditor.ScrollToOffset(offset);
            PartEditor.FocusProse();
        });
    }

    private void OnTakeSnapshotClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_pane is null)
        {
            return;
        }

        // Commit the in-flight draft first so the snapshot captures the latest text.
        CommitDraft();
        // The null argument leaves the snapshot without a name passed in here.
        _pane.TakeSnapshot(null);
    }

    private void OnViewSnapshotRequested(DraftSnapshotId snapshotId)
    {
        var snapshot = _pane?.FindSnapshot(snapshotId);
        if (snapshot is null)
        {
            return;
        }

        // Close the snapshot menu flyout the gesture came from before swapping the surface.
        ((ActiveSnapshotsButton.Flyout as Flyout))?.Hide();

        // The snapshot's UTC time is shown in the machine's local time zone.
        var leftTitle = $"{snapshot.Name} · {snapshot.CreatedUtc.ToLocalTime():MMM d, yyyy · HH:mm}";
        var rightTitle = "Current · " + _pane!.Title;
        var settings = _pane.Settings.Current;
        PartSnapshotComparison.Initialize(
            rightTitle,
            PartEditor.Text ?? string.Empty,
            leftTitle,
            snapshot.Text,
            settings.DraftFontSize,
            ResolveDraftFontFamily(settings.DraftFontFamily),
            settings.DraftLineSpacing);
        PartEditorHost.IsVisible = false;
        PartSnapshotComparison.IsVisible = true;
        PartSnapshotComparison.Focus();
    }

    /// <summary>Swaps back from the open comparison surface to the inline prose editor, optionally
    /// restoring focus to the prose at background priority.</summary>
    private void CloseSnapshotComparison(bool restoreFocus)
    {
        // Returning early makes repeated closes harmless, and keeps a close from pulling focus
        // when no comparison is showing.
        if (!PartSnapshotComparison.IsVisible)
        {
            return;
        }
        PartSnapshotComparison.IsVisible = false;
        PartEditorHost.IsVisible = true;
        if (restoreFocus)
        {
            // Focus is posted at background priority so it runs after the visibility swap has been
            // processed.
            Dispatcher.UIThread.Post(PartEditor.FocusProse, DispatcherPriority.Background);
        }
    }
}
