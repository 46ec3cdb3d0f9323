/*
 * Removes a set of timestamps from one track of a workspace, together with every scene found in
 * their spans, as a group of child commands. PopulateCommands first gathers the scenes in each
 * span, groups them by the focus that holds them and adds one scene removal per focus. It then
 * adds one single-timestamp removal per timestamp. The manager is reached through a delegate,
 * which the shadow command replaces with one returning a deep clone.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

/// <summary>
/// Parent command that removes timestamps and the scenes within their spans.
/// </summary>
public class TimestampRemoveCommand : GroupCommand
{
    private Func<WorkspaceManager> _resolveManager;
    private IReadOnlyList<TimestampId> _timestampIds;
    private WorkspaceTimestampArea _area;

    public TimestampRemoveCommand(
        Func<WorkspaceManager> resolveManager,
        IReadOnlyList<TimestampId> timestampIds,
        WorkspaceTimestampArea area)
    {
        _resolveManager = resolveManager;
        _timestampIds = timestampIds;
        _area = area;
    }

    public TimestampRemoveCommand(
        WorkspaceManager manager,
        IReadOnlyList<Timestamp> timestamps,
        WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
    : this(() => manager, timestamps.Select(timestamp => timestamp.Id).ToList(), area)
    {
    }

    protected override Command CreateShadowCommand()
    {
        var manager = _resolveManager();
        var workspaceClone = manager.CloneDeep();
        return new TimestampRemoveCommand(() => workspaceClone, _timestampIds, _area);
    }

    private SpanTrack<Timestamp> ResolveTrack()
    {
        var manager = _resolveManager();
        return manager.TimestampTrack(_area);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var track = ResolveTrack();
        foreach (var id in _timestampIds)
            track.GetById(id.Value);
    }

    protected override void PopulateCommands()
    {
        var manager = _resolveManager();
        var track = manager.TimestampTrack(_area);
        var timestamps = track.GetItems(_timestampIds.Select(id => id.Value).ToList());

        // A scene that lies in the spans of more than one timestamp appears once after DistinctBy,
        // then each scene id is grouped under its focus id.
        var scenesByFocus = manager.GetSceneFocus(
                timestamps.SelectMany(t => manager.GetScenesInTimestampSpan(t, _area)).DistinctBy(s => s.Id).ToList())
            .GroupBy(pair => pair.Value.Id, pair => pair.Key.Id)
            .ToList();

        foreach (var focusScenes in scenesByFocus)
        {
            var focusId = focusScenes.Key;
            var sceneIds = focusScenes.ToList();
            AddCommand(new RemoveSceneCommand(
                () => ResolveFocus(focusId),
                sceneIds));
        }

        // Timestamps are added from the latest range start to the earliest, after all scene
        // removals have been added.
        foreach (var timestampId in timestamps
                     .OrderByDescending(timestamp => track.GetRangeOf(timestamp).Start)
                     .Select(timestamp => timestamp.Id))
        {
            AddCommand(new RemoveSingleTimestampCommand(_resolveManager, timestampId, _area));
        }
    }

    /// <summary>
    /// Throws when the focus is gone instead of passing null to the scene removal.
    /// </summary>
    private Focus ResolveFocus(FocusId focusId)
    {
        return _resolveManager().FindFocus(focusId) ??
               throw new HighLevelValidateException("The focus owning a removed scene no longer exists.");
    }

    protected override void PrepareUndo()
    {
    }
}
