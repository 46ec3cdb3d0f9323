/*
 * Validates focus drops and background-focus resizes by building the matching command and asking
 * its CanExecute, drives the hover info popup, and routes right-clicks to context menus. Hover
 * notifications from the workspace layer all lead to RefreshHoverInfoPopup. It picks a hovered
 * connection first, then a focus, timestamp or binned scene, and fills the popup through
 * ShowHoverInfo. Two fields record which connection or item the open popup shows, so repeat
 * notifications do nothing, and CloseHoverPopups clears them. HookHoverReasonPopup must run first,
 * because ShowHoverInfo does nothing while any popup control is unresolved. While a context menu
 * is open, hover is suppressed on the layer, and it is reconciled when the menu closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.CommandCore;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Structures;
using Elvoro.Core.Structures.Tracks;
using Elvoro.VisualCore.Geometry;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Rect = Avalonia.Rect;
using Point = Avalonia.Point;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl
    : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Asks the command that would perform the drop whether it can run, and turns its CommandResult
    /// into a SceneDropValidation carrying a human-readable reason.
    /// </summary>
    private SceneDropValidation CanDropFocusToNewLane(Focus focus, int laneInsertIndex, int newStart)
    {
        if (PaneViewModel is null) return SceneDropValidation.Invalid("no workspace view model");
        var fromLane = FindFocusLane(focus);
        if (fromLane is null) return SceneDropValidation.Invalid("source lane not found");

        // A focus leaving a background lane needs MoveBackgroundFocusCommand; any other lane uses
        // MoveFocusToNewLaneCommand with a one-element focus list.
        Command command = PaneViewModel.Workspace.BackgroundLanes.Contains(fromLane.Id.Value)
            ? new MoveBackgroundFocusCommand(PaneViewModel.Workspace, fromLane, focus,
                laneInsertIndex, newStart)
            : new MoveFocusToNewLaneCommand(PaneViewModel.Workspace, fromLane, [focus],
                laneInsertIndex, newStart);
        CommandResult result = command.CanExecute();
        // With no error the reason is generic. With an error whose message is blank it reads
        // "<Type>: command has no work", otherwise "<Type>: <Message>".
        return result.Success
            ? SceneDropValidation.Valid("command can execute")
            : SceneDropValidation.Invalid(result.Error is null
                ? "command rejected drop"
                : string.IsNullOrWhiteSpace(result.Error.Message)
                    ? $"{result.Error.Type}: command has no work"
                    : $"{result.Error.Type}: {result.Error.Message}");
    }

    /// <summary>
    /// True when every focus in the lane has this focus's id, so moving it leaves the lane empty;
    /// All also returns true for a lane with no focuses.
    /// </summary>
    private static bool VacatesLane(Lane fromLane, Focus focus)
        => fromLane.Focuses.Items.All(f => f.Id.Equals(focus.Id));

    private void OnBackgroundFocusResizeCompleted(Focus focus, int newStart, int newLength)
    {
        if (PaneViewModel is null) return;
        // The finalize path is gated by CanExecute, so a refused resize is simply not
        // recorded.
        if (!CanResizeBackgroundFocus(focus, newStart, newLength).IsValid) return;
        // A new command instance is executed here; the one built inside CanResizeBackgroundFocus
        // is only used for the check.
        Execute(new ResizeBackgroundFocusCommand(PaneViewModel.Workspace, focus, newStart,
            newLength));
    }

    /// <summary>
    /// Unlike the drop check, a null error and a blank message both collapse to one fixed reason,
    /// and the error type is not prefixed.
    /// </summary>
    private SceneDropValidation CanResizeBackgroundFocus(Focus focus, int newStart, int newLength)
    {
        if (PaneViewModel is null) return SceneDropValidation.Invalid("no workspace view model");
        var command = new ResizeBackgroundFocusCommand(PaneViewModel.Workspace, focus, newStart,
            newLength);
        var result = command.CanExecute();
        return result.Success
            ? SceneDropValidation.Valid("command can execute")
            : SceneDropValidation.Invalid(result.Error is null || string.IsNullOrWhiteSpace(result.Error.Message)
                ? "background focus resize rejected"
                : result.Error.Message);
    }

    /// <summary>
    /// Looks up the popup parts by name; any that is not found stays null and keeps ShowHoverInfo
    /// from showing anything.
    /// </summary>
    private void HookHoverReasonPopup()
    {
        _hoverReasonPopup = this.FindControl<Popup>("WorkspaceHoverReasonPopup");
        _hoverReasonSubtitle = this.FindControl<TextBlock>("HoverReasonSubtitle");
        _hoverReasonText = this.FindControl<TextBlock>("HoverReasonText");
        _hoverReasonAccent = this.FindControl<Border>("HoverReasonAccent");
        _workspaceLayer.HoveredConnectionChanged += OnHoveredConnectionChanged;
    }

    private void OnHoveredConnectionChanged(FocusConnectId? _) => RefreshHoverInfoPopup();

    /// <summary>
    /// The item argument is ignored; the refresh reads the current hover state from the layer
    /// itself.
    /// </summary>
    private void UpdateHoverInfoForItem(GridIdentity item) => RefreshHoverInfoPopup();

    private void RefreshHoverInfoPopup()
    {
        // During a gesture-scoped hover, or without a view model, no info card is shown.
        if (PaneViewModel is null || _workspaceLayer.GestureScopedHoverActive)
        {
            CloseHoverPopups();
            return;
        }
        var item = _workspaceLayer.HoveredItem;
        var connectionId = _workspaceLayer.HoveredConnectionId;

        // A hovered connection wins over any hovered item, and only if the workspace still
        // resolves its id.
        if (connectionId is { } cid &&
            PaneViewModel.Workspace.FindConnect(cid) is { } connect)
        {
            // If the same connection's card is already open, it returns without resetting text or
            // placement.
            if ((_hoverReasonPopup?.IsOpen ?? false) && _shownHoverInfoConnectionId == cid) return;
            // A missing focus gives an empty name, so the subtitle can read "  →  Target".
            var fromName = PaneViewModel.Workspace.FindFocus(connect.FromId)?.Concept ?? string.Empty;
            var toName = PaneViewModel.Workspace.FindFocus(connect.ToId)?.Concept ?? string.Empty;
            // The card is anchored to the right edge of the whole reason-card stack, accented with
            // the source focus colour.
            ShowHoverInfo($"{fromName}  →  {toName}",
                connect.ConnectReason, PaneViewModel.Workspace.FindFocus(connect.FromId)?.Color.BodyColor,
                ReasonCardStackScreenBounds(connect), PlacementMode.RightEdgeAlignedTop);
            _shownHoverInfoItem = null;
            _shownHoverInfoConnectionId = cid;
            return;
        }
        // The same item's card is already open, with no connection card showing, so nothing is
        // redone.
        if ((_hoverReasonPopup?.IsOpen ?? false) && _shownHoverInfoConnectionId is null &&
            ReferenceEquals(_shownHoverInfoItem, item)) return;

        switch (item)
        {
            // Only focuses with a non-empty concept match; a background focus whose concept is
            // exactly the default text breaks out and ends up closed.
            case Focus { Concept.Length: > 0 } focus:
                // Background branches that carry the generic default concept stay quiet;
                // authored walls/lanes carry their description and get the card.
                if (!PaneViewModel.Workspace.IsBackgroundFocus(focus.Id) ||
                    !string.Equals(focus.Concept, "Background branch", StringComparison.Ordinal))
                {
                    ShowHoverInfo(null, focus.Concept, focus.Color.BodyColor,
                        ItemScreenBounds(focus), PlacementMode.BottomEdgeAlignedLeft);
                    _shownHoverInfoItem = focus;
                    _shownHoverInfoConnectionId = null;
                    return;
                }
                break;
            case Timestamp { Text.Length: > 0 } timestamp:
                // A null anchor makes ShowHoverInfo place the timestamp card at the pointer.
                ShowHoverInfo(null, timestamp.Text, timestamp.Color.BodyColor, null, PlacementMode.Pointer);
                _shownHoverInfoItem = timestamp;
                _shownHoverInfoConnectionId = null;
                return;
            // Scenes get a card only when the layer reports their data as binned, and it shows the
            // fixed recycled-scene text.
            case WorkspaceScene workspaceScene when _workspaceLayer.IsSceneDataBinned(workspaceScene):
                ShowHoverInfo(null, RecycledSceneHoverText, workspaceScene.Scene.Color.BodyColor,
                    ItemScreenBounds(workspaceScene), PlacementMode.BottomEdgeAlignedLeft);
                _shownHoverInfoItem = workspaceScene;
                _shownHoverInfoConnectionId = null;
                return;
        }
        // Every other case, including no hovered item, closes the popup and clears the tracking
        // fields.
        CloseHoverPopups();
    }

    /// <summary>
    /// Anchor rect for an item's info popup: its hitbox (or, without one, its visual bounds),
    /// camera-converted to screen space.
    /// </summary>
    private Rect? ItemScreenBounds(GridIdentity item)
    {
        if (PaneViewModel is null) return null;
        var visual = _workspaceLayer.VisualBoundsOfForHover(item);
        // The hitbox is preferred; HitboxOf is given the visual bounds, and the visual bounds are
        // used when it returns null.
        var hit = _workspaceLayer.Hitboxes.HitboxOf(item, visual) ?? visual;
        var a = PaneViewModel.Camera.WorldToScreen(new Point(hit.Left, hit.Top));
        var b = PaneViewModel.Camera.WorldToScreen(new Point(hit.Right, hit.Bottom));
        return new Rect(a, b);
    }

    /// <summary>
    /// The combined screen rect of all reason cards on the connects from this connection's
    /// source card (the whole stack of reasons, not just this connection's card).
    /// </summary>
    private Rect? ReasonCardStackScreenBounds(FocusConnect connect)
    {
        // Returns null when the source focus or every card bound is missing; ShowHoverInfo then
        // falls back to pointer placement.
        if (PaneViewModel is null) return null;
        Focus? fromCard = PaneViewModel.Workspace.FindFocus(connect.FromId);
        if (fromCard is null) return null;
        Elvoro.VisualCore.Geometry.Rect? worldBounds = null;
        foreach (var c in fromCard.Outgoing.Items)
        {
            var bounds = _workspaceLayer.ReasonCardBoundsOf(c.Id);
            // The first bound found seeds the rect and later ones are unioned in; connects without
            // a reason card are skipped.
            if (bounds is { } r) worldBounds = worldBounds?.Union(r) ?? r;
        }
        if (worldBounds is not { } rect) return null;
        var a = PaneViewModel.Camera.WorldToScreen(new Point(rect.Left, rect.Top));
        var b = PaneViewModel.Camera.WorldToScreen(new Point(rect.Right, rect.Bottom));
        return new Rect(a, b);
    }

    private void ShowHoverInfo(string? subtitle, string? text, string? accentColorHex, Rect? anchorScreenRect, PlacementMode placement)
    {
        // Silently does nothing until HookHoverReasonPopup has resolved all four parts.
        if (_hoverReasonPopup is null || _hoverReasonSubtitle is null ||
            _hoverReasonText is null || _hoverReasonAccent is null) return;
        _hoverReasonSubtitle.Text = subtitle ?? string.Empty;
        // The subtitle line is hidden when there is no subtitle, so item cards show only the text.
        _hoverReasonSubtitle.IsVisible = !string.IsNullOrEmpty(subtitle);
        _hoverReasonText.Text = text;
        _hoverReasonAccent.Background = Elvoro.AvaloniaUI.Shared.Media.TagBrush.FromHex(accentColorHex);
        if (anchorScreenRect is { } rect)
        {
            _hoverReasonPopup.Placement = placement;
            _hoverReasonPopup.PlacementRect = rect;
            // Below-placements get a 16-pixel vertical gap and zero horizontal offset;
            // RightEdgeAlignedTop gets 16 horizontally and zero vertically.
            bool below = placement is PlacementMode.BottomEdgeAlignedLeft or PlacementMode.BottomEdgeAlignedRight;
            _hoverReasonPopup.HorizontalOffset = below ? 0 : 16;
            _hoverReasonPopup.VerticalOffset = below ? 16 : 0;
        }
        else
        {
            // Without an anchor rect, the card follows the pointer, offset 16 pixels on both axes.
            _hoverReasonPopup.Placement = PlacementMode.Pointer;
            _hoverReasonPopup.PlacementRect = null;
            _hoverReasonPopup.HorizontalOffset = 16;
            _hoverReasonPopup.VerticalOffset = 16;
        }
        _hoverReasonPopup.IsOpen = true;
    }

    private void CloseHoverPopups()
    {
        if (_hoverReasonPopup is not null) _hoverReasonPopup.IsOpen = false;
        // Clearing the tracking fields makes the next refresh show a card again, even for the same
        // item.
        _shownHoverInfoItem = null;
        _shownHoverInfoConnectionId = null;
    }

    internal bool IsHoverInfoPopupOpenForTests => _hoverReasonPopup?.IsOpen ?? false;
    internal string? HoverInfoTextForTests => _hoverReasonText?.Text;
    internal Popup? HoverReasonPopupForTests => _hoverReasonPopup;
    internal bool IsContextMenuSuppressingHoverForTests => _workspaceLayer.HoverSuppressed;
    /// <summary>
    /// Set when a context menu opens and cleared on close, only if no newer menu has replaced it.
    /// </summary>
    internal MenuFlyout? ActiveContextMenuForTests { get; private set; }

    private void ShowContextMenu(IReadOnlyList<Control> items)
    {
        var flyout = ContextFlyouts.Show(this, items);
        if (flyout is null) return;
        ActiveContextMenuForTests = flyout;
        // Hover stays suppressed while the menu is open; on close it is re-enabled and the layer
        // reconciles hover with the pointer's current position.
        _workspaceLayer.HoverSuppressed = true;
        flyout.Closed += (_, _) =>
        {
            _workspaceLayer.HoverSuppressed = false;
            _workspaceLayer.ReconcileHoverAfterContextMenu();
            // A newer menu may open before this one's Closed fires, so only this flyout's own
            // reference is cleared.
            if (ReferenceEquals(ActiveContextMenuForTests, flyout))
                ActiveContextMenuForTests = null;
        };
    }

    internal bool TryHandleRightPressForTests(double worldX, double worldY)
        => TryHandleRightPress(worldX, worldY);

    /// <summary>
    /// Always reports the press as handled. Checks run in order: placement tool, connection, scene,
    /// focus, timestamp, and empty space last.
    /// </summary>
    protected override bool TryHandleRightPress(double worldX, double worldY)
    {
        if (PaneViewModel is null) return true;
        CloseHoverPopups();
        // A live placement tool owns the right button: it cancels back to Normal
        // instead of raising a context menu (same gesture in every mode).
        if (PaneViewModel.PlacementTool != WorkspacePlacementTool.None)
        {
            // Both the view model and the layer are reset, so their tool state stays in step.
            PaneViewModel.ClearPlacementTool();
            _workspaceLayer.PlacementTool = WorkspacePlacementTool.None;
            return true;
        }
        var hit = _workspaceLayer.ResolveHit(worldX, worldY);
        // A connection hit whose id no longer resolves falls through to the item checks below.
        if (hit.Kind == WorkspaceLayer.WorkspaceHitKind.Connection &&
            hit.ConnectionId is { } connectionId &&
            PaneViewModel.Workspace.FindConnect(connectionId) is { } connectHit)
        {
            ShowConnectorContextMenu(connectHit);
            return true;
        }

        if (hit.Item is WorkspaceScene scene)
        {
            ShowSceneContextMenu(scene, worldX, worldY);
            return true;
        }
        if (hit.Item is Focus focus)
        {
            ShowFocusContextMenu(focus, worldX);
            return true;
        }
        if (hit.Item is Timestamp timestamp)
        {
            ShowTimestampContextMenu(timestamp, worldX);
            return true;
        }
        ShowEmptySpaceContextMenu(worldX, worldY);
        return true;
    }

    /// <summary>
    /// The multi-selection delete items (card batch / selected branches&amp;contents / selected
    /// timestamps&amp;scenes), each present only when its selection is nonempty — the same set the
    /// empty-space menu shows; shared so the branch body and the card menus offer it identically.
    /// </summary>
    private IReadOnlyList<Control> BuildSelectedDeletionItems()
    {
        if (PaneViewModel is not { } vm) return System.Array.Empty<Control>();
        var items = new List<Control>();
        // Scenes are taken from the workspace and filtered by selected id, so selected ids with no
        // scene are ignored.
        var selectedScenes = vm.Workspace.GetAllScenes()
            .Where(scene => vm.SelectedSceneIds.Contains(scene.Id))
            .ToList();
        if (selectedScenes.Count > 0)
            items.Add(ContextFlyouts.Item(selectedScenes.Count == 1
                    ? "Delete selected card"
                    : $"Delete {selectedScenes.Count} selected cards",
                () => RemoveScenesFromWorkspace(selectedScenes)));
        // Selected ids that FindFocus cannot resolve are dropped by OfType.
        var selectedFocuses = vm.SelectedFocusIds.Select(vm.Workspace.FindFocus).OfType<Focus>().ToList();
        if (selectedFocuses.Count > 0)
        {
            // The selected-branches delete item carries no accelerator; build it bare.
            var itemForBranches = BuildRemoveFocusesItem(selectedFocuses, selectedFocuses.Count == 1
                ? "Delete selected branch and contents"
                : $"Delete {selectedFocuses.Count} selected branches and contents");
            // BuildRemoveFocusesItem may attach a gesture; it is removed after building.
            itemForBranches.InputGesture = null;
            items.Add(itemForBranches);
        }
        if (vm.SelectedTimestampArea is { } selectedTimestampArea)
        {
            // Only timestamps on the selected area's track are considered, so a timestamp
            // selection needs that area set.
            var selectedTimestamps = vm.Workspace.TimestampTrack(selectedTimestampArea).Items
                .Where(timestamp => vm.SelectedTimestampIds.Contains(timestamp.Id))
                .ToList();
            if (selectedTimestamps.Count > 0)
                items.Add(ContextFlyouts.Item(selectedTimestamps.Count == 1
                        ? "Delete selected timestamp and its scenes"
                        : $"Delete {selectedTimestamps.Count} selected timestamps and their scenes",
                    () => DeleteTimestamps(selectedTimestampArea, selectedTimestamps)));
        }
        return items;
    }

    // Single-item branch & card menus: the same selection-aware delete items as the
    // empty-space menu, appended below a separator when the selection has some.
    private void AppendSelectedDeletionItems(List<Control> items)
    {
        // The separator is added only when earlier items exist, so a menu made only of delete
        // items does not start with one.
        var extra = BuildSelectedDeletionItems();
        if (extra.Count == 0) return;
        if (items.Count > 0) items.Add(new Separator());
        items.AddRange(extra);
    }
}
