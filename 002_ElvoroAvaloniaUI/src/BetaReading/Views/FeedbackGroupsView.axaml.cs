/*
 * Hosts the Beta Reading rail: a tree of feedback groups, the version nodes nested under them and
 * reading receipts, next to an import bin whose list feeds drags into the tree. Right-click,
 * overflow buttons and double-click all start from a hit-tested source and climb the visual tree
 * to the nearest receipt, version or group data context, then either build a flyout or open an
 * inline editor. A rename switches the row into its editor and posts focus for later; the rename
 * slot's commit or cancel event then bubbles back to the tree to finish it through the view model.
 * While a view model is bound, the view lends it callbacks for picking files, choosing an import
 * target and confirming destructive actions, and takes them back on unbind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// The Beta Reading rail: a tree of feedback groups beside a bin of imported files that drag
/// into it.
/// </summary>
public partial class FeedbackGroupsView : BoundViewControl<BetaReadingViewModel>
{
    public FeedbackGroupsView()
    {
        InitializeComponent();
        // The tunnel phase runs before the rows see the press, so a right-button press is marked
        // handled here and handlers that ignore handled events do not act on it.
        GroupTree.AddHandler(
            PointerPressedEvent,
            OnRightClickPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);

        // Direct plus Bubble catches requests raised on the tree itself (empty strip space) as
        // well as those bubbling up from any row.
        GroupTree.AddHandler(
            ContextRequestedEvent,
            OnRowContextRequested,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);

        // Inline rename events raised by the rename slots.
        GroupTree.AddHandler(
            InlineRenameSlot.RenameCommittedEvent,
            OnRenameCommitted,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);

        GroupTree.AddHandler(
            InlineRenameSlot.RenameCanceledEvent,
            OnRenameCanceled,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: false);

        // A plain event subscription, so double taps already handled by a child never reach
        // OnGroupDoubleTapped.
        GroupTree.DoubleTapped += OnGroupDoubleTapped;

        // The bin drags out of its own list; the tree drops into it.
        TreeReorder.SetDragSource(GroupTree, ImportBinList);
    }

    protected override void OnViewModelBound(BetaReadingViewModel vm)
    {
        // These callbacks and the rename event are the view model's only way into dialogs and the
        // editor; each is set here and undone one for one in OnViewModelUnbound.
        vm.ImportDelegate = ImportFromFilesAsync;
        vm.ImportTargetDelegate = ChooseImportTargetAsync;
        vm.DestructiveConfirm = ShowDestructiveConfirmAsync;
        vm.InlineRenameRequested += BeginRename;
    }

    protected override void OnViewModelUnbound(BetaReadingViewModel vm)
    {
        // Clearing the delegates and unsubscribing drops the view model's references to this view
        // once it is no longer bound.
        vm.ImportDelegate = null;
        vm.ImportTargetDelegate = null;
        vm.DestructiveConfirm = null;
        vm.InlineRenameRequested -= BeginRename;
    }

    /// <summary>
    /// Double clicking a group's label opens the inline editor.
    /// </summary>
    private void OnGroupDoubleTapped(object? sender, TappedEventArgs eventArgs)
    {
        // A double tap inside an open editor, such as selecting a word, stays with the text box.
        if (eventArgs.Source is TextBox)
        {
            return;
        }

        // Receipt rows have no inline rename, so a double tap on one does nothing here.
        if (ReceiptFrom(eventArgs.Source) is not null)
        {
            return;
        }

        // A version row opens its own inline rename, not the group's.
        if (VersionFrom(eventArgs.Source) is { IsRenameable: true } version)
        {
            BeginVersionRename(version);
            eventArgs.Handled = true;
            return;
        }

        // Groups that are not renameable fall through unhandled.
        if (GroupFrom(eventArgs.Source) is not { IsRenameable: true } group)
        {
            return;
        }

        BeginRename(group);
        eventArgs.Handled = true;
    }

    private static void OnRightClickPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        // Only the right button counts; left and middle presses pass through untouched.
        if (sender is Control control && eventArgs.GetCurrentPoint(control).Properties.IsRightButtonPressed)
        {
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Right click opens the menu of the nearest row: a reading receipt first, then a version,
    /// then a group. Empty strip space keeps the creation menu.
    /// </summary>
    private void OnRowContextRequested(object? sender, ContextRequestedEventArgs eventArgs)
    {
        // The order goes from most specific to least; the first match shows its menu and returns,
        // even if that menu fails to open.
        if (ReceiptFrom(eventArgs.Source) is { } receipt)
        {
            if (ShowReceiptMenu(receipt))
            {
                eventArgs.Handled = true;
            }

            return;
        }

        // A version before its group: it sits nested under one.
        if (VersionFrom(eventArgs.Source) is { } version)
        {
            if (ShowVersionMenu(version))
            {
                eventArgs.Handled = true;
            }

            return;
        }

        if (GroupFrom(eventArgs.Source) is { } group)
        {
            if (ShowGroupMenu(group))
            {
                eventArgs.Handled = true;
            }

            return;
        }

        // No row was hit, so the rail menu with only "Add group" is offered.
        if (ShowRailMenu())
        {
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Global commands stay reachable from empty strip space.
    /// </summary>
    private bool ShowRailMenu()
    {
        var vm = Vm;
        // A null flyout means nothing opened, and the false result leaves the request unhandled.
        return vm is not null && ContextFlyouts.Show(GroupTree, NewGroupItem(vm)) is not null;
    }

    private static Control NewGroupItem(BetaReadingViewModel vm) =>
        ContextFlyouts.Item("Add group", vm.CreateFeedbackGroupCommand);

    private void OnGroupOverflowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (GroupFrom(sender) is { } group)
        {
            ShowGroupMenu(group);
        }

        eventArgs.Handled = true;
    }

    private void OnRenameSelectedGroupClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (Vm?.SelectedFeedbackGroupSummary is { IsRenameable: true } group)
        {
            BeginRename(group);
        }

        eventArgs.Handled = true;
    }

    private bool ShowGroupMenu(BetaFeedbackGroupSummaryVm group)
    {
        var vm = Vm;
        if (vm is null)
        {
            return false;
        }

        // The clear and delete commands below are passed no parameter, so the selection set here
        // is what links them to the clicked group.
        vm.SelectedRailItem = group;

        // Every group menu starts with "Add group" so creation stays reachable when the strip has
        // no empty space left.
        var items = new List<Control> { NewGroupItem(vm), new Separator() };

        // A group that is not renameable gets neither Rename nor Delete, only Add and Clear.
        if (group.IsRenameable)
        {
            items.Add(ContextFlyouts.Item("Rename", () => BeginRename(group)));
            items.Add(new Separator());
        }

        items.Add(ContextFlyouts.Item("Clear imported feedback", vm.ClearImportedFeedbackCommand));

        if (group.IsRenameable)
        {
            items.Add(ContextFlyouts.Item("Delete group", vm.DeleteFeedbackGroupCommand));
        }

        return ContextFlyouts.Show(GroupTree, items) is not null;
    }

    private void OnReceiptOverflowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (ReceiptFrom(sender) is { } receipt)
        {
            ShowReceiptMenu(receipt);
        }

        eventArgs.Handled = true;
    }

    /// <summary>
    /// Acts on the clicked receipt, or on the whole selection when the clicked receipt is part of
    /// a multi-selection.
    /// </summary>
    private bool ShowReceiptMenu(BetaFeedbackReceiptVm receipt)
    {
        if (Vm is not { } vm)
        {
            return false;
        }

        vm.SelectedRailItem = receipt;
        // A null SelectedItems gives an empty list, and DistinctBy keeps one entry per ReceiptId.
        var selected = GroupTree.SelectedItems?
            .OfType<BetaFeedbackReceiptVm>()
            .DistinctBy(selected => selected.ReceiptId)
            .ToList()
            ?? new List<BetaFeedbackReceiptVm>();
        // The bulk menu appears only when two or more distinct receipts are selected and the
        // clicked one is among them; with receipts A and B selected and C right-clicked, C alone
        // is targeted.
        if (selected.Count <= 1 || !selected.Contains(receipt))
        {
            var itemsWithoutBulk = new List<Control>
            {
                ContextFlyouts.Item("Move to group…", vm.MoveImportedSheetCommand, receipt),
                new Separator(),
                ContextFlyouts.Item("Remove this file", vm.RemoveImportedSheetCommand, receipt)
            };
            return ContextFlyouts.Show(GroupTree, itemsWithoutBulk) is not null;
        }

        // With three receipts selected the items read "Move 3 files to group…" and "Remove 3
        // files", and both commands receive the whole list.
        return ContextFlyouts.Show(
            GroupTree,
            ContextFlyouts.Item($"Move {selected.Count:N0} files to group…", vm.MoveImportedSheetsCommand, selected),
            new Separator(),
            ContextFlyouts.Item($"Remove {selected.Count:N0} files", vm.RemoveImportedSheetsCommand, selected)) is not null;
    }

    private static BetaFeedbackReceiptVm? ReceiptFrom(object? source) =>
        VisualTreeSearch.FindAncestorDataContext<BetaFeedbackReceiptVm>(source);

    /// <summary>
    /// A version row's overflow: rename and remove all, on the same flyout the group uses.
    /// </summary>
    private void OnVersionOverflowClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (VersionFrom(sender) is { } version)
        {
            ShowVersionMenu(version);
        }

        eventArgs.Handled = true;
    }

    private bool ShowVersionMenu(BetaFeedbackVersionNodeVm version)
    {
        if (Vm is not { } vm)
        {
            return false;
        }

        vm.SelectedRailItem = version;

        var items = new List<Control>
        {
            ContextFlyouts.Item("Rename", () => BeginVersionRename(version)),
            new Separator(),
            ContextFlyouts.Item("Remove all", vm.RemoveVersionFilesCommand, version)
        };

        return ContextFlyouts.Show(GroupTree, items) is not null;
    }

    private static BetaFeedbackVersionNodeVm? VersionFrom(object? source) =>
        VisualTreeSearch.FindAncestorDataContext<BetaFeedbackVersionNodeVm>(source);

    /// <summary>
    /// Starts a group's inline rename: switches the row to its editor now, then focuses the box
    /// once layout has run.
    /// </summary>
    private void BeginRename(BetaFeedbackGroupSummaryVm group)
    {
        // The editor starts from the current label, so committing without typing resubmits the
        // same name.
        group.EditingName = group.Label;
        group.IsEditing = true;

        // The editor box exists only once IsEditing has been laid out, so focus is posted at
        // Loaded priority instead of being set now.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => FocusRenameBox(group),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void FocusRenameBox(BetaFeedbackGroupSummaryVm group) =>
        VisualTreeSearch.FocusNamedBox(this, "GroupRenameBox", group);

    /// <summary>
    /// Starts a version's inline rename with the same switch-then-focus the group uses.
    /// </summary>
    private void BeginVersionRename(BetaFeedbackVersionNodeVm version)
    {
        // The version's stored package name is preferred; without one the short identity text
        // seeds the editor.
        version.EditingName = version.Facts.PackageName ?? BetaVersionIdentity.ShortFacts(version.Facts);
        version.IsEditing = true;

        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => FocusVersionRenameBox(version),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void FocusVersionRenameBox(BetaFeedbackVersionNodeVm version) =>
        VisualTreeSearch.FocusNamedBox(this, "VersionRenameBox", version);

    private void OnRenameCommitted(object? sender, InlineRenameEventArgs eventArgs)
    {
        // A version commits against its own stored version.
        if (eventArgs.Item is BetaFeedbackVersionNodeVm version && version.IsEditing)
        {
            version.IsEditing = false;
            Vm?.CommitFeedbackVersionRename(version.VersionId, version.EditingName);
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Item is not BetaFeedbackGroupSummaryVm group || !group.IsEditing)
        {
            return;
        }

        // A group commit needs a GroupId; without one nothing is sent.
        if (group.GroupId is not { } groupId)
        {
            return;
        }

        // Editing is switched off before the view model is called, so the row leaves its editor
        // whatever the commit does.
        group.IsEditing = false;

        Vm?.CommitFeedbackGroupRename(groupId, group.EditingName);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Cancel has no IsEditing check, so it always resets the text to the stored name and closes
    /// the editor.
    /// </summary>
    private static void OnRenameCanceled(object? sender, InlineRenameEventArgs eventArgs)
    {
        // Cancel restores the version's own name, never the group's.
        if (eventArgs.Item is BetaFeedbackVersionNodeVm version)
        {
            version.EditingName = version.Facts.PackageName ?? BetaVersionIdentity.ShortFacts(version.Facts);
            version.IsEditing = false;
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Item is not BetaFeedbackGroupSummaryVm group)
        {
            return;
        }

        group.EditingName = group.Label;
        group.IsEditing = false;
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Climbs the visual tree from the hit-tested source to a <see cref="BetaFeedbackGroupSummaryVm"/>.
    /// A row's overflow button is a child of that row, so the same walk serves its click.
    /// </summary>
    private static BetaFeedbackGroupSummaryVm? GroupFrom(object? source) =>
        VisualTreeSearch.FindAncestorDataContext<BetaFeedbackGroupSummaryVm>(source);

    private async Task<IReadOnlyList<BetaFeedbackImportFile>?> ImportFromFilesAsync()
    {
        // Without a top level or storage provider there is no picker, and null is returned as if
        // the user cancelled.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Reader Responses",
            AllowMultiple = true,
            FileTypeFilter = new[] { ReviewedPackageFileType }
        });

        // A dismissed picker returns zero files, reported as null rather than an empty list.
        if (picked.Count == 0)
        {
            return null;
        }

        // Files with no local path are dropped, so this can return an empty list when every picked
        // file lacks one.
        return picked
            .Select(file => (Name: file.Name, Path: file.TryGetLocalPath()))
            .Where(file => !string.IsNullOrWhiteSpace(file.Path))
            .Select(file => new BetaFeedbackImportFile(file.Name, file.Path!))
            .ToList();
    }

    /// <summary>
    /// A single shared filter limiting the picker to files matching "*.thrv".
    /// </summary>
    private static readonly FilePickerFileType ReviewedPackageFileType = new("Elvoro reviewed package")
    {
        Patterns = new[] { "*.thrv" }
    };

    private Task<BetaImportTargetChoice> ChooseImportTargetAsync(BetaImportTargetRequest request)
    {
        // The top level may be null here; the dialog receives it as is.
        return BetaImportTargetDialog.ChooseAsync(
            TopLevel.GetTopLevel(this),
            request);
    }

    private async Task<bool> ShowDestructiveConfirmAsync(string title, string body, string confirmText)
    {
        var result = await MessageDialog.ConfirmAsync(
            TopLevel.GetTopLevel(this),
            title,
            body,
            confirmText,
            cancelText: "Cancel",
            tone: MessageTone.Warning);
        // Only the primary button counts as confirmation; Cancel or any other result returns
        // false.
        return result == MessageResult.Primary;
    }
}
