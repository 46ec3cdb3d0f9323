/*
 * Turns canvas gestures on scenes and timestamps into commands and runs them through the control's
 * Execute and ExecuteWithTimestampReflow helpers. Creating scenes is a two-stage operation: scene
 * data is first added through the library's command manager, then the workspace command runs, and
 * the library step is undone if the workspace step fails. Removing, resizing and nudging scenes
 * capture focus ids so each command looks up its focus again when it runs. Region selection saves
 * a pending span and area in fields that DeleteSelectedRegionSpan later reads and
 * CancelRegionSelection resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Library;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Commands.AppDomain.Workspace.Lanes;

namespace Elvoro.AvaloniaUI.Workspace.Canvas
{
    public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
    {
        /// <summary>
        /// Wraps one scene in a single-item list. A null argument becomes an empty list, so the
        /// call skips the library stage and runs only the workspace command.
        /// </summary>
        private bool ExecuteCreatedSceneDataThenWorkspace(
            Command workspaceCommand,
            SceneData createdSceneData,
            IReadOnlyDictionary<Guid, Entrance>? entrances = null) =>
            ExecuteCreatedSceneDataThenWorkspace(
                workspaceCommand,
                createdSceneData != null ? new[] { createdSceneData } : Array.Empty<SceneData>(),
                entrances);

        private bool ExecuteCreatedSceneDataThenWorkspace(
            Command workspaceCommand,
            IReadOnlyList<SceneData> createdSceneData,
            IReadOnlyDictionary<Guid, Entrance>? entrances = null)
        {
            // With no library or no created scenes there is nothing to add to the library, so only
            // the workspace command runs.
            var library = PaneViewModel?.Library;
            if (library is null || createdSceneData.Count == 0)
                return ExecuteWithTimestampReflow(workspaceCommand, entrances);

            // The guard is attached to every folder command so that undoing them can check whether
            // a workspace still references the scenes.
            var sceneCreationUndoGuard = BuildSceneCreationUndoGuard(PaneViewModel!, library);
            // The missing-recycle-bin check throws before any command has executed, so a failure
            // here leaves no partial state.
            var recycleBin = PaneViewModel!.LibraryRecycleBin
                ?? throw new InvalidOperationException("A recycle bin is required to create scenes.");
            // DistinctBy keeps a scene listed twice from being added twice. Grouping by library
            // position yields one folder command per position. For example, three scenes where two
            // share a position give two commands, which are then batched.
            var folderCommands = createdSceneData
                .DistinctBy(sceneData => sceneData.Id)
                .GroupBy(library.ScenePositionFor)
                .Select(group => (Command)new SceneDataAddFolderCommand(
                    group.Key,
                    group.Key,
                    group.Cast<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ISceneExplore>().ToList(),
                    recycleBin,
                    sceneCreationUndoGuard))
                .ToList();
            // A single command runs unwrapped. Several commands run as one batch so they undo
            // together.
            var sceneCommand = folderCommands.Count == 1
                ? folderCommands[0]
                : new BatchCommand(folderCommands);
            // The library stage runs first so that the scene data already exists when the
            // workspace command places the scenes.
            var sceneResult = library.CommandManager.Execute(sceneCommand);
            // If the library stage fails, its message is shown and the workspace command is never
            // attempted.
            if (!sceneResult.Success)
            {
                PaneViewModel.ShowCommandFeedback(sceneResult.Error?.Message);
                return false;
            }

            if (ExecuteWithTimestampReflow(workspaceCommand, entrances))
                return true;

            // If the workspace step fails, undoing the library's most recent command reverts the
            // scene creation run just above. This keeps the library from holding scene data that
            // the workspace never placed.
            var undo = library.CommandManager.Undo();
            if (!undo.Success)
                PaneViewModel.ShowCommandFeedback(undo.Error?.Message);
            return false;
        }

        /// <summary>
        /// Builds the guard the library's placement commands consult when they are undone: it reports
        /// whether any workspace still references the given scenes.
        /// </summary>
        private static Func<IReadOnlyCollection<SceneId>, bool> BuildSceneCreationUndoGuard(
            WorkspaceCanvasViewModel viewModel,
            LibraryManager library)
        {
            // The guard captures these values when it is built. resolveWorkspaces is called each
            // time the guard runs, so it checks the workspaces that exist at undo time.
            var resolveWorkspaces = viewModel.ResolveAllWorkspaces;
            var recycleBin = viewModel.LibraryRecycleBin;
            var undoHistory = viewModel.UndoHistoryRegistry;
            return sceneIds => SceneDataCreationReferenceScrub
                .HasReferences(resolveWorkspaces(), library, sceneIds, recycleBin, undoHistory);
        }

        private bool AddSceneAtCursor()
        {
            if (PaneViewModel is null)
                return false;
            // Places the scene at the cursor's world coordinates, not its screen position.
            return PlaceSceneAt(PaneViewModel.CursorWorld.X, PaneViewModel.CursorWorld.Y);
        }

        private IReadOnlyList<Command> BuildSceneRemovalCommands(IReadOnlyList<WorkspaceScene> scenes)
        {
            var viewModel = PaneViewModel;
            if (viewModel is null || scenes.Count == 0)
                return Array.Empty<Command>();

            var commands = new List<Command>();
            // Groups scenes by their focus so there is one removal command per focus. Scenes
            // without a focus are dropped, which can leave the list empty.
            foreach (var group in scenes.GroupBy(scene => viewModel.Workspace.GetSceneFocus(scene))
                         .Where(group => group.Key != null))
            {
                // Only the focus id is captured. The command looks up the focus when it runs and
                // throws if that branch has gone.
                var focusId = group.Key!.Id;
                var sceneIds = group.Select(scene => scene.Id).ToList();
                commands.Add(new RemoveSceneCommand(() =>
                    viewModel.Workspace.FindFocus(focusId)
                        ?? throw new InvalidOperationException("The scene's Workspace branch no longer exists."),
                    sceneIds));
            }

            return commands;
        }

        private bool RemoveScenesFromWorkspace(IReadOnlyList<WorkspaceScene> scenes)
        {
            if (PaneViewModel is null)
                return false;
            var commands = BuildSceneRemovalCommands(scenes);
            if (commands.Count == 0)
                return false;
            // Removals from several focuses run as one batch so a single undo restores all of
            // them.
            var command = commands.Count == 1 ? commands[0] : new BatchCommand(commands);
            if (!Execute(command))
                return false;
            // The selection is cleared only after the removal succeeds. On failure the selection
            // stays as it was.
            PaneViewModel.ClearSceneSelection();
            return true;
        }

        private bool ResizeSelectedScenes(int lengthDelta)
        {
            if (PaneViewModel is null || PaneViewModel.SelectedSceneIds.Count == 0)
                return false;
            var commands = new List<Command>();
            var explicitEntrances = new Dictionary<Guid, Entrance>();
            // Visits story and background focuses alike, so a selected scene is resized wherever
            // it lives.
            foreach (var focus in PaneViewModel.Workspace.GetAllFocusesIncludingBackground())
            {
                foreach (var scene in focus.Scenes.Items)
                {
                    if (!PaneViewModel.SelectedSceneIds.Contains(scene.Id))
                        continue;

                    // Lengths are clamped to the range 4 to 64. For example, 62 plus 4 becomes 64.
                    // A scene already at 64 given plus 4 stays at 64 and is skipped.
                    var newLength = Math.Clamp(scene.Length + lengthDelta, 4, 64);
                    if (newLength == scene.Length)
                        continue;

                    // The id is copied into a local so the lambda looks up the focus when the
                    // command runs, not when it is built.
                    var focusId = focus.Id;
                    commands.Add(new ResizeSceneCommand(
                        () => PaneViewModel.Workspace.FindFocus(focusId)
                              ?? throw new InvalidOperationException("The scene's focus no longer exists."),
                        scene.Id,
                        scene.Start,
                        newLength,
                        PaneViewModel.Workspace.TimestampTrackForFocus(focus)));
                    // The entrance animation is keyed by the raw Guid and starts from the bounds
                    // the scene had before the resize.
                    explicitEntrances[scene.Id.Value] = Entrance.ResizeFrom(scene.Bounds);
                }
            }

            // Returns false when every selected scene is already at a clamp limit.
            if (commands.Count == 0)
                return false;
            var command = commands.Count == 1 ? commands[0] : new BatchCommand(commands);
            return Execute(command, explicitEntrances);
        }

        private bool NudgeSelectedScenes(int delta)
        {
            if (PaneViewModel is null || PaneViewModel.SelectedSceneIds.Count == 0)
                return false;
            var commands = new List<Command>();
            var explicitEntrances = new Dictionary<Guid, Entrance>();
            foreach (var focus in PaneViewModel.Workspace.GetAllFocusesIncludingBackground())
            {
                foreach (var scene in focus.Scenes.Items)
                {
                    if (!PaneViewModel.SelectedSceneIds.Contains(scene.Id))
                        continue;

                    // A delta of zero makes every start unchanged, so no commands are built and
                    // the method returns false.
                    var newStart = scene.Start + delta;
                    if (newStart == scene.Start)
                        continue;
                    var focusId = focus.Id;
                    commands.Add(new MoveSceneCommand(
                        () => PaneViewModel.Workspace.FindFocus(focusId)
                              ?? throw new InvalidOperationException("The scene's focus no longer exists."),
                        scene.Id,
                        newStart,
                        PaneViewModel.Workspace.TimestampTrackForFocus(focus)));
                    // The nudge animates as a drop-in from the scene's bounds before the move.
                    explicitEntrances[scene.Id.Value] = Entrance.DropInFrom(scene.Bounds);
                }
            }

            if (commands.Count == 0)
                return false;
            var command = commands.Count == 1 ? commands[0] : new BatchCommand(commands);
            return Execute(command, explicitEntrances);
        }

        private void SplitTimestampAt(WorkspaceTimestampArea area, int splitIndex)
        {
            if (PaneViewModel is null)
                return;

            var track = PaneViewModel.Workspace.TimestampTrack(area);
            // The new timestamp's default length is SpanLength times SpaceLength. For example, 4
            // times 8 gives 32.
            var defaultLength = track.SpanLength * track.SpaceLength;
            var command = new TimestampSplitCommand(PaneViewModel.Workspace, area, splitIndex, defaultLength);
            // The following timestamp's id is passed to the reflow, and the method stops if the
            // split fails.
            if (!ExecuteWithTimestampReflow(command, null, command.FollowingTimestampId))
                return;
            // The lookup runs after execution against the same track object, so it finds the
            // timestamp the split created and selects only that one.
            var followingTimestamp = track.Items.FirstOrDefault(timestamp => timestamp.Id.Equals(command.FollowingTimestampId));
            if (followingTimestamp != null)
                PaneViewModel.SelectOnlyTimestamp(followingTimestamp, area);
        }

        private Timestamp? FindNextTimestamp(Timestamp timestamp, WorkspaceTimestampArea area)
        {
            if (PaneViewModel is null)
                return null;

            var track = PaneViewModel.Workspace.TimestampTrack(area);
            // The end is the timestamp's start plus its length, for example 16 plus 8 gives 24.
            // The next timestamp is the one starting exactly there, so a gap or the last timestamp
            // yields null.
            var end = track.GetRangeOf(timestamp).Start + timestamp.Length;
            return track.Items.FirstOrDefault(candidate => track.GetRangeOf(candidate).Start == end);
        }

        /// <summary>
        /// A timestamp counts as Background only if its id is in the background set. Every other
        /// case, including having no view model, is treated as Story.
        /// </summary>
        private WorkspaceTimestampArea TimestampAreaOf(Timestamp timestamp) =>
            PaneViewModel?.Workspace.BackgroundTimestamps.Contains(timestamp.Id.Value) == true
                ? WorkspaceTimestampArea.Background
                : WorkspaceTimestampArea.Story;

        private bool DeleteSelectedTimestamps()
        {
            var viewModel = PaneViewModel;
            // The pattern fails when there is no view model or no timestamp area is selected.
            if (viewModel?.SelectedTimestampArea is not { } area)
                return false;
            // Only timestamps in the selected area's track are considered, even if selected ids
            // from another area remain.
            var timestamps = viewModel.Workspace.TimestampTrack(area).Items
                .Where(timestamp => viewModel.SelectedTimestampIds.Contains(timestamp.Id))
                .ToList();
            return DeleteTimestamps(area, timestamps);
        }

        private bool DeleteTimestamps(WorkspaceTimestampArea area, IReadOnlyList<Timestamp> timestamps)
        {
            // An empty list returns false without building a command.
            if (PaneViewModel is null || timestamps.Count == 0)
                return false;
            var removeCommand = new TimestampRemoveCommand(PaneViewModel.Workspace, timestamps, area);
            if (!ExecuteWithTimestampReflow(removeCommand))
                return false;
            PaneViewModel.ClearTimestampSelection();
            return true;
        }

        private void OnRegionSelected(
            WorkspaceTimestampArea area,
            (int start, int length)? span,
            IReadOnlyList<WorkspaceSceneId> sceneIds,
            IReadOnlyList<FocusId> focusIds,
            IReadOnlyList<TimestampId> timestampIds)
        {
            var viewModel = PaneViewModel;
            if (viewModel is null)
                return;
            // The span and area are kept so that a later DeleteSelectedRegionSpan can remove that
            // blank space.
            _pendingRegionSpan = span;
            _pendingRegionArea = area;
            viewModel.ReplaceSceneSelection(sceneIds);
            viewModel.ReplaceFocusSelection(focusIds);
            viewModel.ReplaceTimestampSelection(area, timestampIds);
            // The flag is true only when the region covers a span, not just selected items.
            viewModel.HasRegionSpanSelection = span.HasValue;
        }

        /// <summary>
        /// Runs during the drag preview. It updates the selection but stores no span, and the area
        /// comes from the layer's current flag.
        /// </summary>
        private void OnRegionSelectionPreviewChanged(
            IReadOnlyList<WorkspaceSceneId> sceneIds,
            IReadOnlyList<FocusId> focusIds,
            IReadOnlyList<TimestampId> timestampIds)
        {
            var viewModel = PaneViewModel;
            if (viewModel is null)
                return;
            viewModel.ReplaceSceneSelection(sceneIds);
            viewModel.ReplaceFocusSelection(focusIds);
            viewModel.ReplaceTimestampSelection(
                _workspaceLayer.IsRemoveRegionBackground ? WorkspaceTimestampArea.Background : WorkspaceTimestampArea.Story,
                timestampIds);
        }

        private bool DeleteSelectedRegionSpan()
        {
            // Deletion needs both a pending span (start, length) and a command that passes
            // CanExecute. The rejection reason is discarded here.
            if (_pendingRegionSpan is not { } span || BuildRemoveBlankSpaceCommand(span.Item1, span.Item2, _pendingRegionArea, out _) is not { } command)
                return false;
            var deleted = ExecuteWithTimestampReflow(command);
            if (deleted)
            {
                PaneViewModel?.ClearSceneSelection();
                PaneViewModel?.ClearFocusSelection();
                PaneViewModel?.ClearTimestampSelection();
                CancelRegionSelection();
            }
            return deleted;
        }

        private WorkspaceRemoveBlankSpaceCommand? BuildRemoveBlankSpaceCommand(
            int startIndex,
            int spaceCount,
            WorkspaceTimestampArea area,
            out string? rejectionReason)
        {
            rejectionReason = null;
            if (PaneViewModel is null)
            {
                rejectionReason = "No workspace is available.";
                return null;
            }

            var command = new WorkspaceRemoveBlankSpaceCommand(
                PaneViewModel.Workspace,
                startIndex,
                spaceCount,
                area);
            // Validating here lets a caller receive null and a reason instead of a command that
            // would fail.
            var result = command.CanExecute();
            if (result.Success)
                return command;

            // A blank or missing error message falls back to a generic reason.
            rejectionReason = string.IsNullOrWhiteSpace(result.Error?.Message)
                ? "This blank space cannot be removed."
                : result.Error!.Message;
            return null;
        }

        private void CancelRegionSelection()
        {
            _pendingRegionSpan = null;
            // Resetting the area together with the span prevents a stale area from being paired
            // with a later span.
            _pendingRegionArea = default;
            if (PaneViewModel is not null)
                PaneViewModel.HasRegionSpanSelection = false;
            // Also clears the region drawn by the layer, not just the stored state.
            _workspaceLayer.ClearRegionSelection();
        }

        private void OnTimestampResizeCompleted(Timestamp timestamp, int sizeDelta, bool left)
        {
            // A zero-size drag builds no command.
            if (PaneViewModel is null || sizeDelta == 0)
                return;
            // The area is derived from background membership. The left flag tells the command
            // which edge was dragged.
            var command = new TimestampResizeCommand(
                PaneViewModel.Workspace,
                TimestampAreaOf(timestamp),
                timestamp,
                sizeDelta,
                left);
            ExecuteWithTimestampReflow(command);
        }
    }
}
