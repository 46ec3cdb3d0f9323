/*
 * Merges two or more timestamps that sit next to each other on one track of a workspace into the
 * earliest of them, as a group of child commands. IsMergeable and ValidateAdmission apply the same
 * rule: there must be at least two distinct ids, and their track indexes, once sorted, must rise
 * by exactly one. PopulateCommands then adds a removal of every timestamp but the earliest, and a
 * resize of the earliest to the sum of all their lengths. The manager is held as a delegate, so
 * the shadow command can run the same steps against a shallow clone.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

/// <summary>
/// Atomically merges a contiguous run of timestamps into the first one.
/// </summary>
public sealed class TimestampMergeCommand : GroupCommand
{
    /// <summary>
    /// Called again on every use instead of storing a manager, so a shadow copy can point at a
    /// clone while keeping the same ids and area.
    /// </summary>
    private readonly Func<WorkspaceManager> _resolveManager;
    private readonly WorkspaceTimestampArea _area;
    private readonly IReadOnlyList<Guid> _timestampIds;

    /// <summary>
    /// Two-timestamp form that always works on the Story area.
    /// </summary>
    public TimestampMergeCommand(
        WorkspaceManager manager,
        Timestamp timestampA,
        Timestamp timestampB)
        : this(manager, WorkspaceTimestampArea.Story, new[] { timestampA, timestampB })
    {
    }

    /// <summary>
    /// The ids are copied into a new list at construction, so later changes to the caller's list do
    /// not reach the command.
    /// </summary>
    public TimestampMergeCommand(
        WorkspaceManager manager,
        WorkspaceTimestampArea area,
        IReadOnlyList<Timestamp> timestamps)
        : this(
            () => manager,
            area,
            [..timestamps.Select(timestamp => timestamp.Id.Value)])
    {
    }

    private TimestampMergeCommand(
        Func<WorkspaceManager> resolveManager,
        WorkspaceTimestampArea area,
        IReadOnlyList<Guid> timestampIds)
    {
        _resolveManager = resolveManager;
        _area = area;
        _timestampIds = timestampIds;
    }

    public static bool IsMergeable(
        WorkspaceManager manager,
        WorkspaceTimestampArea area,
        IReadOnlyCollection<Guid> timestampIds)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(timestampIds);

        if (timestampIds.Count < 2 || timestampIds.Distinct().Count() != timestampIds.Count)
            return false;

        var track = manager.TimestampTrack(area);
        if (timestampIds.Any(id => !track.Contains(id)))
            return false;

        var indexes = timestampIds
            .Select(id => track.IndexOf(track.GetById(id)))
            .OrderBy(index => index)
            .ToArray();

        // Zip pairs each sorted index with the next one; indexes 5, 3 and 4 sort to 3, 4, 5 and
        // pass, while 3 and 5 fail on a step of 2.
        return indexes.Zip(indexes.Skip(1), (current, next) => next == current + 1).All(value => value);
    }

    protected override Command CreateShadowCommand()
    {
        var manager = _resolveManager();
        var managerClone = manager.CloneShallow();

        return new TimestampMergeCommand(() => managerClone, _area, [.. _timestampIds]);
    }

    private SpanTrack<Timestamp> ResolveTrack()
    {
        return _resolveManager().TimestampTrack(_area);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        var track = ResolveTrack();
        foreach (var id in _timestampIds)
            track.GetById(id);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var track = _resolveManager().TimestampTrack(_area);
        // Same rule as IsMergeable, but a failure is reported as a user-facing exception instead
        // of false.
        if (_timestampIds.Count < 2 || _timestampIds.Distinct().Count() != _timestampIds.Count)
            throw new HighLevelValidateException("Select at least two distinct timestamps to merge.");

        var indexes = _timestampIds
            .Select(id => track.IndexOf(track.GetById(id)))
            .OrderBy(index => index)
            .ToArray();

        for (var i = 1; i < indexes.Length; i++)
        {
            if (indexes[i] != indexes[i - 1] + 1)
                throw new HighLevelValidateException("Selected timestamps must form one contiguous block.");
        }
    }

    protected override void PopulateCommands()
    {
        var track = _resolveManager().TimestampTrack(_area);
        var timestamps = track
            .GetItems(_timestampIds)
            .OrderBy(timestamp => track.IndexOf(timestamp))
            .ToArray();

        // The items are sorted by track index, so the first is the earliest; with lengths 3, 4 and
        // 5 it stays and is resized to 12, while the other two are removed.
        var survivorId = timestamps[0].Id;
        var mergedLength = timestamps.Sum(timestamp => timestamp.Length);

        var removedTimestampIds = timestamps
            .Skip(1)
            .Select(timestamp => timestamp.Id.Value)
            .ToArray();

        AddCommand(new SpanRemoveCommand<Timestamp>(
            () => _resolveManager().TimestampTrack(_area),
            removedTimestampIds));
        AddCommand(new SpanResizeCommand<Timestamp>(
            () => _resolveManager().TimestampTrack(_area),
            survivorId.Value,
            mergedLength));
    }

    protected override void PrepareUndo()
    {
    }
}
