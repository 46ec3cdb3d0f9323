/*
 * Removes a focus that sits in the middle of a single chain and joins its one predecessor directly
 * to its one successor. The static check and the admission validation apply the same three rules:
 * the focus is not the root, it has exactly one incoming and one outgoing connection, and those
 * lead to different focuses. PopulateCommands then queues the child steps in order: scrub timeline
 * references, remove the focus's scenes, drop both connections, remove the focus from its lane,
 * and connect source to downstream. State is reached through resolver delegates, so a shadow copy
 * can run the same steps against cloned managers.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Commands.AppDomain.Workspace.Timelines;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses;

/// <summary>
/// Removes one linear middle focus and stitches the connection around it.
/// </summary>
public sealed class BridgeRemoveFocusCommand : GroupCommand
{
    /// <summary>
    /// Resolved on each use rather than held directly, so the shadow command and deferred child
    /// steps read whichever workspace this delegate yields.
    /// </summary>
    private readonly Func<Elvoro.AppDomain.Workspace.WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _targetFocusId;
    /// <summary>
    /// Null when no timeline manager was given; timeline scrubbing is then skipped.
    /// </summary>
    private readonly Func<TimelineManager>? _resolveTimelineManager;

    /// <summary>
    /// Creates a command that removes a bridgeable middle focus.
    /// </summary>
    public BridgeRemoveFocusCommand(
        Elvoro.AppDomain.Workspace.WorkspaceManager workspace,
        Focus target,
        TimelineManager? timelineManager = null)
        : this(
            () => workspace,
            target.Id,
            timelineManager is null ? null : () => timelineManager)
    {
    }

    /// <summary>
    /// Used by the public constructor and by CreateShadowCommand to wire in either live managers or
    /// their clones.
    /// </summary>
    private BridgeRemoveFocusCommand(
        Func<Elvoro.AppDomain.Workspace.WorkspaceManager> resolveWorkspace,
        FocusId targetFocusId,
        Func<TimelineManager>? resolveTimelineManager = null)
    {
        _resolveWorkspace = resolveWorkspace;
        _targetFocusId = targetFocusId;
        _resolveTimelineManager = resolveTimelineManager;
    }

    /// <summary>
    /// Returns whether a focus can be removed without splitting or self-connecting the story.
    /// </summary>
    public static bool IsBridgeable(Elvoro.AppDomain.Workspace.WorkspaceManager workspace, FocusId targetFocusId)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        if (workspace.RootFocusId == targetFocusId) {
            return false;
        }

        Focus? target = workspace.FindFocus(targetFocusId);
        // A missing focus also counts as not bridgeable here, where ValidateAdmission throws
        // instead.
        if (target is null || target.Incoming.Items.Count != 1 || target.Outgoing.Items.Count != 1) {
            return false;
        }

        FocusId sourceId = target.Incoming.Items[0].FromId;
        FocusId downstreamId = target.Outgoing.Items[0].ToId;
        // For A→B→C, B is bridgeable; for A→B→A, source and downstream are both A, so bridging
        // would self-connect A and this returns false.
        return !sourceId.Equals(downstreamId);
    }

    protected override Elvoro.Core.CommandCore.Command CreateShadowCommand()
    {
        // The workspace is deep-cloned and the timeline manager only shallow-cloned, so the
        // shadow's edits stay off the live workspace.
        Elvoro.AppDomain.Workspace.WorkspaceManager workspaceClone = _resolveWorkspace().CloneDeep();
        TimelineManager? timelineManagerClone = _resolveTimelineManager?.Invoke().CloneShallow();
        return new BridgeRemoveFocusCommand(
            () => workspaceClone,
            _targetFocusId,
            timelineManagerClone is null ? null : () => timelineManagerClone);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Only confirms the target exists; the structural rules are checked in ValidateAdmission.
        _ = ResolveFocus(_resolveWorkspace(), _targetFocusId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        Elvoro.AppDomain.Workspace.WorkspaceManager workspace = _resolveWorkspace();
        Focus target = ResolveFocus(workspace, _targetFocusId);

        if (workspace.RootFocusId == _targetFocusId) {
            throw new HighLevelValidateException("The story's starting focus cannot be removed.");
        }

        if (target.Incoming.Items.Count != 1 || target.Outgoing.Items.Count != 1) {
            throw new HighLevelValidateException("Bridging is only available for a focus with exactly one incoming and one outgoing connection.");
        }

        FocusId sourceId = target.Incoming.Items[0].FromId;
        FocusId downstreamId = target.Outgoing.Items[0].ToId;
        if (sourceId.Equals(downstreamId)) {
            throw new HighLevelValidateException("Bridging would connect a focus to itself.");
        }

        // Both endpoints must also exist, since PopulateCommands resolves them and connects them.
        _ = ResolveFocus(workspace, sourceId);
        _ = ResolveFocus(workspace, downstreamId);
    }

    protected override void PopulateCommands()
    {
        Elvoro.AppDomain.Workspace.WorkspaceManager workspace = _resolveWorkspace();
        Focus target = ResolveFocus(workspace, _targetFocusId);
        FocusConnect incoming = target.Incoming.Items[0];
        FocusConnect outgoing = target.Outgoing.Items[0];
        FocusId sourceId = incoming.FromId;
        FocusId downstreamId = outgoing.ToId;
        Focus source = ResolveFocus(workspace, sourceId);
        Focus downstream = ResolveFocus(workspace, downstreamId);
        Elvoro.Core.Ids.LaneId laneId = ResolveLaneId(workspace, target.Id);

        // Runs first, while the focus still exists, and only when a timeline manager was supplied.
        if (_resolveTimelineManager is not null) {
            AddCommand(TimelineReferenceScrub.BuildScrubCommands(_resolveTimelineManager(), [_targetFocusId]));
        }

        // Scene ids are captured now; the removal step re-resolves the focus lazily when it runs.
        List<WorkspaceSceneId> sceneIds = [.. target.Scenes.Items.Select(scene => scene.Id)];
        if (sceneIds.Count > 0) {
            AddCommand(new RemoveSceneCommand(
                () => ResolveFocus(_resolveWorkspace(), _targetFocusId),
                sceneIds));
        }

        // Removes the shared connection from the source's outgoing list by the id of the target's
        // incoming connection.
        AddCommand(new IdentityRemoveCommand<FocusConnect>(
            () => ResolveFocus(_resolveWorkspace(), sourceId).Outgoing,
            [incoming.Id.Value]));

        // Likewise removes the target's outgoing connection from the downstream focus's incoming
        // list.
        AddCommand(new IdentityRemoveCommand<FocusConnect>(
            () => ResolveFocus(_resolveWorkspace(), downstreamId).Incoming,
            [outgoing.Id.Value]));

        // The lane id was found before any removal, because ResolveLaneId could no longer find the
        // focus afterwards.
        AddCommand(new RemoveFocusCommand(
            () => _resolveWorkspace().Lanes.GetById(laneId.Value),
            [_targetFocusId]));

        // Queued last, after both old connections are gone; it receives the source and downstream
        // instances resolved above rather than resolvers.
        AddCommand(new ConnectFocusCommand(workspace, source, downstream));
    }

    private static Focus ResolveFocus(Elvoro.AppDomain.Workspace.WorkspaceManager workspace, FocusId focusId)
    {
        return workspace.FindFocus(focusId)
            ?? throw new HighLevelValidateException("The focus is not in the workspace.");
    }

    private static Elvoro.Core.Ids.LaneId ResolveLaneId(Elvoro.AppDomain.Workspace.WorkspaceManager workspace, FocusId focusId)
    {
        // Picks the first lane whose focus list holds the id; if no lane does, it throws rather
        // than returning a default.
        return workspace.Lanes.Items.FirstOrDefault(lane => lane.Focuses.Contains(focusId.Value))?.Id
            ?? throw new HighLevelValidateException("The focus has no lane.");
    }
}
