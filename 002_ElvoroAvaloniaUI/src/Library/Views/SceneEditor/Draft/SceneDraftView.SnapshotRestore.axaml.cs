/*
 * Manages the draft view's attach and detach lifecycle, annotation toggles and snapshot restores.
 * Attaching sets the attached flag and refreshes live subscriptions. Detaching records the draft
 * position, drops subscriptions and reader-mark flash state, then commits the draft. A snapshot
 * restore first asks for confirmation in a flyout, then commits pending edits and hands the
 * restore to the pane. Document snapshot and comment commands go through the editor's undo
 * machinery so that they share one undo stack with text edits.
 */
using System;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

public partial class SceneDraftView : UserControl
{
    private static readonly TimeSpan ReaderMarkFlashDuration = TimeSpan.FromMilliseconds(1400);

    private void OnSnapshotComparisonClosed() =>
        CloseSnapshotComparison(true);

    private void OnShowAnnotationsToggled(object? sender, RoutedEventArgs e) =>
        ToggleShowAnnotations(PartShowAnnotationsToggle.IsChecked == true);

    private void OnShowAnnotationsOverflowToggled(object? sender, RoutedEventArgs e) =>
        ToggleShowAnnotations(PartShowAnnotationsOverflowToggle.IsChecked == true);

    /// <summary>
    /// Returns the id of the reader mark currently flashing, or null when none is; detaching resets
    /// it to null.
    /// </summary>
    private Guid? OnReaderMarkPointerChanged() => _flashedReaderMarkId;

    private void OnReaderMarkPointerMoved(object? sender, PointerEventArgs e) => ClearReaderMarkTooltip();

    private void OnAnnotateEntityRefreshRequested(object? sender, EventArgs e) => SyncAnnotationControls();

    private void OnAnnotateComposerCancelRequested(object? sender, RoutedEventArgs e) =>
        PartEditAnnotationPopup.IsOpen = false;

    private void OnAnnotateComposerClosed(object? sender, EventArgs e) =>
        CommitAnnotateComposerOnClose();

    private void OnViewAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttached = true;
        RefreshLiveSubscriptions();
    }

    private void OnViewDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The position is recorded while the view still counts as attached, and the draft is
        // committed only after subscriptions and flash state are torn down.
        RecordDraftPosition();
        _isAttached = false;
        _subs.UnsubscribeAll();
        _readerMarkFlash.Stop();
        _flashedReaderMarkId = null;
        ClearReaderMarkTooltip();
        CommitDraft();
    }

    private void OnRestoreSnapshotRequested(DraftSnapshotId snapshotId)
    {
        // A null pane or an id the pane cannot find ends the request with no prompt shown.
        DraftSnapshot? snapshot = _pane?.FindSnapshot(snapshotId);
        if (snapshot is null)
        {
            return;
        }

        var anchor = ActiveSnapshotsButton;
        // The snapshot list's open flyout is hidden so that only the confirmation flyout is shown
        // on the same button.
        if (anchor.Flyout is Flyout openFlyout)
        {
            openFlyout.Hide();
        }

        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(8), MaxWidth = 320 };
        stack.Children.Add(new TextBlock
        {
            Text = "Restore “" + snapshot.Name + "”?",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "This replaces the current draft with the frozen copy. You can undo it (Ctrl+Z).",
            Classes = { "meta" },
            TextWrapping = TextWrapping.Wrap,
        });

        // Declared before the buttons so their click handlers capture the variable; it is assigned
        // further down, before the flyout is shown and can be clicked.
        Flyout? flyout = null;
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        var cancel = new Button { Content = "Cancel", Classes = { "tool" }, Padding = new Thickness(9, 2) };
        cancel.Click += (_, _) => flyout?.Hide();
        var restore = new Button
        {
            Content = "Restore",
            Classes = { "tool" },
            Padding = new Thickness(9, 2),
            Foreground = ThemeBrush.Resolve("AccentTextFillColorPrimaryBrush"),
        };
        restore.Click += (_, _) =>
        {
            flyout?.Hide();
            // Pending typed edits are committed before the pane replaces the draft with the frozen
            // copy.
            CommitDraft();
            _pane!.RestoreSnapshot(snapshotId);
        };
        actions.Children.Add(cancel);
        actions.Children.Add(restore);
        stack.Children.Add(actions);

        flyout = new Flyout { Content = stack, Placement = PlacementMode.BottomEdgeAlignedRight };
        flyout.ShowAt(anchor, true);
    }

    private void ExecuteDocumentSnapshotRestore(Command command)
    {
        // Copied into a local so that the three delegates keep using this pane even if the field
        // changes later.
        var pane = _pane;
        if (pane is null)
        {
            return;
        }

        // The editor owns this undo entry: the first delegate runs the command now, and the other
        // two run on later undo and redo.
        PartEditor.ExecuteDocumentOwnedMutation(
            () => pane.ExecuteDocumentSnapshotCommand(command),
            () => pane.UndoDocumentSnapshotCommand(command),
            () => pane.RedoDocumentSnapshotCommand(command));
    }

    private void RegisterDocumentCommentUndo(Command command)
    {
        var pane = _pane;
        if (pane is null)
        {
            return;
        }

        // Only an undo/redo pair is registered here; the comment command itself is not executed by
        // this method.
        PartEditor.PushSpanUndo(
            () =>
            {
                // Keep any typed story successor ordered before the comment
                // operation in the shared editor undo stack.
                CommitDraft();
                pane.UndoDocumentCommentCommand(command);
            },
            () =>
            {
                // Redo commits the draft first as well, keeping the same order as undo.
                CommitDraft();
                pane.RedoDocumentCommentCommand(command);
            });
    }
}
