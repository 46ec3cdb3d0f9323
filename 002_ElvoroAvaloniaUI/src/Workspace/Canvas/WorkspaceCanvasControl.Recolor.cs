/*
 * Handles the workspace canvas's paste, recolor and inline-editor actions: pasting copied scenes
 * onto a focus, recoloring scenes, branches (focuses) and timestamps, applying a scene theme and
 * custom colors, and opening editors on double tap. Every change is expressed as a command and
 * passed to Execute, and several commands are grouped into one BatchCommand so they run as a
 * single step. The async picker methods capture the pane and its workspace before awaiting the
 * color dialog, then discard the result if either was replaced meanwhile. RunRecolorGuardedAsync
 * wraps such an async action and logs only the exception's type name instead of letting it
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Microsoft.Extensions.Logging;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<Elvoro.AvaloniaUI.Workspace.ViewModels.WorkspaceCanvasViewModel, Elvoro.AvaloniaUI.Workspace.Canvas.Layers.WorkspaceLayer> {
    /// <summary>
    /// Pastes the clipboard as one command or batch. resolveTarget receives the total span of the
    /// copied scenes and returns the target focus with a start position, or null to cancel. Returns
    /// false on every early exit, otherwise Execute's result.
    /// </summary>
    private bool PasteClipboardAt(Func<int, (Focus, int)?> resolveTarget) {
        if (PaneViewModel == null || _sceneClipboard is not { Count: > 0 }) {
            return false;
        }

        var liveScenesById = PaneViewModel.Workspace.GetAllScenes().ToDictionary(scene => scene.Id);
        // Each entry prefers the scene as it currently exists in the workspace, falling back to
        // the snapshot taken at copy time when no live scene has that id.
        var liveClipboard = _sceneClipboard.Select(entry => (entry.RelativeOffset, liveScenesById.GetValueOrDefault(entry.SceneId) ?? entry.Snapshot)).ToList();
        if (liveClipboard.Count == 0) {
            _sceneClipboard = null;
            PaneViewModel.ShowCommandFeedback("Copied scenes no longer exist");
            return false;
        }

        // The span is the furthest end over all entries. For example, entries at offset 0 with
        // length 5 and at offset 10 with length 3 give max(5, 13) = 13.
        var totalLength = liveClipboard.Max(pair => pair.RelativeOffset + pair.Item2.Length);
        if (resolveTarget(totalLength) is not { } target) {
            return false;
        }

        // Only the first entry's IsBackground flag is checked against the target focus, so the
        // whole clipboard is treated as belonging to one side.
        if (_sceneClipboard[0].IsBackground != PaneViewModel.Workspace.IsBackgroundFocus(target.Item1.Id)) {
            PaneViewModel.ShowCommandFeedback("Story and Background are separate workspaces");
            return false;
        }

        var targetFocusId = target.Item1.Id;
        // Entries are ordered by offset, and each lands at the target start plus its relative
        // offset. The focus is passed as a lookup by id rather than the resolved instance, and
        // that lookup throws if no focus with the id exists when invoked.
        var commands = liveClipboard.OrderBy(pair => pair.RelativeOffset).Select(pair =>
            (Command)new AddShallowCopy(
                () => PaneViewModel.Workspace.FindFocus(targetFocusId) ?? throw new InvalidOperationException("The paste target focus no longer exists."),
                pair.Item2,
                PaneViewModel.Workspace.TimestampTrackForFocus(target.Item1),
                target.Item2 + pair.RelativeOffset,
                ResolveLibrary(),
                ResolveWorkspace()
            )
        ).ToList();

        // A single command runs on its own; two or more are wrapped in a BatchCommand.
        return Execute(commands.Count == 1 ? commands[0] : new BatchCommand(commands));
    }

    /// <summary>
    /// Returns a factory that yields the library captured now, or null when there is no pane or
    /// library.
    /// </summary>
    private Func<Elvoro.AppDomain.Library.LibraryManager>? ResolveLibrary() => PaneViewModel?.Library is { } library ? () => library : null;
    /// <summary>
    /// The factory captures the view model, not the workspace, so it reads vm.Workspace each time
    /// it is called.
    /// </summary>
    private Func<WorkspaceManager>? ResolveWorkspace() => PaneViewModel is { } vm ? () => vm.Workspace : null;
    /// <summary>
    /// When the clicked scene is part of the selection, every selected scene that still exists is
    /// recolored. Otherwise only the clicked scene is. It also falls back to the clicked scene if
    /// no selected id matches a live scene.
    /// </summary>
    private IReadOnlyList<WorkspaceScene> SceneRecolorTargets(WorkspaceScene scene) {
        if (PaneViewModel == null || !PaneViewModel.SelectedSceneIds.Contains(scene.Id)) {
            return [scene];
        }

        var selectedScenes = PaneViewModel.Workspace.GetAllScenes()
            .Where(candidate => PaneViewModel.SelectedSceneIds.Contains(candidate.Id))
            .ToList();
        return selectedScenes.Count > 0 ? selectedScenes : [scene];
    }

    /// <summary>
    /// Catches everything the action throws and logs just the exception's type name, so the
    /// awaiting caller never sees the failure.
    /// </summary>
    private static async Task RunRecolorGuardedAsync(Func<Task> action) {
        try {
            await action();
        } catch (Exception exception) {
            Log.LogError("Recolor dispatch failed ({ExceptionType})", exception.GetType().Name);
        }
    }

    /// <summary>
    /// The dialog starts from the first scene's body color, and its title switches between singular
    /// and plural with the count.
    /// </summary>
    private async Task PickAndRecolorScenesAsync(IReadOnlyList<WorkspaceScene> scenes) {
        if (PaneViewModel == null || scenes.Count == 0) {
            return;
        }

        // Captured before the await so RecolorDispatchScopeChanged can drop the pick if the pane
        // or its workspace was swapped while the dialog was open; the commands then target the
        // captured workspace.
        var dispatchPane = PaneViewModel;
        var dispatchWorkspace = PaneViewModel.Workspace;
        var picked = await ColorPickerDialog.ShowAsync(scenes.Count > 1 ? "Recolor Scenes" : "Recolor Scene", InitialColor(scenes[0].Scene.Color.BodyColor), TopLevel.GetTopLevel(this));
        if (picked is not { } color ||
            RecolorDispatchScopeChanged(dispatchPane, dispatchWorkspace)) {
            return;
        }
        // ToHex keeps the alpha channel, so the hex passed to ItemColor.FromHex is in #AARRGGBB
        // form.
        var itemColor = ItemColor.FromHex(ToHex(color));
        var commands = scenes.Select(scene => (Command)new RecolorWorkspaceSceneCommand(dispatchWorkspace, scene, itemColor)).ToList();
        if (commands.Count > 0) {
            Execute(commands.Count == 1 ? commands[0] : new BatchCommand(commands));
        }
    }

    /// <summary>
    /// Same capture-await-check sequence as the scene version, applied to a single focus, which the
    /// dialog calls a branch.
    /// </summary>
    private async Task PickAndRecolorFocusAsync(Elvoro.AppDomain.Workspace.Managers.Focus focus) {
        if (PaneViewModel == null) {
            return;
        }

        var dispatchPane = PaneViewModel;
        var dispatchWorkspace = PaneViewModel.Workspace;
        var picked = await ColorPickerDialog.ShowAsync("Recolor Branch", InitialColor(focus.Color.BodyColor), TopLevel.GetTopLevel(this));
        if (picked is not { } color ||
            RecolorDispatchScopeChanged(dispatchPane, dispatchWorkspace)) {
            return;
        }
        Execute(new RecolorFocusCommand(dispatchWorkspace, focus, ItemColor.FromHex(ToHex(color))));
    }

    /// <summary>
    /// The area is passed through to the command so it knows which timestamp track the timestamp
    /// belongs to.
    /// </summary>
    private async Task PickAndRecolorTimestampAsync(Elvoro.AppDomain.Workspace.Managers.Timestamp timestamp, WorkspaceTimestampArea area) {
        if (PaneViewModel == null) {
            return;
        }

        var dispatchPane = PaneViewModel;
        var dispatchWorkspace = PaneViewModel.Workspace;
        var picked = await ColorPickerDialog.ShowAsync("Recolor Timestamp Outline", InitialColor(timestamp.Color.BodyColor), TopLevel.GetTopLevel(this));
        if (picked is not { } color ||
            RecolorDispatchScopeChanged(dispatchPane, dispatchWorkspace)) {
            return;
        }
        Execute(new RecolorTimestampCommand(dispatchWorkspace, timestamp, area, ItemColor.FromHex(ToHex(color))));
    }

    /// <summary>
    /// Compares by reference. The check also reports a change when PaneViewModel has become null,
    /// because null never equals the captured pane.
    /// </summary>
    private bool RecolorDispatchScopeChanged(WorkspaceCanvasViewModel dispatchPane, WorkspaceManager dispatchWorkspace)
        => !ReferenceEquals(PaneViewModel, dispatchPane) || !ReferenceEquals(PaneViewModel?.Workspace, dispatchWorkspace);

    /// <summary>
    /// Unparsable or empty hex strings fall back to SteelBlue as the picker's starting color.
    /// </summary>
    private static Color InitialColor(string hex) => Color.TryParse(hex, out var color) ? color : Colors.SteelBlue;

    /// <summary>
    /// Writes alpha first. For example, opaque red (A=255, R=255, G=0, B=0) becomes "#FFFF0000".
    /// </summary>
    private static string ToHex(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// The theme is applied through one command on the whole workspace, not per selected item.
    /// </summary>
    private void ApplySceneTheme(SnippetColorTheme theme) {
        if (PaneViewModel == null) {
            return;
        }

        Execute(new SetWorkspaceSceneThemeCommand(PaneViewModel.Workspace, theme));
    }

    /// <summary>
    /// Builds recolor commands for selected scenes, selected focuses (background ones included) and
    /// selected timestamps. Items that already have the color are skipped, so nothing runs if all
    /// of them match.
    /// </summary>
    private void RecolorSelectedItems(ItemColor color) {
        if (PaneViewModel == null) {
            return;
        }

        var workspace = PaneViewModel.Workspace;
        var commands = workspace.GetAllScenes()
            .Where(scene => PaneViewModel.SelectedSceneIds.Contains(scene.Id) && scene.Scene.Color != color)
            .Select(scene => (Command)new RecolorWorkspaceSceneCommand(workspace, scene, color))
            .ToList();
        commands.AddRange(workspace.GetAllFocusesIncludingBackground()
            .Where(focus => PaneViewModel.SelectedFocusIds.Contains(focus.Id) && focus.Color != color)
            .Select(focus => (Command)new RecolorFocusCommand(workspace, focus, color)));
        // Timestamps are only considered when a timestamp area is selected, and only from that
        // area's track.
        if (PaneViewModel.SelectedTimestampArea is { } area) {
            commands.AddRange(workspace.TimestampTrack(area).Items
                .Where(timestamp => PaneViewModel.SelectedTimestampIds.Contains(timestamp.Id) && timestamp.Color != color)
                .Select(timestamp => (Command)new RecolorTimestampCommand(workspace, timestamp, area, color)));
        }
        if (commands.Count > 0) {
            Execute(commands.Count == 1 ? commands[0] : new BatchCommand(commands));
        }
    }

    /// <summary>
    /// Adds the picked color to the workspace palette, capped by MaxCustomColors, then applies it
    /// to the current selection in a separate Execute call.
    /// </summary>
    private async Task PickAndAddCustomColorAsync() {
        if (PaneViewModel == null) {
            return;
        }

        var dispatchPane = PaneViewModel;
        var dispatchWorkspace = PaneViewModel.Workspace;
        var picked = await ColorPickerDialog.ShowAsync("Custom Color", Colors.SteelBlue, TopLevel.GetTopLevel(this));
        if (picked is not { } color ||
            RecolorDispatchScopeChanged(dispatchPane, dispatchWorkspace)) {
            return;
        }
        // Here the ItemColor is built with MakeItemColor rather than FromHex, so it carries a
        // lighter companion color.
        var itemColor = MakeItemColor(color);
        Execute(new AddWorkspaceCustomColorCommand(dispatchWorkspace, itemColor, MaxCustomColors));
        RecolorSelectedItems(itemColor);
    }

    /// <summary>
    /// The lighter color adds 40 to each channel and clamps at 255. For example, (230, 100, 20)
    /// becomes (255, 140, 60). It is built with FromRgb, so no alpha is carried into it.
    /// </summary>
    private static ItemColor MakeItemColor(Color c) {
        var lighter = Color.FromRgb((byte)Math.Min(255, c.R + 40), (byte)Math.Min(255, c.G + 40), (byte)Math.Min(255, c.B + 40));
        return new ItemColor(c.ToRgbHex(), lighter.ToRgbHex());
    }

    /// <summary>
    /// Looks up the editor controls by name. Any that are not found stay null, and the hookups
    /// below are skipped for them.
    /// </summary>
    private void HookEditorFlyout() {
        _editorPopup = this.FindControl<Popup>("WorkspaceEditorPopup");
        _editorTextBox = this.FindControl<TextBox>("WorkspaceEditorTextBox");
        _editorSecondaryTextBox = this.FindControl<TextBox>("WorkspaceEditorSecondaryTextBox");
        // Both editor boxes share one key handler, on the tunnel so it sees Enter before the box
        // (which accepts returns) takes it. Closing the popup by any route goes through
        // CloseWorkspaceEditor, so its state is always cleared.
        _editorTextBox?.AddHandler(KeyDownEvent, OnWorkspaceEditorKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _editorSecondaryTextBox?.AddHandler(KeyDownEvent, OnWorkspaceEditorKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        if (_editorPopup != null) _editorPopup.Closed += (_, _) => CloseWorkspaceEditor();
        var editorCard = this.FindControl<Control>("WorkspaceEditorCard");
        if (editorCard != null) PeekInputContainment.Attach(editorCard);
    }

    /// <summary>
    /// True only when an anchor rectangle exists and is flagged to follow the camera.
    /// </summary>
    private bool IsEditorAnchoredToCameraRect => _editorAnchorScreenRect is { } && _editorAnchorFollowsCamera;

    /// <summary>
    /// Returns true only when an editor was opened. A hit on a scene, or on nothing editable,
    /// returns false to the caller.
    /// </summary>
    private bool TryOpenDoubleTapEditor(double worldX, double worldY) {
        if (PaneViewModel == null) {
            return false;
        }

        var hit = _workspaceLayer.ResolveHit(worldX, worldY, false, false);

        if (hit.Kind == Layers.WorkspaceLayer.WorkspaceHitKind.Connection && hit.ConnectionId is { } connectionId) {
            var connection = PaneViewModel.Workspace.FindConnect(connectionId);
            // The hit's connection id may no longer resolve in the workspace. In that case nothing
            // opens.
            if (connection == null) {
                return false;
            }
            OpenConnectorEditor(connection);
            return true;
        }

        if (hit.Item is WorkspaceScene) {
            return false;
        }

        if (hit.Item is Elvoro.AppDomain.Workspace.Managers.Focus focus) {
            OpenFocusEditor(focus);
            return true;
        }

        if (hit.Item is Elvoro.AppDomain.Workspace.Managers.Timestamp timestamp) {
            OpenTimestampEditor(timestamp);
            return true;
        }

        return false;
    }
}
