using System.ComponentModel;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.Views.Nav;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Enums;
using Microsoft.Extensions.Logging;

namespace Elvoro.AvaloniaUI.Library.Views;

public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    private readonly List<ScrollViewer> _hookedScrollViewers = [];
    private double _binWidthAddedToNavColumn;
    private Control? _activeEditorWidthGrip;
    private double _editorWidthDragStartX;
    private double _editorWidthDragStartWidth;
    private double _editorWidthDragMaximum;
    private double _preferredEditorWidth;
    private IDisposable? _liveEditCommitRegistration;

    public LibraryControl() : base()
    {
        InitializeComponent();
        HookEditorPane();
        HookNavigator();

        // Keep the navigator's dynamic MaxWidth in step with the shell width: when the section
        // first becomes visible (or the window resizes) its Bounds.Width is what seeds the cap.
        NavigatorGrid.SizeChanged += (_, _) => RefreshNavColumnMax();
        // When the drawer, whole navigator, or shell is resized, refresh its dynamic MaxWidth from the latest bounds.
        NavigationGrid.SizeChanged += (_, _) => RefreshBinDrawerMax();
        PartEditorWidthViewport.SizeChanged += (_, _) => RefreshEditorWidth();
        WireEditorWidthGrip(PartLeftEditorWidthGrip, -1);
        WireEditorWidthGrip(PartRightEditorWidthGrip, 1);
        // The post waits for layout so the viewport has real bounds before the first sizing.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(RefreshEditorWidth, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Hooks one resize grip to the editor host. Only one grip drives a drag at a time, tracked by
    /// _activeEditorWidthGrip.
    /// </summary>
    private void WireEditorWidthGrip(Control grip, double sign)
    {
        grip.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(grip).Properties.IsLeftButtonPressed)
                return;

            _activeEditorWidthGrip = grip;
            // The position is taken against the top level rather than the grip, because the grip
            // moves as the pane resizes and would skew the delta. Falls back to this control when
            // no top level is found.
            _editorWidthDragStartX = args.GetPosition((Visual?)TopLevel.GetTopLevel(grip) ?? this).X;
            // The start width and the maximum are fixed at press time, so the whole drag is
            // measured against one baseline.
            _editorWidthDragStartWidth = ActiveEditorHost.Bounds.Width;
            _editorWidthDragMaximum = AvailableEditorWidth();
            // Pointer capture keeps move and release events coming to this grip even when the
            // pointer leaves it during a fast drag.
            args.Pointer.Capture(grip);
            args.Handled = true;
        };
        grip.PointerMoved += (_, args) =>
        {
            // Ignores moves from a grip that is not the one pressed, and moves made while there is
            // no room to grow (maximum of zero or less).
            if (!ReferenceEquals(_activeEditorWidthGrip, grip) || _editorWidthDragMaximum <= 0d)
                return;

            var deltaX = args.GetPosition((Visual?)TopLevel.GetTopLevel(grip) ?? this).X - _editorWidthDragStartX;
            // The 480 floor gives way to the maximum when less room is available, so Math.Clamp
            // never gets a minimum above its maximum.
            var minimum = Math.Min(480d, _editorWidthDragMaximum);
            // Width changes by twice the pointer travel because the editor pane sits centred, so
            // dragging one edge moves both edges. sign flips direction for the left and right
            // grips. Example: start 600, pointer moves 50 right on a right grip (sign 1) gives
            // 700.
            _preferredEditorWidth = Math.Clamp(_editorWidthDragStartWidth + sign * 2d * deltaX, minimum, _editorWidthDragMaximum);
            ActiveEditorHost.Width = _preferredEditorWidth;
        };
        grip.PointerReleased += (_, args) =>
        {
            if (!ReferenceEquals(_activeEditorWidthGrip, grip))
                return;

            _activeEditorWidthGrip = null;
            args.Pointer.Capture(null);
        };
        // Capture can be lost without a release, for example when the window loses focus; the drag
        // state is cleared so later moves are ignored.
        grip.PointerCaptureLost += (_, _) =>
        {
            if (ReferenceEquals(_activeEditorWidthGrip, grip))
                _activeEditorWidthGrip = null;
        };
    }

    private void RefreshEditorWidth()
    {
        double available = AvailableEditorWidth();
        // Before layout there is no width to work from, so the current width is left as it is.
        if (available <= 0) return;
        ActiveEditorHost.MaxWidth = available;
        double preferredMin = Math.Min(480, available);
        // Zero means the user never dragged, so the editor fills all available space.
        double preferred = _preferredEditorWidth > 0
            ? Math.Clamp(_preferredEditorWidth, preferredMin, available)
            : available;
        // NaN means no width has been set yet. The 0.5 px tolerance avoids setting Width again on
        // every size change when the value is effectively unchanged.
        if (double.IsNaN(ActiveEditorHost.Width) || Math.Abs(ActiveEditorHost.Width - preferred) > 0.5)
            ActiveEditorHost.Width = preferred;
    }

    private double AvailableEditorWidth()
    {
        double minimumPanelWidth = 24;
        double available = PartEditorWidthViewport.Bounds.Width - minimumPanelWidth;
        // For example, a 1000 px viewport gives 976 and a 2000 px viewport gives the 1400 cap. A
        // viewport under 24 px gives 0, which callers treat as not laid out.
        return Math.Min(1400, Math.Max(0, available));
    }

    protected override void OnViewModelBound(LibraryViewModel vm)
    {
        // The registration is kept so unbinding can dispose it and stop commits into a view that
        // is gone.
        _liveEditCommitRegistration = vm.LiveEditCommits?.RegisterLiveEditCommit(CommitVisibleEditorBuffers);
        vm.CommandFailed += OnCommandFailed;
        vm.PropertyChanged += OnVmPropertyChanged;
        // Shell windows own these content-agnostic services; the view just supplies the content.
        vm.ColorPicker = async initial =>
            await ColorPickerDialog.ShowAsync("Pick Colour", initial, TopLevel.GetTopLevel(this));
        vm.ImageAssetPicker = PickImageAssetAsync;
        vm.ImageFilesImporter = async files => await ImportImageFilesAsync(vm, files, AssetKind.Image);
        vm.IconPicker = (kind, ownerColorHex) =>
            PickIconAsync(kind, ownerColorHex);
        vm.DestructiveConfirm = ShowDestructiveConfirmAsync;
        vm.InlineRenameRequested += BeginRename;
        vm.SelectionRevealRequested += OnSelectionRevealRequested;
        vm.TreeReconciling += OnTreeReconciling;
        TreeReorder.SetHandler(NavTree, vm);
        TreeReorder.SetHandler(CategoryRail, vm.CategoryReorderTarget);
        SyncNavColumnForBin(vm);
        // The search box starts expanded when the bound view model already holds search text.
        SetSearchExpanded(!string.IsNullOrEmpty(vm.SearchText));
    }

    protected override void OnViewModelUnbound(LibraryViewModel vm)
    {
        _liveEditCommitRegistration?.Dispose();
        _liveEditCommitRegistration = null;
        vm.CommandFailed -= OnCommandFailed;
        vm.PropertyChanged -= OnVmPropertyChanged;
        vm.InlineRenameRequested -= BeginRename;
        vm.SelectionRevealRequested -= OnSelectionRevealRequested;
        vm.TreeReconciling -= OnTreeReconciling;
        // Clearing the reorder handlers on unbind stops drags from reaching a view model that is
        // no longer bound.
        TreeReorder.SetHandler(NavTree, null);
        TreeReorder.SetHandler(CategoryRail, null);
    }

    private void OnTreeReconciling()
    {
        TreeReorder.CancelActiveDrag(NavTree);
        TreeReorder.CancelActiveDrag(CategoryRail);
        // Editor trees with reordering enabled can hold an active drag too. That drag is cancelled
        // so it cannot be dropped onto a tree that is being rebuilt.
        foreach (var editorTree in EditorPane.GetVisualDescendants().OfType<Control>())
            if (TreeReorder.GetEnabled(editorTree)) TreeReorder.CancelActiveDrag(editorTree);
    }

    private void CommitVisibleEditorBuffers()
    {
        foreach (var editor in this.GetVisualDescendants().OfType<TextEditor>())
            editor.Commit();
        // The list is a snapshot because committing a rename can change the visual tree while it
        // is being walked.
        foreach (var slot in this.GetVisualDescendants().OfType<InlineRenameSlot>().ToList())
            slot.CommitPendingRename();
        // Many elements share one DataContext. Reference-distinct ensures each view model commits
        // once, even if it overrides Equals.
        List<object> dataContexts = [.. this.GetVisualDescendants()
            .OfType<StyledElement>()
            .Select(element => element.DataContext)
            .Where(dataContext => dataContext is not null)
            .Distinct(ReferenceEqualityComparer.Instance)];
        foreach (var committable in dataContexts.OfType<ICommittable>())
            committable.CommitAllEdits();
        foreach (var row in dataContexts.OfType<SceneMetricRowVm>())
            row.CommitText();
    }

    /// <summary>
    /// async void is needed for the event signature. Everything is caught so that a failing dialog
    /// never escapes to the dispatcher.
    /// </summary>
    private async void OnCommandFailed(CommandFailure failure)
    {
        try
        {
            await OnCommandFailedCoreAsync(failure);
        }
        catch (Exception ex)
        {
            Log.LogError("Command-failure notice could not be shown ({ExceptionType})",
                ex.GetType().Name);
        }
    }

    private async Task OnCommandFailedCoreAsync(CommandFailure failure)
    {
        // Rollback-failure first: the user's working set is in an unknown state, and a transient-coded
        // "couldn't complete that change" notice would imply they could safely retry. Surface an
        // explicit "save your work now and reopen" notice and stop.
        if (failure.IsRollbackFailure)
        {
            Log.LogError("Command rollback failure ({ExceptionType})",
                failure.Error.Exception?.GetType().Name ?? "(none)");
            await ShowNoticeAsync("Project state may be inconsistent",
                "A change could not be fully rolled back, so the project may be in an inconsistent state. Use File → Save As now, then reload the project.");
            return;
        }

        // Same fail-stop posture as the rollback-failure early-return above: an InvariantError
        // means a domain-bug shape was caught and the undo history was cleared as a safety net.
        // The user's saved disk state is untouched and their working state is still internally
        // consistent (otherwise we wouldn't have allowed normalization to land), so the right
        // message is "internal error — history cleared, save your work," not the generic
        // blocked-action toast and not the rollback-warning copy (which would falsely imply
        // anything they did before this point is at risk of corruption).
        if (failure.ErrorType == CommandErrorType.InvariantError) {
            Log.LogError("Command invariant failure ({ExceptionType})",
                failure.Error.Exception?.GetType().Name ?? "(none)");
            await ShowNoticeAsync("Something went wrong",
                "An internal error occurred and the undo history was cleared. Your current data is intact, but consider File → Save As to snapshot the current state.");
            return;
        }

        await ShowBlockedAsync(failure.Message);
    }

    private Task ShowBlockedAsync(string message)
    {
        return ShowNoticeAsync("Action blocked",
            string.IsNullOrWhiteSpace(message) ? "The action could not be completed." : message);
    }

    private Task ShowNoticeAsync(string title, string content)
    {
        return MessageDialog.NoticeAsync(TopLevel.GetTopLevel(this), title, content, MessageTone.Warning);
    }

    private async Task<bool> ShowDestructiveConfirmAsync(string title, string body, string confirmText)
    {
        return await MessageDialog.ConfirmAsync(
            TopLevel.GetTopLevel(this), title, body, confirmText, tone: MessageTone.Danger) == MessageResult.Primary;
    }

    // Restore the editor's scroll position after it reloads. Use the dispatcher's async post so the
    // restore always lands after the items panel has realized the new rows; do not force measure/layout
    // during the selection notification, where a later row can still be unrealized and scroll back to top.
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibraryViewModel.ActiveEditor)) { BeginScrollRestore(); return; }
        // Switching category returns the navigator to the top but keeps its horizontal offset. The
        // post waits until the new rows are laid out.
        if (e.PropertyName == nameof(LibraryViewModel.ActiveCategory)) { Dispatcher.UIThread.Post(ResetNavigatorScroll, DispatcherPriority.Loaded); return; }
        if (e.PropertyName == nameof(LibraryViewModel.IsBinOpen) || e.PropertyName == nameof(LibraryViewModel.BinDrawerWidth))
            SyncNavColumnForBin((LibraryViewModel)sender!);
    }

    private void ResetNavigatorScroll()
    {
        var navScrollViewer = NavTree.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        if (navScrollViewer is not null)
            navScrollViewer.Offset = new Vector(navScrollViewer.Offset.X, 0);
    }

    private void OnEditorScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (Vm is null) return;
        // Only the visible viewer records, so a hidden editor's offset cannot overwrite the active
        // one.
        if (sender is not ScrollViewer sv || !sv.IsEffectivelyVisible) return;
        Vm.RecordEditorScroll(sv.Offset.Y);
    }

    private void BeginScrollRestore()
    {
        // Detach first so the reload's own jump to the top is not recorded over the saved offset.
        DetachHookedScrollViewers();
        // Restore twice. The Loaded pass runs once rows are realized, and the Background pass
        // catches rows realized later. Only the second pass reattaches, so the offsets this code
        // sets are never recorded back into the view model as user scrolls.
        Dispatcher.UIThread.Post(() => RestoreEditorScroll(reattach: false), DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(() => RestoreEditorScroll(reattach: true), DispatcherPriority.Background);
    }

    private void RestoreEditorScroll(bool reattach)
    {
        if (Vm is null) return;
        RescanScrollViewers();
        try
        {
            var sv = ActiveEditorScrollViewer();
            if (sv is not null)
                sv.Offset = new Vector(sv.Offset.X, Vm.CurrentEditorScrollOffset());
        }
        finally
        {
            if (reattach) AttachHookedScrollViewers();
        }
    }

    private void RescanScrollViewers()
    {
        // Handlers must come off before the list is cleared, or the old viewers would keep
        // reporting after they are dropped.
        DetachHookedScrollViewers();
        _hookedScrollViewers.Clear();
        _hookedScrollViewers.AddRange(ActiveEditorHost.GetVisualDescendants().OfType<ScrollViewer>());
    }

    private void DetachHookedScrollViewers()
    {
        foreach (var sv in _hookedScrollViewers)
            sv.ScrollChanged -= OnEditorScrollChanged;
    }

    private void AttachHookedScrollViewers()
    {
        foreach (var sv in _hookedScrollViewers)
            sv.ScrollChanged += OnEditorScrollChanged;
    }

    private ScrollViewer? ActiveEditorScrollViewer()
        => _hookedScrollViewers.FirstOrDefault(sv => sv.IsEffectivelyVisible);

    // Widen the navigator column by the bin drawer's width (plus its splitter) while the drawer is open, so the drawer owns
    // its own space rather than sliding over the navigator. The amount already added is tracked so only the delta is applied.
    private void SyncNavColumnForBin(LibraryViewModel vm)
    {
        // The extra 4 px is the splitter. A 200 px drawer adds 204, and closing it subtracts the
        // same 204, because only the change from the tracked amount is applied.
        double target = vm.IsBinOpen ? vm.BinDrawerWidth.Value + 4 : 0;
        double delta = target - _binWidthAddedToNavColumn;
        if (delta == 0) return;
        var navColumn = NavigatorGrid.ColumnDefinitions[0];
        // This treats the current column width as pixels and keeps it in pixel units.
        navColumn.Width = new GridLength(navColumn.Width.Value + delta, GridUnitType.Pixel);
        _binWidthAddedToNavColumn = target;
        RefreshBinDrawerMax();
    }

    // The preserve-one-column adaptation: the navigator column may shrink down to its minimum width (so the category rail
    // collapses to its overflow/search), but never below it — when the card is narrower than navigator + minimum editor, the
    // editor absorbs the reduction (clipping rightward) instead of the navigator narrowing further or spilling off-screen.
    // Recompute on resize because the shell width (and hence the cap) changes with it.
    private void RefreshNavColumnMax()
    {
        var grid = NavigatorGrid;
        var col = grid.ColumnDefinitions[0];
        // For example, a 900 px grid caps the navigator at 696, leaving 4 px for the splitter and
        // 200 for the editor. The cap is never below the column's MinWidth.
        col.MaxWidth = grid.Bounds.Width > 0
            ? Math.Max(col.MinWidth, grid.Bounds.Width - 4 - 200)
            : double.PositiveInfinity;            // not laid out yet — leave unbounded until we know the width
    }

    private void RefreshBinDrawerMax()
    {
        var col = NavigationGrid.ColumnDefinitions[1];
        if (NavigationGrid.Bounds.Width <= 0)
        {
            if (!double.IsPositiveInfinity(col.MaxWidth))
                col.MaxWidth = double.PositiveInfinity;
            return;
        }
        double cap = 180;                 // minimum width for the remaining navigation
        // For example, a 500 px navigation area allows a 320 px drawer. A 300 px area still allows
        // 160.
        double max = Math.Max(160, NavigationGrid.Bounds.Width - cap);   // never below the drawer minimum
        // A cap is applied only while an absolute drawer width exceeds the limit. Otherwise the
        // column is left unbounded so it is not pinned by an old cap.
        double next = col.Width.IsAbsolute && col.Width.Value > max ? max : double.PositiveInfinity;
        if (col.MaxWidth != next) col.MaxWidth = next;
    }

    // The editor pane is itself a sub-shell: right-click the pane's own chrome (or empty area)
    // presents the trait-management flyout. Row content (input editor, metric fields) consumes
    // the ContextRequested first and supplies its own context, so right-clicking a row's text
    // box still gets native edit affordances.
    private void HookEditorPane()
    {
        // The handler also runs for handled events, so focus leaving the pane is seen even when a
        // child control already handled it.
        EditorPane.AddHandler(InputElement.LostFocusEvent, OnEditorPaneLostFocus,
            RoutingStrategies.Bubble, handledEventsToo: true);
        EditorPane.AddHandler(InlineRenameSlot.RenameCommittedEvent, OnTraitRenameCommitted);
        EditorPane.AddHandler(InlineRenameSlot.RenameCanceledEvent, OnTraitRenameCanceled);
        EditorPane.DoubleTapped += OnEditorPaneDoubleTapped;
        EditorPane.AddHandler(InputElement.ContextRequestedEvent, OnTraitTreeContextRequested);
        EditorPane.AddHandler(EditorNavigation.NavigationRequestedEvent, OnEditorNavigationRequested);
    }

    private void OnEditorNavigationRequested(object? sender, EditorNavigationRequestedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        if (e.TagId is { } tagId)
            vm.NavigateToTag(tagId);
        else if (e.SceneId is { } sceneId)
            vm.NavigateToScene(sceneId);
        else if (e.NoteId is { } noteId)
            vm.NavigateToBackgroundNote(noteId);
        else
            return;
        // The event is marked handled only when one of the ids led to a navigation. Otherwise it
        // stays open for other handlers.
        e.Handled = true;
    }

    private Task<ImageAsset?> PickImageAssetAsync(AssetKind kind, string? ownerColorHex, string? weight)
        => PickImageAssetCoreAsync(kind, ownerColorHex, weight, null);

    private void OnMissingAssetContextRequested(object? sender, ContextRequestedEventArgs args)
    {
        // Only an asset that is not available gets the replacement menu. Available assets fall
        // through to the normal context handling.
        if (sender is not Control { } control
            || control.DataContext is not AssetEditorViewModel editor
            || editor.Asset.IsAvailable
            || Vm is not { } vm)
            return;

        // The event is marked handled so the editor pane's trait flyout, which ignores handled
        // events, does not also open.
        args.Handled = true;
        ContextFlyouts.Show(EditorPane,
            ContextFlyouts.Item("Replace from assets…",
                () => _ = ReplaceMissingAssetFromAssetsAsync(vm, editor.Asset)),
            ContextFlyouts.Item("Replace from file…",
                () => _ = ReplaceMissingAssetFromFileAsync(vm, editor.Asset)),
            new Separator(),
            ContextFlyouts.Item("Delete image",
                () => vm.RecycleAsset(editor.Asset)));
    }

    private async Task ReplaceMissingAssetFromAssetsAsync(LibraryViewModel vm, ImageAsset target)
    {
        var replacement = await PickImageAssetCoreAsync(
            target.Kind, null, null, target.Id);
        // The picker awaits user input, and the view may be rebound to another view model
        // meanwhile. The result is then dropped rather than applied to a view model that is no
        // longer shown.
        if (replacement is null || Vm != vm) return;
        // Assets are refreshed only when the replacement actually happened.
        if (vm.ReplaceAsset(target, replacement)) vm.RefreshAssets();
    }
}
