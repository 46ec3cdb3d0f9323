/*
 * Builds the placement previews for the canvas placement tools and runs the drag-rectangle region
 * selection over story or background items. Pointer movement goes through UpdatePlacementPreview,
 * which resolves a target for the active tool, checks it with a command's CanExecute, stores the
 * result in _placementPreview and requests a redraw; DrawPlacementPreview later paints whatever is
 * stored there. CanExecute results are cached in three memos keyed by position and ids, and
 * ResetPlacementValidationMemos clears them. Region selection is driven by callbacks handed to
 * _drag, which share the start and current world points and the story-or-background flag until
 * commit or cancel.
 */
using System;
using System.Linq;
using Avalonia;
using System.Collections.Generic;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.Core.Geometry;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.VisualCore.Geometry;
using Rect = Elvoro.VisualCore.Geometry.Rect;
using Point = Avalonia.Point;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// Fires when a lasso lands on a story or background region.
    /// </summary>
    internal event Action<WorkspaceTimestampArea, (int Start, int End)?, IReadOnlyList<WorkspaceSceneId>, IReadOnlyList<FocusId>, IReadOnlyList<TimestampId>> RegionSelected;
    /// <summary>
    /// Raised with the ids currently under the dragged rectangle while it moves, and with empty
    /// lists on cancel.
    /// </summary>
    internal event Action<IReadOnlyList<WorkspaceSceneId>, IReadOnlyList<FocusId>, IReadOnlyList<TimestampId>> RegionSelectionPreviewChanged;
    /// <summary>
    /// True while a region drag is live, after a commit that produced a story span, or after a
    /// commit that hit at least one scene, focus or timestamp.
    /// </summary>
    internal bool HasRegionSelection => _isRemoveRegion || _removeSelection.HasValue || _hasPersistedItemRegion;
    internal bool IsRemoveRegionBackground => _removeRegionIsBackground;

    /// <summary>
    /// Hands _drag the begin, update, commit and cancel callbacks of the region selection, plus a
    /// click callback that ignores its two arguments and just calls onClick.
    /// </summary>
    internal void ArmRemoveRegion(double worldX, double worldY, Action onClick)
    {
        _drag.Arm(worldX, worldY, BeginRemoveRegion, UpdateRemoveRegion, CommitRemoveRegion, CancelRemoveRegion, (_, _) => onClick());
    }

    /// <summary>
    /// Finds the branch index under worldX for a focus, or null when there is no layout, the focus
    /// is shorter than 16, or X maps to no index.
    /// </summary>
    internal int? ResolvePointedFocusBranchIndex(Focus source, double worldX)
    {
        if (_layout is null || source.Length < 16)
        {
            return null;
        }

        var timelineIndex = ResolveTimelineIndex(worldX);

        if (timelineIndex is not { } pointedIndex)
        {
            return null;
        }

        // The search window starts 16 past the focus start and ends at its end; with Start 100 and
        // Length 64 that is 116 to 164.
        var sourceStart = source.Start + 16;
        var upperBound = source.Start + source.Length;
        // Scene positions are local to the focus, so each is shifted by the focus start; a scene
        // at local 0 with length 16 becomes the range starting at 100.
        var boundaries = source.Scenes.Items
            .Select(scene => new HalfOpenRange(source.Start + scene.Start, scene.Length))
            .ToList();

        return WorkspaceDragGeometry.ResolveBranchDivergenceBoundary(
            pointedIndex,
            16,
            sourceStart,
            upperBound,
            boundaries);
    }

    /// <summary>
    /// Returns null unless a layout and workspace exist and the background area is active, so other
    /// areas never get a background target.
    /// </summary>
    internal BackgroundFocusPlacementTarget ResolveBackgroundFocusPlacementTarget(double worldX, double worldY)
    {
        if (_layout is null || Workspace is null || ActiveArea != WorkspaceTimestampArea.Background)
        {
            return null;
        }

        var timelineIndex = ResolveTimelineIndex(worldX);
        // A missing or negative timeline index is treated as 0, so the draft focus never starts
        // before the timeline.
        var spawnIndex = Math.Max(0, timelineIndex ?? 0);
        var lane = ResolveBackgroundPlacementLane(worldY);

        var draftFocus = new Focus(spawnIndex, 16, FocusType.Character, Workspace.DefaultPaletteColor)
        {
            Concept = "Background focus"
        };

        // Inside a lane the anchor is centred in that lane; below all lanes it is placed under the
        // lowest one.
        var anchorRect = lane is not null
            ? FocusAnchorRect(lane, spawnIndex, draftFocus.Length)
            : BackgroundFocusAnchorRect(spawnIndex, draftFocus.Length);

        // The key is only the index and lane id, so CanExecute runs once per pair until the memos
        // are reset.
        var validationKey = (spawnIndex, lane?.Id);

        if (!_backgroundFocusPlacementMemo.TryGet(validationKey, out var isValid, out _))
        {
            isValid = new AddBackgroundFocusCommand(Workspace, draftFocus, lane?.Id)
                .CanExecute()
                .Success;

            _backgroundFocusPlacementMemo.Store(validationKey, isValid, "not checked");
        }

        return new BackgroundFocusPlacementTarget(spawnIndex, lane?.Id, anchorRect, isValid);
    }

    /// <summary>
    /// Takes the first lane whose vertical bounds contain worldY, edges included, so a Y on a
    /// shared edge goes to the lane that comes first in BackgroundLanes.
    /// </summary>
    private Lane ResolveBackgroundPlacementLane(double worldY)
    {
        foreach (var lane in Workspace.BackgroundLanes.Items)
        {
            var rect = VisualBoundsOf(lane);

            if (worldY >= rect.Top && worldY <= rect.Bottom)
            {
                return lane;
            }
        }

        return null;
    }

    /// <summary>
    /// With no lanes the anchor is centred on Y 332; otherwise 260 below the lowest lane bottom, so
    /// bottoms 500 and 900 give 1160.
    /// </summary>
    private Rect BackgroundFocusAnchorRect(int startIndex, int length)
    {
        var lanes = Workspace.BackgroundLanes.Items;
        const int gap = 260;
        var boundaryY = lanes.Count == 0 ? 332 : lanes.Max(lane => VisualBoundsOf(lane).Bottom) + gap;

        return FocusAnchorRectAtBoundary(startIndex, length, boundaryY);
    }

    /// <summary>
    /// Rounds X to a whole pixel, maps it through the gap map and snaps the index down with
    /// SpaceFloor.
    /// </summary>
    internal int? ResolveTimelineIndex(double worldX)
    {
        if (_layout is null)
        {
            return null;
        }

        return SpaceFloor(_layout.GapMap.PixelToIndex((int)Math.Round(worldX)));
    }

    /// <summary>
    /// A 360-tall rect centred in the lane; lane top 1000 and height 500 give top 1070 and bottom
    /// 1429. A lane shorter than 360 puts the top at the lane top and the rect runs past its
    /// bottom.
    /// </summary>
    private Rect FocusAnchorRect(Lane lane, int startIndex, int length)
    {
        var laneRect = VisualBoundsOf(lane);
        const int height = 360;
        var top = laneRect.Top + Math.Max(0, laneRect.Height - height) / 2;
        return new Rect(
            _layout.GapMap.LeftPx(startIndex),
            top,
            _layout.GapMap.RightInclusivePx(startIndex + length),
            top + height - 1
        );
    }

    /// <summary>
    /// Same 360-tall rect, centred on boundaryY instead: a boundary of 1160 gives top 980 and
    /// bottom 1339.
    /// </summary>
    private Rect FocusAnchorRectAtBoundary(int startIndex, int length, int boundaryY)
    {
        const int height = 360;
        var top = boundaryY - (height / 2);
        return new Rect(
            _layout.GapMap.LeftPx(startIndex),
            top,
            _layout.GapMap.RightInclusivePx(startIndex + length),
            top + height - 1
        );
    }

    /// <summary>
    /// Each tool case yields a preview or null, and null means no target under the pointer.
    /// </summary>
    private void UpdatePlacementPreview(double worldX, double worldY)
    {
        PlacementPreview newPreview;

        switch (_placementTool)
        {
            case WorkspacePlacementTool.Scene:
                var sceneTarget = ResolveSceneDropTarget(worldX, worldY, 16, null);

                newPreview = sceneTarget is null
                    ? null
                    : BuildScenePlacementPreview(sceneTarget);

                break;
            case WorkspacePlacementTool.CharacterFocus:
                newPreview = BuildFocusBranchPlacementPreview(worldX, worldY, FocusType.Character, WorkspacePlacementTool.CharacterFocus);

                break;
            case WorkspacePlacementTool.ChoiceFocus:
                newPreview = BuildFocusBranchPlacementPreview(worldX, worldY, FocusType.Choice, WorkspacePlacementTool.ChoiceFocus);

                break;
            case WorkspacePlacementTool.BackgroundFocus:
                var backgroundTarget = ResolveBackgroundFocusPlacementTarget(worldX, worldY);
                newPreview = backgroundTarget is null
                    ? null
                    : new PlacementPreview(
                        WorkspacePlacementTool.BackgroundFocus,
                        backgroundTarget.AnchorRect,
                        backgroundTarget.IsValid,
                        $"background valid={backgroundTarget.IsValid}",
                        ResolveTimelineIndex(worldX) ?? 0);

                break;
            default:
                newPreview = null;

                break;
        }

        // The preview is replaced even with no tool active, but only an active tool triggers the
        // debug text and a redraw here.
        _placementPreview = newPreview;

        if (_placementTool != WorkspacePlacementTool.None)
        {
            PublishPlacementDebug();

            InvalidateVisual();
        }
    }

    /// <summary>
    /// Null from the target resolver passes through as no preview; the label is only debug text,
    /// and the spawn index becomes the preview index.
    /// </summary>
    private PlacementPreview BuildFocusBranchPlacementPreview(
        double worldX,
        double worldY,
        FocusType focusType,
        WorkspacePlacementTool tool)
    {
        var target = ResolveFocusBranchPlacementTarget(worldX, worldY, focusType);

        if (target is null)
        {
            return null;
        }

        var label = $"source={target.Source.Id}, split={target.SpawnIndex}, " +
            $"mode={(target.UsesExistingSplit ? "fan-out" : "split")}, valid={target.IsValid}";

        return new PlacementPreview(
            tool,
            target.AnchorRect,
            target.IsValid,
            label,
            target.SpawnIndex);
    }

    /// <summary>
    /// The seam rect is computed up front because every outcome except a plain successful add draws
    /// at the insertion point.
    /// </summary>
    private PlacementPreview BuildScenePlacementPreview(SceneDropTarget target)
    {
        var globalIndex = target.GlobalDropIndex;
        var insertRect = InsertionGapRect(globalIndex, target.AnchorRect.Top, target.AnchorRect.Bottom);

        if (Workspace is null)
        {
            return new PlacementPreview(WorkspacePlacementTool.Scene, insertRect, false, "no workspace", target.GlobalDropIndex, true);
        }

        // The candidate scene uses the local drop index, length 16 and the focus colour, and is
        // checked against the focus scenes and its timestamp track.
        var candidate = new WorkspaceScene(
            target.LocalDropIndex,
            16,
            target.Focus.Color);

        var scenesValidation = SegmentTrackRules<WorkspaceScene>.CanAdd(target.Focus.Scenes, candidate, Workspace.TimestampTrackForFocus(target.Focus));

        // When the target inserts time, validity comes from the gap-insert command with one space,
        // and the plain-add error only supplies the reason text.
        if (target.InsertsTime)
        {
            var spaces = 1;
            // The insert and make-room paths build the same key shape, so they reuse each other's
            // cached verdicts for a focus and index.
            var key = (target.Focus.Id, target.GlobalDropIndex, spaces);

            if (!_sceneGapPlacementMemo.TryGet(key, out var insertValid, out _))
            {
                insertValid = new AddSceneInGapCommand(() => Workspace, target.Focus.Id, target.GlobalDropIndex, spaces, candidate)
                    .CanExecute()
                    .Success;

                _sceneGapPlacementMemo.Store(key, insertValid, "not checked");
            }

            var insertLabel = insertValid
                ? $"insert: focus={target.Focus.Id}, global={target.GlobalDropIndex}"
                : scenesValidation.ErrorMessage ?? "scene insertion rejected";

            return new PlacementPreview(WorkspacePlacementTool.Scene, insertRect, insertValid, insertLabel, target.GlobalDropIndex, true);
        }

        // A plain add that passes is shown on the anchor rect and, unlike the other outcomes, does
        // not pass true in the sixth constructor slot.
        if (scenesValidation.Success)
        {
            return new PlacementPreview(
                WorkspacePlacementTool.Scene,
                target.AnchorRect,
                true,
                $"focus={target.Focus.Id}, local={target.LocalDropIndex}, global={target.GlobalDropIndex}, valid={scenesValidation.Success}",
                target.GlobalDropIndex,
                false,
                true);
        }

        // A plain add that fails is retried as inserting one space at the global index; the
        // preview is valid if that command could run.
        var makeRoomSpaces = 1;
        var makeRoomKey = (target.Focus.Id, target.GlobalDropIndex, makeRoomSpaces);

        if (!_sceneGapPlacementMemo.TryGet(makeRoomKey, out var isValid, out _))
        {
            isValid = new AddSceneInGapCommand(() => Workspace, target.Focus.Id, target.GlobalDropIndex, makeRoomSpaces, candidate)
                .CanExecute()
                .Success;

            _sceneGapPlacementMemo.Store(makeRoomKey, isValid, "not checked");
        }

        var label = isValid
            ? $"make room: insert {makeRoomSpaces} space at global={target.GlobalDropIndex}"
            : scenesValidation.ErrorMessage ?? "scene placement rejected";

        return new PlacementPreview(WorkspacePlacementTool.Scene, insertRect, isValid, label, target.GlobalDropIndex, true);
    }

    /// <summary>
    /// The horizontal extent starts at RightExclusivePx of the anchor and ends at the larger of
    /// that and LeftPx minus one, so the right edge is never left of the left edge; only the centre
    /// X is used when drawing the seam.
    /// </summary>
    private Rect InsertionGapRect(int anchorIndex, int top, int bottom)
    {
        var gapMap = _layout.GapMap;
        var centerPx = gapMap.RightExclusivePx(anchorIndex);
        var left = Math.Max(centerPx, gapMap.LeftPx(anchorIndex) - 1);

        return new Rect(centerPx, top, left, bottom);
    }

    private void DrawPlacementPreview(DrawingContext context, double offsetX, double offsetY, double scale)
    {
        var preview = _placementPreview;

        if (preview is null)
        {
            return;
        }

        // Valid previews use the hover colours; invalid ones use the palette's invalid colour, or
        // IndianRed when there is no palette or it gives none.
        var accent = preview.IsValid
            ? HoverStyle.BorderColor
            : _palette?.Invalid ?? Colors.IndianRed;

        var fill = new SolidColorBrush(preview.IsValid ? HoverStyle.BorderFill : WithOpacity(accent, 0.32));
        // The stroke is the accent at 0.9 opacity and 2 units wide; invalid fills use the accent
        // at 0.32.
        var pen = new Pen(new SolidColorBrush(WithOpacity(accent, 0.9)), 2);

        var screenRect = preview.AnchorRect.ToScreen(offsetX, offsetY, scale);

        // This style only strokes the rounded outline, with no fill brush.
        if (preview.AsFill)
        {
            var radius = 6 * scale;
            context.DrawRectangle(null, pen, screenRect, radius, radius);

            return;
        }

        if (preview.AsInsertion)
        {
            // Scenes keep their full inset stroked shell; insertion previews stay
            // as a faint center seam.
            Color strokeColor = pen.Brush is ISolidColorBrush solidBrush
                ? solidBrush.Color
                : Colors.Transparent;

            // The pen above always has a SolidColorBrush, so the seam gets the accent colour at
            // 0.9 opacity.
            DrawSeamLineScreen(
                context,
                screenRect.Center.X,
                screenRect.Top,
                screenRect.Bottom,
                strokeColor);

            return;
        }

        // The corner radius is scaled with the zoom so it keeps the same on-screen size.
        var roundRadius = 6 * scale;
        context.DrawRectangle(fill, pen, screenRect, roundRadius, roundRadius);
    }

    /// <summary>
    /// Sends nothing unless debug chrome is visible and a tool is active; the text has the index,
    /// validity and reason, or "none" with no target.
    /// </summary>
    private void PublishPlacementDebug()
    {
        if (!DebugChromeVisible || _placementTool == WorkspacePlacementTool.None)
        {
            return;
        }

        var text = _placementPreview is null
            ? $"placement {_placementTool}\ntarget: none"
            : $"placement {_placementTool}\nindex: {_placementPreview.Index}\nvalid: {_placementPreview.IsValid}\nreason: {_placementPreview.Reason}";

        SceneDragDebugChanged?.Invoke(text);
    }

    /// <summary>
    /// Opacity is scaled to a byte and truncated: 0.32 gives alpha 81 and 0.9 gives 229. Values
    /// outside 0 to 1 are clamped.
    /// </summary>
    private static Color WithOpacity(Color color, double opacity)
    {
        return Color.FromArgb((byte)Math.Clamp(opacity * 255, 0, 255), color.R, color.G, color.B);
    }

    private static int ClampStartIndex(Lane lane, int globalIndex, int itemLength)
    {
        return ClampStartIndex(lane.Length, globalIndex, itemLength);
    }

    private static int ClampStartIndex(int laneLength, int globalIndex, int itemLength)
    {
        return WorkspaceDragGeometry.ClampStartIndex(laneLength, globalIndex, itemLength);
    }

    /// <summary>
    /// Snaps with a step of 16 through the shared drag geometry.
    /// </summary>
    private static int SpaceFloor(int index)
    {
        return WorkspaceDragGeometry.SpaceFloor(index, 16);
    }

    /// <summary>
    /// The memo keys hold only positions and ids, not workspace contents, so cached verdicts stay
    /// in use until this runs.
    /// </summary>
    private void ResetPlacementValidationMemos()
    {
        _focusBranchPlacementMemo.Reset();
        _backgroundFocusPlacementMemo.Reset();
        _sceneGapPlacementMemo.Reset();
    }

    /// <summary>
    /// Story or background is decided once from the press point's Y and holds for the whole drag.
    /// The rectangle starts at the press point, not at the coordinates passed in, and any earlier
    /// selection is dropped.
    /// </summary>
    private void BeginRemoveRegion(double worldX, double worldY)
    {
        _isRemoveRegion = true;
        _removeRegionIsBackground = !IsStoryRegion(_drag.PressPoint.Y);
        _removeSelection = null;
        _hasPersistedItemRegion = false;
        _removeRegionStartWorld = _drag.PressPoint;
        _removeRegionCurrentWorld = new Point(worldX, worldY);
        PublishRemoveRegionPreview();
        InvalidateVisual();
    }

    /// <summary>
    /// Only the moving corner changes; the id lists are recomputed and republished on every move.
    /// </summary>
    private void UpdateRemoveRegion(double worldX, double worldY)
    {
        _removeRegionCurrentWorld = new Point(worldX, worldY);
        PublishRemoveRegionPreview();
        InvalidateVisual();
    }

    /// <summary>
    /// Empty lists are published so listeners clear any preview highlight; no RegionSelected is
    /// raised.
    /// </summary>
    private void CancelRemoveRegion()
    {
        _isRemoveRegion = false;
        _removeSelection = null;
        _hasPersistedItemRegion = false;
        RegionSelectionPreviewChanged?.Invoke(Array.Empty<WorkspaceSceneId>(), Array.Empty<FocusId>(), Array.Empty<TimestampId>());
        InvalidateVisual();
    }

    /// <summary>
    /// Each list is recomputed by scanning all workspace items against the current rectangle.
    /// </summary>
    private void PublishRemoveRegionPreview()
    {
        RegionSelectionPreviewChanged?.Invoke(
            ResolveRemoveRegionSceneIds(),
            ResolveRemoveRegionFocusIds(),
            ResolveRemoveRegionTimestampIds());
    }

    /// <summary>
    /// A time span is kept only for story regions. The event is raised only when there is a span or
    /// at least one hit, so an empty background drag raises nothing.
    /// </summary>
    private void CommitRemoveRegion(double worldX, double worldY)
    {
        _removeRegionCurrentWorld = new Point(worldX, worldY);
        _isRemoveRegion = false;
        _removeSelection = _removeRegionIsBackground ? null : ResolveRemoveRegionSpan();
        var sceneIds = ResolveRemoveRegionSceneIds();
        var focusIds = ResolveRemoveRegionFocusIds();
        var timestampIds = ResolveRemoveRegionTimestampIds();
        // The persisted flag keeps HasRegionSelection true after the drag when items were hit,
        // even without a span.
        _hasPersistedItemRegion = sceneIds.Count > 0 || focusIds.Count > 0 || timestampIds.Count > 0;
        InvalidateVisual();

        if (_removeSelection.HasValue || sceneIds.Count > 0 || focusIds.Count > 0 || timestampIds.Count > 0)
        {
            RegionSelected?.Invoke(
                _removeRegionIsBackground ? WorkspaceTimestampArea.Background : WorkspaceTimestampArea.Story,
                _removeSelection,
                sceneIds,
                focusIds,
                timestampIds);
        }
    }

    /// <summary>
    /// Adds 12 screen pixels of padding on each side, converted to world units by the zoom: at
    /// scale 2 that is 6, at 0.5 it is 24. The scale is floored at 0.01, and Y gets no padding.
    /// </summary>
    private Rect RemoveRegionRect()
    {
        var horizontalPadding = 12 / Math.Max(CanvasVm?.Scale ?? 1, 0.01);

        return new Rect(
            (int)Math.Round(Math.Min(_removeRegionStartWorld.X, _removeRegionCurrentWorld.X) - horizontalPadding),
            (int)Math.Round(Math.Min(_removeRegionStartWorld.Y, _removeRegionCurrentWorld.Y)),
            (int)Math.Round(Math.Max(_removeRegionStartWorld.X, _removeRegionCurrentWorld.X) + horizontalPadding),
            (int)Math.Round(Math.Max(_removeRegionStartWorld.Y, _removeRegionCurrentWorld.Y)));
    }

    /// <summary>
    /// Keeps scenes whose area matches the drag area and whose visual bounds overlap the padded
    /// rectangle.
    /// </summary>
    private IReadOnlyList<WorkspaceSceneId> ResolveRemoveRegionSceneIds()
    {
        if (Workspace is null)
        {
            return [];
        }

        var region = RemoveRegionRect();

        return Workspace.GetAllItems()
            .OfType<WorkspaceScene>()
            .Where(scene => IsBackgroundScene(scene) == _removeRegionIsBackground)
            .Where(scene => VisualBoundsOf(scene).Overlaps(region))
            .Select(scene => scene.Id)
            .ToList();
    }

    /// <summary>
    /// A focus is picked when its own bounds overlap the rectangle or when it holds any picked
    /// scene, so a scene hit also selects its focus.
    /// </summary>
    private IReadOnlyList<FocusId> ResolveRemoveRegionFocusIds()
    {
        if (Workspace is null)
        {
            return [];
        }

        var region = RemoveRegionRect();

        // Rebuilds the same scene set as ResolveRemoveRegionSceneIds, as a hash set for the
        // lookups below.
        var lassoedSceneIds = Workspace.GetAllItems()
            .OfType<WorkspaceScene>()
            .Where(scene => IsBackgroundScene(scene) == _removeRegionIsBackground)
            .Where(scene => VisualBoundsOf(scene).Overlaps(region))
            .Select(scene => scene.Id)
            .ToHashSet();

        return Workspace.GetAllFocusesIncludingBackground()
            .Where(focus => Workspace.IsBackgroundFocus(focus.Id) == _removeRegionIsBackground)
            .Where(focus => VisualBoundsOf(focus).Overlaps(region) || focus.Scenes.Items.Any(scene => lassoedSceneIds.Contains(scene.Id)))
            .Select(focus => focus.Id)
            .ToList();
    }
}
