/*
 * Ends scene drags, scene resizes and scene placements on the workspace canvas by building a
 * command for each gesture and calling CanExecute on it before anything runs. A drag sorts the
 * dragged scenes by Start and rejects a drop that would change nothing. It then re-checks the drop
 * with a MoveSceneCommand, and runs one with entrance animations chosen per focus and per scene. A
 * resize follows the same check-then-run pattern with ResizeSceneCommand. A placement resolves a
 * drop target from world coordinates, builds an add command (plain add, time-inserting gap add or
 * gap fallback), runs it together with any newly created scene data and selects the new scene. A
 * separate path turns a reorder inside a scene's potentials list into a ShiftPotentialCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.Segments;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.VisualCore.Geometry;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.ViewModels;

namespace Elvoro.AvaloniaUI.Workspace.Canvas
{
    /// <summary>
    /// Interactive canvas control that owns workspace-panel mechanics and
    /// delegates world drawing to a <see cref="WorkspaceLayer"/>.
    /// </summary>
    public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
    {
        /// <summary>
        /// Returns null, meaning no shift, in several cases: nothing is dragged, the scene or
        /// library cannot be resolved, the target id is not in the potentials list, the block-range
        /// search reports a last index below zero, or the target lies inside the dragged block.
        /// Otherwise the dragged block is named by the ids of its first and last items, and the
        /// drop gap is turned into a slot by DropIndexMath.GapToSlot.
        /// </summary>
        private ShiftPotentialCommand BuildPotentialShift(
            WorkspaceSceneId sceneId,
            IReadOnlyList<Guid> draggedIds,
            Guid targetId,
            ReorderPlacement placement)
        {
            if (draggedIds.Count == 0)
            {
                return null;
            }
            WorkspaceScene scene = ResolvePotentialsScene(sceneId);
            if (scene == null)
            {
                return null;
            }
            LibraryManager library = PaneViewModel?.Library;
            if (library == null)
            {
                return null;
            }
            SceneData data = scene.Scene.Data;
            IReadOnlyList<PotentialScene> items = data.Potentials.Items;
            // A negative index means the target id is not among the potentials.
            int targetIndex = UniqueListSearch.IndexOfById(items, targetId);
            if (targetIndex < 0)
            {
                return null;
            }
            (int first, int last) = UniqueListSearch.ContiguousBlockRange(items, draggedIds);
            if (last < 0)
            {
                return null;
            }
            // Dropping onto any member of the dragged block would leave the order unchanged, so no
            // command is built.
            if (targetIndex >= first && targetIndex <= last)
            {
                return null;
            }
            // A drop After the target uses the gap behind it and Before uses the gap in front of
            // it. For example, target index 3 gives gap 4 for After and gap 3 for Before, and that
            // gap is converted against the block's first index.
            int gapSlot = DropIndexMath.GapToSlot(
                placement == ReorderPlacement.After ? targetIndex + 1 : targetIndex,
                first);
            // The library is captured in a closure so the command resolves it when it runs; the
            // block is passed as its edge item ids rather than indices.
            return new ShiftPotentialCommand(() => library, data.Id, items[first].Id, items[last].Id, gapSlot);
        }
        private void OnSceneDragCompleted(
            IReadOnlyList<WorkspaceScene> scenes,
            Focus fromFocus,
            Focus targetFocus,
            int dropIndex,
            int? forcedShiftSpaceDrop,
            IReadOnlyDictionary<WorkspaceSceneId, Rect> originRects,
            bool isFreeMoveWithinFocus)
        {
            if (PaneViewModel == null || scenes.Count == 0)
            {
                return;
            }

            // Sorting by Start makes firstScene and lastScene the block edges whatever order the
            // selection arrived in. For example, scenes starting at 8 and 4 give firstScene at 4
            // and lastScene at 8.
            List<WorkspaceScene> ordered = scenes.OrderBy(scene => scene.Start).ToList();
            WorkspaceScene firstScene = ordered[0];
            WorkspaceScene lastScene = ordered[^1];

            // Dropping back into the same focus at the first scene's own start is a no-op, so it
            // returns before any command is built.
            if (dropIndex == firstScene.Start && targetFocus.Id.Equals(fromFocus.Id))
            {
                return;
            }

            // CanDropScenes looks up the source focus again from the workspace using the first
            // scene, rather than trusting fromFocus, and rejects the drop unless a matching
            // MoveSceneCommand can execute.
            if (!CanDropScenes(scenes, targetFocus, dropIndex, forcedShiftSpaceDrop).IsValid)
            {
                return;
            }

            MoveSceneCommand command = new MoveSceneCommand(
                PaneViewModel.Workspace,
                fromFocus,
                targetFocus,
                firstScene,
                lastScene,
                dropIndex,
                forcedShiftSpaceDrop);
            Dictionary<Guid, Entrance> entrances;
            // A move inside one focus only signals that focus; the dragged scenes get no drop-in
            // entrance.
            if (targetFocus.Id.Equals(fromFocus.Id))
            {
                entrances = new Dictionary<Guid, Entrance>
                {
                    [fromFocus.Id.Value] = Entrance.Signal(),
                };
            }
            else
            {
                // For a move between focuses, every dragged scene gets a drop-in entrance only
                // when ShouldDropInSceneDrag says so. Both focuses are then signalled, and the
                // indexer overwrites any entry with the same key.
                entrances = ShouldDropInSceneDrag(fromFocus, targetFocus, firstScene, lastScene, dropIndex, isFreeMoveWithinFocus)
                    ? new Dictionary<Guid, Entrance>(SceneDragEntrances(scenes))
                    : new Dictionary<Guid, Entrance>();
                entrances[fromFocus.Id.Value] = Entrance.Signal();
                entrances[targetFocus.Id.Value] = Entrance.Signal();
            }
            // The prepared settle is completed with the result whether or not the command ran,
            // while the selection changes to the dragged scenes only after a successful run.
            bool executed = Execute(command, entrances);
            _workspaceLayer.CompletePreparedSceneSettle(executed);
            if (executed)
            {
                PaneViewModel.ReplaceSceneSelection(scenes.Select(scene => scene.Id));
            }
        }

        /// <summary>True when a drag should publish drop-in entrances for the dragged scenes.</summary>
        private static bool ShouldDropInSceneDrag(
            Focus fromFocus,
            Focus targetFocus,
            WorkspaceScene firstScene,
            WorkspaceScene lastScene,
            int dropIndex,
            bool isFreeMoveWithinFocus)
        {
            // Asks the track orchestration rules whether the move would succeed. A single scene
            // and a range of scenes use different rules within one focus, and a move between
            // focuses is always checked from the first scene.
            bool sameFocus = targetFocus.Id.Equals(fromFocus.Id);
            bool singleScene = firstScene.Id.Equals(lastScene.Id);
            // The dragged range is read from the source focus between the two edge scenes and is
            // used only by the multi-scene check.
            IReadOnlyList<WorkspaceScene> dragged = fromFocus.Scenes.GetItemsBetween(firstScene, lastScene);
            bool wouldMove;
            if (sameFocus)
            {
                wouldMove = singleScene
                    ? SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentWithinTrack(fromFocus.Scenes, firstScene, dropIndex, null, null).Success
                    : SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentRangeWithinTrack(fromFocus.Scenes, dragged, dropIndex, null).Success;
            }
            else
            {
                wouldMove = SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentBetweenTracks(fromFocus.Scenes, targetFocus.Scenes, firstScene, dropIndex, null).Success;
            }

            // When the rules reject the move, the scenes are shown dropping in. When the move
            // would succeed, drop-in applies only to a single scene moved inside its own focus
            // outside free-move mode.
            if (!wouldMove)
            {
                return true;
            }

            return sameFocus && singleScene && !isFreeMoveWithinFocus;
        }

        /// <summary>
        /// Gives every scene the same DropIn(0) entrance keyed by its id value; repeated ids
        /// collapse to one entry.
        /// </summary>
        private static IReadOnlyDictionary<Guid, Entrance> SceneDragEntrances(IReadOnlyList<WorkspaceScene> scenes)
        {
            Dictionary<Guid, Entrance> entrances = new Dictionary<Guid, Entrance>();
            foreach (WorkspaceScene scene in scenes)
            {
                entrances[scene.Id.Value] = Entrance.DropIn(0);
            }

            return entrances;
        }

        /// <summary>
        /// Copies drag debug text into the view model and drops it when no view model is attached.
        /// </summary>
        private void OnSceneDragDebugChanged(string text)
        {
            if (PaneViewModel != null)
            {
                PaneViewModel.WorkspaceDebugText = text;
            }
        }

        /// <summary>
        /// Checks a drop by building the same MoveSceneCommand the drag would run and calling only
        /// CanExecute. A rejection with an error becomes "Type: message", or "Type: command has no
        /// work" when the message is blank.
        /// </summary>
        private SceneDropValidation CanDropScenes(
            IReadOnlyList<WorkspaceScene> scenes,
            Focus targetFocus,
            int localDropIndex,
            int? forcedShiftSpaceDrop = null)
        {
            if (PaneViewModel == null)
            {
                return SceneDropValidation.Invalid("no workspace view model");
            }
            if (scenes.Count == 0)
            {
                return SceneDropValidation.Invalid("empty drag payload");
            }

            List<WorkspaceScene> ordered = scenes.OrderBy(scene => scene.Start).ToList();
            WorkspaceScene firstScene = ordered[0];
            WorkspaceScene lastScene = ordered[^1];
            // The source focus comes from where the earliest scene currently sits in the
            // workspace.
            Focus fromFocus = PaneViewModel.Workspace.GetSceneFocus(firstScene);
            if (fromFocus == null)
            {
                return SceneDropValidation.Invalid("source focus not found");
            }
            if (targetFocus.Id.Equals(fromFocus.Id) && localDropIndex == firstScene.Start)
            {
                return SceneDropValidation.Invalid("same focus and same start");
            }

            MoveSceneCommand command = new MoveSceneCommand(
                PaneViewModel.Workspace,
                fromFocus,
                targetFocus,
                firstScene,
                lastScene,
                localDropIndex,
                forcedShiftSpaceDrop);
            CommandResult result = command.CanExecute();
            return result.Success
                ? SceneDropValidation.Valid("command can execute")
                : SceneDropValidation.Invalid(result.Error == null
                    ? "command rejected drop"
                    : string.IsNullOrWhiteSpace(result.Error.Message)
                        ? $"{result.Error.Type}: command has no work"
                        : $"{result.Error.Type}: {result.Error.Message}");
        }

        /// <summary>
        /// Ignores an unchanged start and length, checks through CanResizeScene, then runs a
        /// ResizeSceneCommand; the result of Execute is not used here.
        /// </summary>
        private void OnSceneResizeCompleted(WorkspaceScene scene, Focus focus, int newStart, int newLength, Rect originRect)
        {
            if (PaneViewModel == null || (newStart == scene.Start && newLength == scene.Length))
            {
                return;
            }
            if (!CanResizeScene(scene, focus, newStart, newLength).IsValid)
            {
                return;
            }

            FocusId focusId = focus.Id;
            // The running command resolves the focus by id each time it needs it and throws if
            // that focus has been removed. The check at CanResizeScene instead captures the focus
            // object directly.
            ResizeSceneCommand command = new ResizeSceneCommand(
                () => PaneViewModel.Workspace.FindFocus(focusId) ?? throw new System.InvalidOperationException("The scene's focus no longer exists."),
                scene.Id,
                newStart,
                newLength,
                PaneViewModel.Workspace.TimestampTrackForFocus(focus));
            Execute(command);
        }

        private SceneDropValidation CanResizeScene(WorkspaceScene scene, Focus focus, int newStart, int newLength)
        {
            if (PaneViewModel == null)
            {
                return SceneDropValidation.Invalid("no workspace view model");
            }
            if (newStart == scene.Start && newLength == scene.Length)
            {
                return SceneDropValidation.Invalid("no change");
            }

            ResizeSceneCommand command = new ResizeSceneCommand(
                () => focus,
                scene.Id,
                newStart,
                newLength,
                PaneViewModel.Workspace.TimestampTrackForFocus(focus));
            CommandResult result = command.CanExecute();
            return result.Success
                ? SceneDropValidation.Valid("command can execute")
                : SceneDropValidation.Invalid(result.Error == null
                    ? "command rejected resize"
                    : string.IsNullOrWhiteSpace(result.Error.Message)
                        ? $"{result.Error.Type}: command has no work"
                        : $"{result.Error.Type}: {result.Error.Message}");
        }

        private bool PlaceSceneAt(double worldX, double worldY)
        {
            if (PaneViewModel == null)
            {
                return false;
            }

            // Placement fails with false when no drop target exists under the world point or no
            // add command can be built.
            SceneDropTarget target = _workspaceLayer.ResolveSceneDropTarget(worldX, worldY, 16, null);
            if (target == null)
            {
                return false;
            }

            (Command command, WorkspaceScene scene, SceneData ownedSceneData)? built = BuildAddSceneCommand(target);
            if (built == null)
            {
                return false;
            }

            (Command command, WorkspaceScene scene, SceneData ownedSceneData) = built.Value;
            // The command runs together with the scene data created for it, if any, and the new
            // scene grows in from the target's anchor rectangle; the scene is selected only if the
            // run succeeds.
            if (!ExecuteCreatedSceneDataThenWorkspace(
                    command,
                    ownedSceneData,
                    new Dictionary<Guid, Entrance>
                    {
                        [scene.Id.Value] = Entrance.GrowInFrom(target.AnchorRect),
                    }))
            {
                return false;
            }

            PaneViewModel.SelectOnlyScene(scene);
            return true;
        }

        /// <summary>
        /// Builds a 16-unit scene at the local drop index in the focus colour. When scene data is
        /// armed, the scene wraps that library data instead, and ownedSceneData becomes null
        /// because no new data is created. An armed id missing from the library yields null.
        /// </summary>
        private (Command Command, WorkspaceScene Scene, SceneData OwnedSceneData)? BuildAddSceneCommand(SceneDropTarget target)
        {
            if (PaneViewModel == null)
            {
                return null;
            }

            int length = 16;
            SpanTrack<Timestamp> timestampTrack = PaneViewModel.Workspace.TimestampTrackForFocus(target.Focus);
            WorkspaceScene scene = new WorkspaceScene(target.LocalDropIndex, length, target.Focus.Color);
            SceneData ownedSceneData = scene.Scene.Data;
            if (PaneViewModel.ArmedSceneDataId is SceneId armedId)
            {
                SceneData data = PaneViewModel.Library?.FindSceneData(armedId);
                if (data == null)
                {
                    return null;
                }

                Scene instance = new Scene(data, target.Focus.Color);
                scene = scene.WithScene(instance);
                ownedSceneData = null;
            }

            // A time-inserting target always uses a gap add of one second at the global drop
            // index.
            if (target.InsertsTime)
            {
                int gapLengthSeconds = 1;
                AddSceneInGapCommand speculativeGap = new AddSceneInGapCommand(
                    PaneViewModel.Workspace,
                    target.Focus.Id,
                    target.GlobalDropIndex,
                    gapLengthSeconds,
                    scene);
                AddSceneInGapCommand ownedGap = new AddSceneInGapCommand(
                    PaneViewModel.Workspace,
                    target.Focus.Id,
                    target.GlobalDropIndex,
                    gapLengthSeconds,
                    scene,
                    ResolveLibrary());
                // The library-aware command is always the one returned. It is also the one checked
                // when the scene wraps library data; new scene data is checked through the variant
                // built without a library.
                Command speculative = ownedSceneData == null ? ownedGap : speculativeGap;
                if (!speculative.CanExecute().Success)
                {
                    return null;
                }

                return (ownedGap, scene, ownedSceneData);
            }

            AddSceneCommand speculativeAdd = new AddSceneCommand(
                () => target.Focus,
                () => [scene],
                timestampTrack,
                target.LocalDropIndex,
                resolveLibrary: null,
                resolveWorkspace: null);
            AddSceneCommand ownedAdd = new AddSceneCommand(
                () => target.Focus,
                () => [scene],
                timestampTrack,
                target.LocalDropIndex,
                ResolveLibrary(),
                ResolveWorkspace());
            // The same check-one, return-owned choice applies to the plain add at the local drop
            // index.
            Command speculativeCommand = ownedSceneData == null ? ownedAdd : speculativeAdd;
            if (speculativeCommand.CanExecute().Success)
            {
                return (ownedAdd, scene, ownedSceneData);
            }

            // When the plain add is rejected, placement falls back to inserting a one-second gap
            // at the global drop index, and returns null if even that cannot execute.
            int fallbackGapSeconds = 1;
            AddSceneInGapCommand speculativeFallback = new AddSceneInGapCommand(
                PaneViewModel.Workspace,
                target.Focus.Id,
                target.GlobalDropIndex,
                fallbackGapSeconds,
                scene);
            AddSceneInGapCommand ownedFallback = new AddSceneInGapCommand(
                PaneViewModel.Workspace,
                target.Focus.Id,
                target.GlobalDropIndex,
                fallbackGapSeconds,
                scene,
                ResolveLibrary());
            Command fallback = ownedSceneData == null ? ownedFallback : speculativeFallback;
            if (!fallback.CanExecute().Success)
            {
                return null;
            }

            return (ownedFallback, scene, ownedSceneData);
        }
    }
}
