/*
 * Splits a background focus in two at a global timeline index. The public constructor builds the
 * right focus before anything runs, so its id is fixed. The private constructor reuses that focus
 * when a shadow copy is made against a cloned workspace. Resolution checks that the focus sits in
 * a background lane, and admission checks the split point. PopulateCommands then queues, in order:
 * a timestamp split, removal of the moved scenes from the left focus, a resize of the left focus,
 * and insertion of the right focus into the same lane.
 */
using System.Collections.Immutable;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Splits one loose-timeline focus at a loose timeline index. The clicked slice remains the left focus, the right slice receives a new id and the scenes past the split, and both stay in the same lane.
/// </summary>
public sealed class SplitBackgroundFocusCommand : GroupCommand
{
    [CreationOwned] private readonly Focus _rightFocus;
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _sourceFocusId;
    private readonly int _splitIndex;

    /// <summary>
    /// CreateRightFocus runs here, before any validation, so a right side shorter than one
    /// SpaceLength throws at construction.
    /// </summary>
    public SplitBackgroundFocusCommand(WorkspaceManager workspace, Focus source, int splitIndex)
        : this(
            () => workspace,
            source.Id,
            splitIndex,
            CreateRightFocus(source, splitIndex))
    {
    }

    private SplitBackgroundFocusCommand(
        Func<WorkspaceManager> resolveWorkspace,
        FocusId sourceFocusId,
        int splitIndex,
        Focus rightFocus)
    {
        _resolveWorkspace = resolveWorkspace;
        _sourceFocusId = sourceFocusId;
        _splitIndex = splitIndex;
        _rightFocus = rightFocus;
    }

    public FocusId AddedFocusId => _rightFocus.Id;

    protected override Command CreateShadowCommand()
    {
        // The shadow works on a deep workspace clone but receives a shallow clone of the same
        // right focus, so its AddedFocusId matches.
        var workspaceClone = _resolveWorkspace().CloneDeep();
        return new SplitBackgroundFocusCommand(
            () => workspaceClone,
            _sourceFocusId,
            _splitIndex,
            _rightFocus.CloneShallow());
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var workspace = _resolveWorkspace();
        var source = ResolveFocus(workspace, _sourceFocusId);
        if (workspace.FindBackgroundLaneOf(source.Id) == null)
            throw new HighLevelValidateException("The focus is not in the background section.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var source = ResolveFocus(_resolveWorkspace(), _sourceFocusId);
        // With source Start 10 and Length 20, a split at 20 gives local index 10, and only splits
        // strictly between 10 and 30 pass.
        var localSplitIndex = _splitIndex - source.Start;
        if (_splitIndex <= source.Start || _splitIndex >= source.Start + source.Length)
            throw new HighLevelValidateException("A background focus must split inside its existing range.");
        // The global index is checked, not the local one: with SpaceLength 5, a split at 20 passes
        // and one at 22 throws.
        if (_splitIndex % source.SpaceLength != 0)
            throw new HighLevelValidateException("Background focus splits must align to the timeline space grid.");
        // A scene starting at 8 with length 4 spans local 10 and rejects the split; a scene ending
        // exactly at 10 is allowed.
        if (source.Scenes.Items.Any(scene => scene.Start < localSplitIndex && scene.Start + scene.Length > localSplitIndex))
            throw new HighLevelValidateException("A background focus cannot split through the middle of a scene.");
    }

    protected override void PopulateCommands()
    {
        var workspace = _resolveWorkspace();
        var source = ResolveFocus(workspace, _sourceFocusId);
        var lane = workspace.FindBackgroundLaneOf(source.Id)
            ?? throw new HighLevelValidateException("The focus has no background lane.");
        var localSplitIndex = _splitIndex - source.Start;
        // The old loose boundary must become timestamped before physical focus start coordinates change.
        AddCommand(new TimestampSplitCommand(
            workspace,
            WorkspaceTimestampArea.Background,
            _splitIndex,
            Math.Max(workspace.BackgroundTimelineEnd, source.Start + source.Length)));
        // This filter matches the one in CreateRightFocus, so the removed scenes are the ones
        // already copied into the right focus.
        var sceneIds = source.Scenes.Items
            .Where(scene => scene.Start >= localSplitIndex)
            .Select(scene => scene.Id.Value)
            .ToList();
        // The scenes past the split leave the left focus; the right focus already holds their copies.
        if (sceneIds.Count > 0)
            AddCommand(new SegmentRemoveCommand<WorkspaceScene>(
                () => ResolveFocus(_resolveWorkspace(), _sourceFocusId).Scenes,
                sceneIds));
        // Shrinks the left focus to the local split index; the lane is looked up by id when the
        // child runs.
        AddCommand(new SegmentResizeCommand<Focus>(
            () => _resolveWorkspace().BackgroundLanes.GetById(lane.Id.Value).Focuses,
            source.Id.Value,
            localSplitIndex));
        AddCommand(new AddBackgroundFocusCommand(
            _resolveWorkspace(),
            _rightFocus,
            lane.Id));
    }

    private static Focus CreateRightFocus(Focus source, int splitIndex)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Example: Start 10, Length 20, split 20 gives rightLength 10, and a scene at local 12
        // moves to 2 in the right focus.
        var localSplitIndex = splitIndex - source.Start;
        var rightLength = source.Start + source.Length - splitIndex;
        if (rightLength < source.SpaceLength)
            throw new HighLevelValidateException("The right side of a background split needs one timeline space.");
        var scenes = source.Scenes.Items
            .Where(scene => scene.Start >= localSplitIndex)
            .Select(scene => scene.CloneShallow().WithStart(scene.Start - localSplitIndex))
            .ToList();
        // The track is built with the right length and a zero start, then moved to the split
        // index.
        var scenesTrack = TrackFactory.NewAllModifySeg(source.SpaceLength, rightLength, 0, scenes);
        scenesTrack.SetStart(splitIndex);
        // Type, concept and color come from the source; both connection stacks start empty.
        return new Focus(
            FocusId.New(),
            splitIndex,
            rightLength,
            source.Type,
            source.Concept,
            source.Color,
            scenesTrack,
            TrackFactory.NewIdentityStack<FocusConnect>(),
            TrackFactory.NewIdentityStack<FocusConnect>());
    }

    /// <summary>
    /// Shared lookup that turns a missing focus into a validation exception.
    /// </summary>
    private static Focus ResolveFocus(WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId)
            ?? throw new HighLevelValidateException("The background focus is not in the workspace.");
    }
}

/// <summary>
/// Returns the workspace's TimelineEnd and throws on a null workspace.
/// </summary>
internal static class WorkspaceTimelineExtent
{
    internal static int End(WorkspaceManager workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        return workspace.TimelineEnd;
    }
}
