using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Where the keyboard places and pastes: a lane and an absolute position on it.
    /// </summary>
    private readonly record struct KeyboardCursor(LaneId LaneId, int Position);

    /// <summary>
    /// One copied scene: its id (to paste its current state while it still exists), a snapshot
    /// taken at copy time (pasted when it no longer does), its offset from the leftmost copied
    /// scene, and whether it was copied from the background section.
    /// </summary>
    private sealed record ClipboardSceneEntry(
        WorkspaceSceneId SceneId,
        WorkspaceScene Snapshot,
        int RelativeOffset,
        bool IsBackground);

    /// <summary>
    /// Places the keyboard cursor afresh on one of <paramref name="lanes"/>: on a selected scene
    /// when one lies on them, else at the start of the first lane. False when there is no lane to
    /// take it.
    /// </summary>
    private bool TryInitializeKeyboardCursor(IReadOnlyList<Lane> lanes)
    {
        if (PaneViewModel is not { } viewModel || lanes.Count == 0)
            return false;

        foreach (var lane in lanes)
        {
            foreach (var focus in lane.Focuses.Items)
            {
                var selected = focus.Scenes.Items.FirstOrDefault(scene => viewModel.SelectedSceneIds.Contains(scene.Id));
                if (selected is null)
                    continue;
                SetKeyboardCursor(lane, focus.Start + selected.Start);
                return true;
            }
        }

        SetKeyboardCursor(lanes[0], 0);
        return true;
    }

    /// <summary>
    /// The menu of a right press on empty canvas: paste at the pressed point while the scene
    /// clipboard holds scenes, then the delete items of the current selection.
    /// </summary>
    private void ShowEmptySpaceContextMenu(double worldX, double worldY)
    {
        if (PaneViewModel is null)
            return;

        var items = new List<Control>();
        if (_sceneClipboard is { Count: > 0 })
            items.Add(ContextFlyouts.Item("Paste", () => PasteClipboardAt(worldX, worldY)));
        AppendSelectedDeletionItems(items);
        if (items.Count > 0)
            ShowContextMenu(items);
    }
}
