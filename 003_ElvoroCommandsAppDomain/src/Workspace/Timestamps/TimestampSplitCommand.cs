/*
 * Makes sure a timestamp track has a boundary at a given split index and reaches at least a
 * required end index. Both arrive in index units and are converted to spaces by dividing by the
 * track's SpaceLength. Three cases are handled. An empty track is filled with up to two new
 * timestamps. A timestamp that strictly straddles the split is resized and followed by a new one.
 * A track shorter than the required end is extended at its tail. Admission refuses a split that
 * would cut through a scene.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

public sealed class TimestampSplitCommand : GroupCommand
{
    private readonly WorkspaceTimestampArea _area;
    /// <summary>
    /// Both timestamps are created once, at construction, so their ids are known before the command
    /// runs, and FollowingTimestampId can report the id the split will use.
    /// </summary>
    private readonly Timestamp _followingTimestamp;
    private readonly Timestamp _leadingTimestamp;
    private readonly int _requiredEndIndex;
    private readonly Func<WorkspaceManager> _resolveWorkspace;

    public TimestampSplitCommand(WorkspaceManager workspace, WorkspaceTimestampArea area, int splitIndex, int requiredEndIndex)
        : this(() => workspace, area, splitIndex, requiredEndIndex, NewTimestamp(), NewTimestamp())
    {
    }

    private TimestampSplitCommand(Func<WorkspaceManager> resolveWorkspace, WorkspaceTimestampArea area, int splitIndex, int requiredEndIndex, Timestamp leadingTimestamp, Timestamp followingTimestamp)
    {
        _resolveWorkspace = resolveWorkspace;
        _area = area;
        SplitIndex = splitIndex;
        _requiredEndIndex = requiredEndIndex;
        _leadingTimestamp = leadingTimestamp;
        _followingTimestamp = followingTimestamp;
    }

    public int SplitIndex { get; }
    public TimestampId FollowingTimestampId => _followingTimestamp.Id;

    protected override Command CreateShadowCommand()
    {
        WorkspaceManager workspaceClone = _resolveWorkspace().CloneShallow();
        // The workspace and both timestamps are cloned shallowly, so the shadow run changes no
        // original objects.
        Timestamp leadingClone = _leadingTimestamp.CloneShallow();
        Timestamp followingClone = _followingTimestamp.CloneShallow();

        return new TimestampSplitCommand(() => workspaceClone, _area, SplitIndex, _requiredEndIndex, leadingClone, followingClone);
    }

    protected override bool HasGroupWork()
    {
        var track = _resolveWorkspace().TimestampTrack(_area);
        int splitSpace = SplitIndex / track.SpaceLength;
        int requiredEndSpace = _requiredEndIndex / track.SpaceLength;

        // There is work when the track is empty, when it ends before the required end, or when a
        // timestamp has the split strictly inside it; a split exactly on a boundary needs nothing.
        return track.Items.Count == 0 ||
               track.SpanLength < requiredEndSpace ||
               track.Items.Any(timestamp =>
               {
                   var range = track.GetRangeOf(timestamp);
                   return range.Start < splitSpace && splitSpace < range.End;
               });
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        WorkspaceManager manager = _resolveWorkspace();
        int spaceLength = manager.TimestampTrack(_area).SpaceLength;
        // Alignment keeps the later divisions by SpaceLength exact.
        if (SplitIndex < 0 || SplitIndex % spaceLength != 0)
            throw new HighLevelValidateException("Timestamp split index must be non-negative and space-aligned.");
        if (_requiredEndIndex <= 0 || _requiredEndIndex % spaceLength != 0)
            throw new HighLevelValidateException("Timestamp extent must be positive and space-aligned.");
        if (SplitIndex > _requiredEndIndex)
            throw new HighLevelValidateException("Timestamp split index cannot follow the required extent.");

        var focuses = _area == WorkspaceTimestampArea.Background
            ? manager.GetBackgroundFocuses()
            : manager.GetAllFocuses();
        foreach (Focus focus in focuses)
        {
            foreach (Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene scene in focus.Scenes.Items)
            {
                int sceneStart = focus.Start + scene.Start;
                // Only a scene with the split strictly inside it is refused; a scene that starts
                // or ends exactly at the split is allowed.
                if (sceneStart < SplitIndex && SplitIndex < sceneStart + scene.Length)
                    throw new HighLevelValidateException("Cannot place the timestamp boundary because a scene would no longer be fully covered by exactly one timestamp.");
            }
        }
    }

    protected override void PopulateCommands()
    {
        Elvoro.Core.Structures.Tracks.SpanTrack<Timestamp> track = _resolveWorkspace().TimestampTrack(_area);

        int splitSpace = SplitIndex / track.SpaceLength;
        int requiredEndSpace = _requiredEndIndex / track.SpaceLength;

        if (track.Items.Count == 0)
        {
            var initial = new List<Timestamp>();
            // Example with spaceLength 10, SplitIndex 30 and required end 50: leading length 3,
            // then following length 2. A split at 0 yields only the following timestamp; a split
            // at the end yields only the leading one.
            if (splitSpace > 0)
                initial.Add(_leadingTimestamp.WithLength(splitSpace));
            if (requiredEndSpace > splitSpace)
                initial.Add(_followingTimestamp.WithLength(requiredEndSpace - splitSpace));
            AddCommand(new SpanAddCommand<Timestamp>(() => _resolveWorkspace().TimestampTrack(_area), initial, 0));
            return;
        }

        foreach (Timestamp timestamp in track.Items)
        {
            Core.Geometry.Ranges.HalfOpenRange range = track.GetRangeOf(timestamp);
            // For a timestamp at spaces 2 to 7 split at 4, it is resized to 2 and a new timestamp
            // of length 3 is inserted right after it. Only the first straddling timestamp is
            // split.
            if (range.Start < splitSpace && splitSpace < range.End)
            {
                int leadingLength = splitSpace - range.Start;
                int followingLength = range.End - splitSpace;
                // The new half carries the fixed following id and copies the original's color.
                var following = new Timestamp(_followingTimestamp.Id, followingLength, timestamp.Color, string.Empty);
                int followingIndex = track.IndexOf(timestamp);
                AddCommand(new SpanResizeCommand<Timestamp>(() => _resolveWorkspace().TimestampTrack(_area), timestamp.Id.Value, leadingLength));
                AddCommand(new SpanAddCommand<Timestamp>(() => _resolveWorkspace().TimestampTrack(_area), new[] { following }, followingIndex + 1));
                break;
            }
        }

        // Splitting keeps the total length, so SpanLength is the same whether or not the queued
        // split has run.
        if (requiredEndSpace <= track.SpanLength)
            return;

        int occupiedEnd = track.SpanLength;
        var trailing = new List<Timestamp>();
        // With an occupied end of 4, a split at 6 and a required end of 9, the tail gets lengths 2
        // and 3. If the split is at or before the end, one timestamp of 9 - 4 = 5 fills the gap.
        if (splitSpace > occupiedEnd)
        {
            trailing.Add(_leadingTimestamp.WithLength(splitSpace - occupiedEnd));
            if (requiredEndSpace > splitSpace)
                trailing.Add(_followingTimestamp.WithLength(requiredEndSpace - splitSpace));
        }
        else
        {
            trailing.Add(_leadingTimestamp.WithLength(requiredEndSpace - occupiedEnd));
        }

        // The tail timestamps are inserted after the last existing item.
        AddCommand(new SpanAddCommand<Timestamp>(() => _resolveWorkspace().TimestampTrack(_area), trailing, track.Items.Count));
    }

    protected override void PrepareUndo() { }

    /// <summary>
    /// Length 1 is only a starting value; each use passes the real length through WithLength.
    /// </summary>
    private static Timestamp NewTimestamp() =>
        new(TimestampId.New(), 1, new Elvoro.AppDomain.Workspace.Support.Properties.ItemColor(), string.Empty);
}
