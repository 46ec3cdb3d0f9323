/*
 * Splits a focus at an index rounded down to a multiple of 16. The source keeps the part before
 * that index. A continuation focus in the same lane takes over its tail scenes and outgoing links.
 * A new branch focus goes into a sibling lane or a new lane, and the source is connected to both.
 * The public constructor builds both new focuses up front, and PopulateCommands then queues child
 * commands that reach the workspace, lanes and tracks through resolver delegates rather than held
 * objects. CreateShadowCommand rebuilds the command over a cloned workspace, and the validation
 * overrides reject a missing source, a bad index or a split through a scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;
using Elvoro.Commands.AppDomain.Workspace.Lanes;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

public sealed class SpawnFocusCommand : GroupCommand
{
    /// <summary>
    /// Starts at SplitIndex and spans to the source's old end, with a minimum of 16; it receives
    /// the source's outgoing links before it is added to the lane.
    /// </summary>
    [CreationOwned] private readonly Focus _continuationFocus;
    /// <summary>
    /// Holds null when no library was passed to the public constructor, and is handed unchanged to
    /// each AddFocusCommand.
    /// </summary>
    private readonly Func<LibraryManager> _resolveLibrary;
    /// <summary>
    /// Kept as a delegate so the shadow command can point every child command at a cloned workspace
    /// instead.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _sourceFocusId;
    /// <summary>
    /// Starts at the same index as the continuation and runs to the timeline end, with a minimum of
    /// 16.
    /// </summary>
    [CreationOwned] private readonly Focus _spawnedFocus;

    /// <summary>
    /// Both focuses are built here from the floored index, so 37 becomes 32 for each; the
    /// workspace's TimelineEnd is read now, not at execution.
    /// </summary>
    public SpawnFocusCommand(
        WorkspaceManager workspace,
        Focus sourceFocus,
        int spawnIndex,
        FocusType focusType,
        LibraryManager? library = null)
        : this(
            () => workspace,
            library is null ? null : () => library,
            sourceFocus.Id,
            CreateSpawnedFocus(SpaceFloor(spawnIndex), workspace.TimelineEnd, focusType, workspace.DefaultPaletteColor),
            CreateContinuationFocus(sourceFocus, SpaceFloor(spawnIndex), focusType))
    {
    }

    private SpawnFocusCommand(
        Func<WorkspaceManager> resolveWorkspace,
        Func<LibraryManager>? resolveLibrary,
        FocusId sourceFocusId,
        Focus spawnedFocus,
        Focus continuationFocus)
    {
        _resolveWorkspace = resolveWorkspace;
        _resolveLibrary = resolveLibrary!;
        _sourceFocusId = sourceFocusId;
        _spawnedFocus = spawnedFocus;
        _continuationFocus = continuationFocus;
    }

    public FocusId SpawnedFocusId => _spawnedFocus.Id;

    public FocusId ContinuationFocusId => _continuationFocus.Id;

    /// <summary>
    /// The continuation is listed first, ahead of the branch.
    /// </summary>
    public IReadOnlyList<FocusId> CreatedFocusIds => [ContinuationFocusId, SpawnedFocusId];

    public IReadOnlyList<SceneData> CreatedSceneData => [];

    /// <summary>
    /// Equal to the spawned focus's start, since both were built from the same floored index.
    /// </summary>
    public int SplitIndex => _continuationFocus.Start;

    protected override Command CreateShadowCommand()
    {
        var workspace = _resolveWorkspace();
        var sourceFocus = ResolveFocus(workspace, _sourceFocusId);
        var isolatedFocusIds = new List<FocusId> { _sourceFocusId };
        // The source and the targets of its outgoing links are the focuses whose connections this
        // command rewrites, so they are isolated in the clone.
        isolatedFocusIds.AddRange(sourceFocus.Outgoing.Items.Select(connection => connection.ToId));
        var requiresTerminalExtension = RequiresTerminalExtension(workspace, sourceFocus, SplitIndex);
        // A terminal spawn adds timeline space, so the whole workspace is cloned deeply; otherwise
        // only the listed focuses are isolated.
        var workspaceClone = requiresTerminalExtension
            ? workspace.CloneDeep()
            : workspace.CloneShallowWithFocusesIsolated(isolatedFocusIds);
        var requiredTimelineEnd = checked(workspaceClone.TimelineEnd + (requiresTerminalExtension ? 16 : 0));
        // This mirrors the sibling lookup in PopulateCommands, so the shadow gets its own copy of
        // any existing lane that will receive the branch.
        if (_spawnedFocus.Start < requiredTimelineEnd)
        {
            var siblingLaneId = SiblingLanePlacement.ResolveExistingSiblingLaneId(
                workspaceClone,
                ResolveFocus(workspaceClone, _sourceFocusId),
                _spawnedFocus.Start,
                requiresTerminalExtension ? 16 : 0);

            if (siblingLaneId is not null)
            {
                var siblingLane = workspaceClone.Lanes.GetById(siblingLaneId.Value.Value);
                workspaceClone.Lanes.Replace(siblingLane, siblingLane.CloneShallow());
            }
        }

        // Fresh copies keep the shadow from changing the focus objects owned by this command.
        var spawnedFocus = _spawnedFocus.CloneShallow();
        var continuationFocus = _continuationFocus.CloneShallow();
        return new SpawnFocusCommand(() => workspaceClone, _resolveLibrary, _sourceFocusId, spawnedFocus, continuationFocus);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        _ = ResolveFocus(_resolveWorkspace(), _sourceFocusId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var workspace = _resolveWorkspace();
        var sourceFocus = ResolveFocus(workspace, _sourceFocusId);
        var spawnIndex = _spawnedFocus.Start;
        var timelineEnd = workspace.TimelineEnd;
        // For a source at 32 with length 48, indexes 48 through 80 pass; 32 itself fails because
        // the source would be left empty.
        if (spawnIndex <= sourceFocus.Start || spawnIndex > sourceFocus.Start + sourceFocus.Length)
        {
            throw new HighLevelValidateException("The spawn index must be after the source start and within its header.");
        }
        // With TimelineEnd 80, index 80 passes only when the source ends at 80 and has no outgoing
        // links; otherwise the branch would need space past the end.
        if (spawnIndex + 16 > timelineEnd && !RequiresTerminalExtension(workspace, sourceFocus, spawnIndex))
        {
            throw new HighLevelValidateException("Only a terminal focus at the workspace end can open another branch space.");
        }

        var localSplitIndex = spawnIndex - sourceFocus.Start;
        // With a scene at local 8 of length 16, a local split at 16 throws, while 8 or 24 is
        // allowed because the split falls on a scene edge.
        if (sourceFocus.Scenes.Items.Any(scene => scene.Start < localSplitIndex && scene.Start + scene.Length > localSplitIndex))
        {
            throw new HighLevelValidateException("A focus cannot split through the middle of a scene.");
        }
    }

    private static SegmentTrack<WorkspaceScene> ResolveTailMoveDestination(
        AddFocusCommand addContinuationCommand,
        Focus continuationFocus,
        IReadOnlyList<Guid> tailSceneIds)
    {
        // When the add command reports focuses in RemovedOnUndo, tail scenes from the first of
        // them replace different instances with the same id in the continuation. As a result, the
        // track holds those scene objects again.
        var removedFocuses = addContinuationCommand.RemovedOnUndo;
        if (removedFocuses.Count == 0)
        {
            return continuationFocus.Scenes;
        }

        var removedFocus = removedFocuses[0];
        foreach (var sceneId in tailSceneIds)
        {
            var sourceScene = removedFocus.Scenes.Items.FirstOrDefault(scene => scene.Id.Value == sceneId);
            var destinationScene = continuationFocus.Scenes.Items.FirstOrDefault(scene => scene.Id.Value == sceneId);
            if (sourceScene is not null && destinationScene is not null && !ReferenceEquals(sourceScene, destinationScene))
            {
                continuationFocus.Scenes.Replace(destinationScene, sourceScene);
            }
        }

        return continuationFocus.Scenes;
    }

    private static Focus CreateSpawnedFocus(int spawnIndex, int timelineEnd, FocusType focusType, ItemColor defaultColor)
    {
        // With TimelineEnd 128 and index 64 the length is 64; at a terminal index of 80 with end
        // 80 it is 16, covering the added space.
        var length = Math.Max(16, timelineEnd - spawnIndex);
        return new Focus(spawnIndex, length, focusType, defaultColor);
    }

    private static Focus CreateContinuationFocus(Focus sourceFocus, int spawnIndex, FocusType branchType)
    {
        var sourceEndIndex = sourceFocus.Start + sourceFocus.Length;
        var continuationType = ResolveContinuationType(sourceFocus.Type, branchType);
        // A source ending at 80 split at 48 gives a continuation of length 32; a split at 80 gives
        // the minimum of 16.
        return new Focus(spawnIndex, Math.Max(16, sourceEndIndex - spawnIndex), continuationType)
        {
            Concept = sourceFocus.Concept,
            Color = sourceFocus.Color,
        };
    }

    private static FocusType ResolveContinuationType(FocusType sourceType, FocusType branchType)
    {
        // A Character branch makes the continuation Character; any other branch type lets the
        // continuation keep the source type.
        return branchType != FocusType.Character ? sourceType : FocusType.Character;
    }

    private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId) ?? throw new HighLevelValidateException("The focus is not in the workspace.");
    }

    private static int SpaceFloor(int index)
    {
        // Integer division truncates toward zero, so 37 gives 32, and any negative index ends at
        // 0.
        return Math.Max(0, index / 16 * 16);
    }

    private static bool RequiresTerminalExtension(WorkspaceManager workspace, Focus sourceFocus, int spawnIndex)
    {
        var timelineEnd = workspace.TimelineEnd;
        // True only when the split sits at the timeline end, the source ends there too, and
        // nothing follows the source.
        return spawnIndex == timelineEnd
               && sourceFocus.Start + sourceFocus.Length == timelineEnd
               && sourceFocus.Outgoing.Items.Count == 0;
    }

    /// <summary>
    /// Splits the source at the spawn index: the tail (its scenes and its outgoing links) passes to
    /// the continuation in the source's lane, the new branch goes to a free sibling lane (or a new
    /// lane inserted at the source's index), and the source is linked to both. A terminal spawn at
    /// the timeline end first opens one more timeline space past the end.
    /// </summary>
    protected override void PopulateCommands()
    {
        var workspace = _resolveWorkspace();
        var source = ResolveFocus(workspace, _sourceFocusId);
        // The value 16 is the extra lane length needed for a terminal spawn, and 0 otherwise.
        var terminalExtension = RequiresTerminalExtension(workspace, source, SplitIndex) ? 16 : 0;
        // The lane index is kept because a new branch lane is inserted at that position.
        var (sourceLane, sourceLaneIndex) = workspace.Lanes.Items
            .Select((lane, index) => (Lane: lane, Index: index))
            .FirstOrDefault(pair => pair.Lane.Focuses.Contains(source.Id.Value));
        if (sourceLane is null)
        {
            throw new HighLevelValidateException("The source focus has no lane.");
        }

        var sourceLaneId = sourceLane.Id;
        var timelineEnd = workspace.TimelineEnd;
        var requiredLaneEnd = checked(timelineEnd + terminalExtension);
        var localSplitIndex = SplitIndex - source.Start;

        if (terminalExtension > 0)
        {
            // This is queued before the resize, because the added space stretches the source and
            // the resize then gives that space back.
            AddCommand(new WorkspaceAddBlankSpaceCommand(_resolveWorkspace, timelineEnd, 1));
        }

        // The tail scenes leave the source and the source shrinks to the split. A terminal spawn
        // splits at the old end: the new space stretched the source past it, and shrinking takes
        // that space back for the continuation.
        var tailScenes = source.Scenes.Items.Where(scene => scene.Start >= localSplitIndex).ToList();
        var tailSceneIds = tailScenes.Select(scene => scene.Id.Value).ToList();
        if (tailSceneIds.Count > 0)
        {
            AddCommand(new SegmentRemoveCommand<WorkspaceScene>(
                () => ResolveFocus(_resolveWorkspace(), _sourceFocusId).Scenes,
                tailSceneIds));
        }

        // For a source of length 48 split at local 48 there is nothing to cut; a terminal split at
        // 48 with extension 16 still shrinks the stretched 64 back to 48.
        if (localSplitIndex < source.Length + terminalExtension)
        {
            AddCommand(new SegmentResizeCommand<Focus>(
                () => _resolveWorkspace().Lanes.GetById(sourceLaneId.Value).Focuses,
                _sourceFocusId.Value,
                localSplitIndex,
                null));
        }

        // The source's outgoing links now leave from the continuation. They are placed on the
        // continuation before it is added, so it is not auto-expanded as a terminal focus.
        var outgoing = source.Outgoing.Items.ToList();
        if (outgoing.Count > 0)
        {
            AddCommand(new IdentityRemoveCommand<FocusConnect>(
                () => ResolveFocus(_resolveWorkspace(), _sourceFocusId).Outgoing,
                outgoing.Select(connection => connection.Id.Value).ToList()));
            AddCommand(new IdentityAddCommand<FocusConnect>(() => _continuationFocus.Outgoing, outgoing));
        }

        var addContinuation = new AddFocusCommand(
            () => _resolveWorkspace().Lanes.GetById(sourceLaneId.Value),
            [_continuationFocus],
            resolveLibrary: _resolveLibrary);
        AddCommand(addContinuation);
        // Each moved link then has its source reset to the continuation, after the continuation
        // exists in the workspace.
        foreach (var connection in outgoing)
        {
            AddCommand(new SetFocusConnectSourceCommand(_resolveWorkspace, connection.Id, _continuationFocus.Id));
        }

        if (tailScenes.Count > 0)
        {
            // Tail starts are made relative to the continuation, so a scene at local 40 with a
            // split at 32 moves to 8.
            var movedTail = tailScenes
                .Select(scene => scene.WithStart(scene.Start - localSplitIndex))
                .ToList();
            AddCommand(new SegmentAddCommand<WorkspaceScene>(
                () => ResolveTailMoveDestination(
                    addContinuation,
                    ResolveFocus(_resolveWorkspace(), _continuationFocus.Id),
                    tailSceneIds),
                movedTail,
                null));
        }

        // The branch goes to the nearest existing lane with a free suffix, or to a new lane.
        LaneId branchLaneId;
        // The same offset is passed as for the shadow clone, so both paths pick the same lane.
        var existingLaneId = SiblingLanePlacement.ResolveExistingSiblingLaneId(
            workspace,
            source,
            _spawnedFocus.Start,
            terminalExtension);
        if (existingLaneId is { } laneId)
        {
            branchLaneId = laneId;
            // An existing lane shorter than the timeline end, plus any extension, is grown so it
            // can hold the branch.
            if (workspace.Lanes.GetById(branchLaneId.Value).Length < requiredLaneEnd)
            {
                AddCommand(new IdentityResizeCommand<Lane>(
                    () => _resolveWorkspace().Lanes,
                    branchLaneId.Value,
                    requiredLaneEnd));
            }
        }
        else
        {
            // A new lane is as long as the required end and is inserted at the source lane's
            // index.
            var newLane = new Lane(requiredLaneEnd);
            branchLaneId = newLane.Id;
            AddCommand(new AddLaneCommand(_resolveWorkspace, [newLane], sourceLaneIndex));
        }

        AddCommand(new AddFocusCommand(
            () => _resolveWorkspace().Lanes.GetById(branchLaneId.Value),
            [_spawnedFocus],
            resolveLibrary: _resolveLibrary));

        // Both links start at the source, whose tail has moved to the continuation.
        AddCommand(new ConnectFocusCommand(workspace, source, _continuationFocus));
        AddCommand(new ConnectFocusCommand(workspace, source, _spawnedFocus));
    }
}
