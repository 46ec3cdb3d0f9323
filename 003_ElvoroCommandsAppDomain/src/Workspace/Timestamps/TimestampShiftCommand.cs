/*
 * Moves one timestamp on a workspace timestamp track to another item position and shifts the
 * scenes of the affected focuses so that they follow it. The affected focuses are those with a
 * scene overlapping the rotated region, which runs from the timestamp's old start to its new start
 * plus its length. Admission rejects a drop index outside the track and any affected focus that
 * does not contain the whole region. PopulateCommands first queues one scene shift per affected
 * focus and then the timestamp move. Every step looks up the manager, the track and the focuses
 * again, so the shadow command runs against its clone.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Timestamps;

public class TimestampShiftCommand : Core.CommandCore.GroupCommand
{
    /// <summary>
    /// Called anew at each step instead of caching a manager, so the copy built in
    /// CreateShadowCommand works on the shadow manager.
    /// </summary>
    private Func<WorkspaceManager> _resolveManager;
    private TimestampId _timestampId;
    /// <summary>
    /// An index into the track's items, not a space offset; ValidateAdmission limits it to 0
    /// through Count - 1.
    /// </summary>
    private int _dropIndex;
    private WorkspaceTimestampArea _area;

    public TimestampShiftCommand(Func<WorkspaceManager> resolveManager, TimestampId timestampId, int dropIndex, WorkspaceTimestampArea area = WorkspaceTimestampArea.Story)
    {
        _resolveManager = resolveManager;
        _timestampId = timestampId;
        _dropIndex = dropIndex;
        _area = area;
    }

    public TimestampShiftCommand(WorkspaceManager manager, Timestamp timestamp, int dropIndex)
        : this(() => manager, timestamp.Id, dropIndex)
    {
    }

    public TimestampShiftCommand(WorkspaceManager manager, WorkspaceTimestampArea area, Timestamp timestamp, int dropIndex)
        : this(() => manager, timestamp.Id, dropIndex, area)
    {
    }

    protected override Command CreateShadowCommand()
    {
        WorkspaceManager manager = _resolveManager();
        // Only the focuses whose scenes the move touches are isolated in the shallow clone, so the
        // shadow run can change their scene tracks.
        WorkspaceManager shadow = manager.CloneShallowWithFocusesIsolated(
            AffectedFocusesForShadowIsolation(manager).Select(focus => focus.Id).ToHashSet());
        return new TimestampShiftCommand(() => shadow, _timestampId, _dropIndex, _area);
    }

    private List<Focus> AffectedFocuses(WorkspaceManager manager)
    {
        List<Focus> candidates = TimestampFocuses(manager).ToList();
        Timestamp timestamp = manager.TimestampTrack(_area).GetById(_timestampId.Value);
        RotatedRegionInfo rotation = RotatedRegion(manager, timestamp);
        return candidates.Where(focus => FocusHoldsSceneInRegion(focus, rotation)).ToList();
    }

    private List<Focus> AffectedFocusesForShadowIsolation(WorkspaceManager manager)
    {
        try
        {
            return AffectedFocuses(manager);
        }
        catch
        {
            // If the exact set cannot be computed (for example the timestamp is missing or the
            // drop index is out of range), every focus of the area is isolated instead.
            return TimestampFocuses(manager).ToList();
        }
    }

    protected override bool HasGroupWork()
    {
        var track = _resolveManager().TimestampTrack(_area);
        Timestamp timestamp = track.GetById(_timestampId.Value);
        // Dropping a timestamp back on its own index is a no-op.
        return _dropIndex != track.IndexOf(timestamp);
    }

    private SpanTrack<Timestamp> ResolveTrack() =>
        _resolveManager().TimestampTrack(_area);

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        ResolveTrack().GetById(_timestampId.Value);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        WorkspaceManager manager = _resolveManager();
        SpanTrack<Timestamp> track = manager.TimestampTrack(_area);
        Timestamp timestamp = track.GetById(_timestampId.Value);

        // This check has to run before RotatedRegion, which reads items[_dropIndex].
        if (_dropIndex < 0 || _dropIndex >= track.Count)
            throw new HighLevelValidateException("Drop index is out of bounds for the timestamp track.");

        RotatedRegionInfo rotation = RotatedRegion(manager, timestamp);
        foreach (Focus focus in AffectedFocuses(manager))
        {
            // A focus that only partly covers the region would have scenes leaving its range when
            // they follow the timestamp.
            if (!focus.Range.Contains(rotation.Region))
                throw new HighLevelValidateException("Cannot shift this timestamp: a focus holds scenes inside the moved region but does not span it, so those scenes cannot follow the timestamp.");
        }
    }

    protected override void PopulateCommands()
    {
        WorkspaceManager manager = _resolveManager();
        var continuity = manager.TimestampTrack(_area);
        int spaceLength = continuity.SpaceLength;
        Timestamp timestampAtStart = continuity.GetById(_timestampId.Value);
        RotatedRegionInfo rotation = RotatedRegion(manager, timestampAtStart);
        List<Focus> affectedFocuses = AffectedFocuses(manager);
        // Read before any queued command runs, so every scene shift uses the timestamp's original
        // place and length.
        int oldStartSpace = continuity.GetRangeOf(timestampAtStart).Start * spaceLength;
        int timestampLength = timestampAtStart.Length;

        foreach (Focus focus in affectedFocuses)
        {
            Core.Ids.FocusId focusId = focus.Id;
            // Example with spaceLength 10, focus.Start 0 and timestamp A (length 2) at space 0
            // dropped after B (3) and C (1): oldStartSpace 0 and NewStartIndex 40 give shadowStart
            // 0 and shadowEnd 4.
            int shadowStart = (oldStartSpace - focus.Start) / spaceLength;
            int shadowEnd = (rotation.NewStartIndex - focus.Start) / spaceLength;
            // A backward move drops at the new start; a forward move drops at its last space: in
            // the example, 4 + 2 - 1 = 5.
            int shadowDrop = shadowEnd < shadowStart
                ? shadowEnd
                : shadowEnd + timestampLength - 1;

            List<Func<Core.Structures.Tracks.SegmentTrack<Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene>>> trackResolvers =
                [() => ResolveFocus(focusId).Scenes];

            AddCommand(new ShiftSpacesCommand<Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene>(
                trackResolvers,
                new HalfOpenRange(shadowStart, timestampLength),
                shadowDrop,
                null as Elvoro.Core.Support.Interfaces.Collections.Contiguous.ISpaceHolder,
                false));
        }

        // Queued after the scene shifts, with the track resolved again when the command runs.
        AddCommand(new SpanShiftCommand<Timestamp>(() => _resolveManager().TimestampTrack(_area), _timestampId.Value, _dropIndex));
    }

    protected override void PrepareUndo() { }

    private (int NewStartIndex, int Start, int Length) RotatedRegionRaw(WorkspaceManager manager, Timestamp timestamp)
    {
        var track = manager.TimestampTrack(_area);
        int spaceLength = track.SpaceLength;
        IReadOnlyList<Timestamp> items = track.Items;
        int originalIndex = track.IndexOf(timestamp);
        int length = timestamp.Length;
        int targetStart = track.GetRangeOf(items[_dropIndex]).Start;
        // Moving forward aligns the timestamp's end with the target's end. Tracks A(2) B(3) C(1)
        // with A dropped at index 2: C starts at 5, so 5 + 1 - 2 = 4, giving B C A with A at
        // spaces 4 to 6. Moving backward takes the target's start.
        int newStartIndex = _dropIndex > originalIndex
            ? targetStart + items[_dropIndex].Length - length
            : targetStart;
        // Track ranges are in spaces; multiplying by spaceLength converts them to the index units
        // used by focus and scene starts.
        int originalStartSpace = track.GetRangeOf(timestamp).Start * spaceLength;
        int newStartSpace = newStartIndex * spaceLength;
        int spacesTraversedSpace = length * spaceLength;
        int traversedStart = Math.Min(originalStartSpace, newStartSpace);
        // The region spans both positions and everything between them. In the example: min(0, 40)
        // = 0 to 40 + 20 = 60.
        int traversedEnd = Math.Max(originalStartSpace, newStartSpace) + spacesTraversedSpace;
        // The first element holds the new start in index units, despite its name.
        return (newStartSpace, traversedStart, traversedEnd - traversedStart);
    }

    private RotatedRegionInfo RotatedRegion(WorkspaceManager manager, Timestamp timestamp)
    {
        (int NewStartIndex, int Start, int Length) rotation = RotatedRegionRaw(manager, timestamp);
        return new RotatedRegionInfo(rotation.NewStartIndex, new HalfOpenRange(rotation.Start, rotation.Length));
    }

    private static bool FocusHoldsSceneInRegion(Focus focus, RotatedRegionInfo rotation)
    {
        return focus.Scenes.Items.Any(scene =>
        {
            // Scene ranges are relative to their focus, so they are shifted into the same absolute
            // units as the region.
            HalfOpenRange absoluteRange = scene.Range.Shift(focus.Start);
            return rotation.Region.Overlaps(absoluteRange);
        });
    }

    /// <summary>
    /// The background area uses only the focuses of the background lanes; every other area uses all
    /// focuses.
    /// </summary>
    private IEnumerable<Focus> TimestampFocuses(WorkspaceManager manager) => _area switch
    {
        WorkspaceTimestampArea.Background => manager.BackgroundLanes.Items.SelectMany(lane => lane.Focuses.Items),
        _ => manager.GetAllFocuses()
    };

    private readonly record struct RotatedRegionInfo(int NewStartIndex, HalfOpenRange Region);

    /// <summary>
    /// Looks the focus up by id when the scene command runs, so a focus removed in the meantime
    /// fails with a validation error.
    /// </summary>
    private Focus ResolveFocus(Core.Ids.FocusId focusId) =>
        _resolveManager().FindFocus(focusId)
        ?? throw new HighLevelValidateException("Focus no longer exists.");
}
