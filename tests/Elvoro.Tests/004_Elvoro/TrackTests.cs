/*
 * Checks for track structures: segment tracks, whose items sit on whole fixed-length spaces, and
 * span tracks, whose items are laid end to end by length. Each structure is exercised with its
 * move, resize, blank-space and shift commands and their undo, alongside rollback batching,
 * finding contiguous runs of ids, and focus lane packing. The two immutable item types below
 * implement the track interfaces; their With methods return new instances carrying the same Id, so
 * a track can replace an item while its identity holds.
 */
using Elvoro.Core.CommandCore.Contiguous.Span;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Graph;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;
using Xunit;

namespace Elvoro.Tests.Core;

/// <summary>A positioned item for segment tracks; moves and resizes keep its Id.</summary>
internal sealed class CoreSegment(Guid id, int start, int length) : ISegment<CoreSegment>, IResizable<CoreSegment>
{
    public CoreSegment(int start, int length) : this(Guid.NewGuid(), start, length) { }
    public Guid Id { get; } = id;
    public int Start { get; } = start;
    public int Length { get; } = length;
    /// <summary>
    /// A new instance is returned with the Id and length unchanged, which lets a track swap the
    /// item without losing its identity.
    /// </summary>
    public CoreSegment WithStart(int newStart) => new(Id, newStart, Length);
    public CoreSegment WithLength(int newLength) => new(Id, Start, newLength);
    /// <summary>
    /// Any length below 1 is refused, so resizing to zero or less fails.
    /// </summary>
    public bool AllowSize(int newLength) => newLength >= 1;
    /// <summary>
    /// The shallow clone copies the Id too, so the clone and the original compare as the same item
    /// by Id.
    /// </summary>
    public CoreSegment CloneShallow() => new(Id, Start, Length);
}

/// <summary>A length-only item for span tracks.</summary>
internal sealed class CoreSpan(Guid id, int length) : ISpan, IResizable<CoreSpan>
{
    public CoreSpan(int length) : this(Guid.NewGuid(), length) { }
    public Guid Id { get; } = id;
    public int Length { get; } = length;
    public CoreSpan WithLength(int newLength) => new(Id, newLength);
    /// <summary>
    /// Same rule as for segments: lengths below 1 are refused.
    /// </summary>
    public bool AllowSize(int newLength) => newLength >= 1;
    public CoreSpan CloneShallow() => new(Id, Length);
}

public class TrackTests
{
    /// <summary>
    /// Renders the starts in the track's item order as a comma list, which exposes both position
    /// and sort order.
    /// </summary>
    private static string Starts(SegmentTrack<CoreSegment> track) => string.Join(",", track.Items.Select(s => s.Start));

    [Theory]
    [InlineData(8, 4, true)]   // a free space
    [InlineData(5, 2, true)]   // inside the free space [4, 8)
    [InlineData(2, 4, false)]  // reaches into the space [0, 4) the first segment owns
    [InlineData(14, 4, false)] // past the bounded extent of 16
    public void SegmentsOwnWholeSpacesAndStayInsideTheExtent(int start, int length, bool fits)
    {
        // Spaces of 4 in an extent of 16 give [0,4), [4,8), [8,12) and [12,16); the 3-long segment
        // at 0 still owns the whole first space.
        var track = TrackFactory.NewBoundedSegResize<CoreSegment>(spaceLength: 4, initExtent: 16);
        track.Add(new CoreSegment(0, 3));

        var add = () => track.Add(new CoreSegment(start, length));

        if (fits)
        {
            add();
            Assert.Equal(2, track.Count);
        }
        else
        {
            // A rejected add throws and leaves the track with only its first segment.
            Assert.Throws<DomainValidationException>(add);
            Assert.Equal(1, track.Count);
        }
    }

    [Fact]
    public void SegmentsStaySortedByStart()
    {
        // The items are given out of order, and the add at 4 must land between them.
        var track = TrackFactory.NewSegResize<CoreSegment>(4, [new CoreSegment(8, 2), new CoreSegment(0, 2)]);
        track.Add(new CoreSegment(4, 2));

        Assert.Equal("0,4,8", Starts(track));
    }

    [Fact]
    public void SegmentMoveAndBlankSpaceUndoBackToTheStart()
    {
        var first = new CoreSegment(0, 4);
        var second = new CoreSegment(4, 4);
        var track = TrackFactory.NewSegResize<CoreSegment>(4, [first, second]);

        // The second segment moves from 4 to 12, leaving a gap of two spaces.
        var move = new SegmentMoveCommand<CoreSegment>(track, [second], newStart: 12, higherSpaces: null);
        Assert.True(move.Execute().Success);
        Assert.Equal("0,12", Starts(track));

        var blank = new AddBlankSpaceCommand<CoreSegment>(track, new HalfOpenRange(0, 1));
        Assert.True(blank.Execute().Success);
        // One blank space inserted at index 0 pushes both segments 4 later, from 0,12 to 4,16.
        Assert.Equal("4,16", Starts(track));

        // Undo runs in reverse order of execution, blank space first, so each command sees the
        // state it left.
        Assert.True(blank.Undo().Success);
        Assert.True(move.Undo().Success);
        Assert.Equal("0,4", Starts(track));
    }

    [Fact]
    public void ShiftingTwoSpacesUpUndoesBackToTheirStart()
    {
        var track = TrackFactory.NewSegResize<CoreSegment>(4,
            [new CoreSegment(0, 4), new CoreSegment(4, 4), new CoreSegment(8, 8), new CoreSegment(16, 4)]);

        var shift = new ShiftSpacesCommand<CoreSegment>([track], new HalfOpenRange(2, 2), toSpaceIndex: 0);
        Assert.True(shift.Execute().Success);
        // Execute changes the sorted starts from 0,4,8,16 to 0,8,12,16, and Undo must restore them
        // exactly.
        Assert.Equal("0,8,12,16", Starts(track));

        Assert.True(shift.Undo().Success);
        Assert.Equal("0,4,8,16", Starts(track));
    }

    [Theory]
    [InlineData(20, true)]
    [InlineData(18, false)] // not a whole number of spaces
    [InlineData(4, false)]  // would cut off the segment ending at 8
    public void BoundedSegmentTrackExtentChanges(int newExtent, bool allowed)
    {
        // The single segment covers [4, 8); 20 is five whole spaces, 18 is not a multiple of 4,
        // and 4 ends before 8.
        var track = TrackFactory.NewBoundedSegResize<CoreSegment>(4, 16);
        track.Add(new CoreSegment(4, 4));

        Assert.Equal(allowed, track.TrackExtentPolicy!.CanResizeTrack(track, newExtent).Success);
    }

    [Fact]
    public void SpanStartsFollowTheLengthsBeforeThemAndResizeUndoes()
    {
        var spans = new[] { new CoreSpan(3), new CoreSpan(5), new CoreSpan(2) };
        var track = TrackFactory.NewUnboundedResizableSpan<CoreSpan>(spaceLength: 1);
        track.AddRange(spans);
        // Starts are running sums of the lengths before each span: 0, 3, 8.
        Assert.Equal(8, track.GetRangeOf(spans[2]).Start);

        // Resizing the first span from 3 to 6 moves the third to 6 + 5 = 11 and makes the total 6
        // + 5 + 2 = 13.
        var resize = new SpanResizeCommand<CoreSpan>(track, spans[0], 6);
        Assert.True(resize.Execute().Success);
        Assert.Equal(11, track.GetRangeOf(spans[2]).Start);
        Assert.Equal(13, track.SpanLength);

        Assert.True(resize.Undo().Success);
        Assert.Equal(8, track.GetRangeOf(spans[2]).Start);
    }

    [Fact]
    public void SpanMoveReordersAndUndoes()
    {
        var spans = new[] { new CoreSpan(1), new CoreSpan(2), new CoreSpan(3) };
        var track = TrackFactory.NewUnboundedResizableSpan<CoreSpan>(1);
        track.AddRange(spans);

        // Moving the first span with drop index 2 places it last, giving lengths 2, 3, 1.
        var move = new SpanMoveCommand<CoreSpan>(track, spans[0], dropIndex: 2);
        Assert.True(move.Execute().Success);
        Assert.Equal([2, 3, 1], track.Items.Select(s => s.Length));

        Assert.True(move.Undo().Success);
        Assert.Equal([1, 2, 3], track.Items.Select(s => s.Length));
    }

    [Fact]
    public void AFailedStepRollsBackTheStepsBeforeIt()
    {
        var log = new List<string>();

        // Batch runs each step's action in turn; the empty log and the kept message show that a
        // throw undoes the earlier steps, skips the failing step's own undo, and rethrows the
        // original exception.
        var thrown = Assert.Throws<InvalidOperationException>(() => DomainRollback.Batch(rb =>
        {
            rb.Do(() => log.Add("a"), () => log.Remove("a"));
            rb.Do(() => log.Add("b"), () => log.Remove("b"));
            rb.Do(() => throw new InvalidOperationException("step c"), () => log.Add("never"));
        }));

        Assert.Equal("step c", thrown.Message);
        Assert.Empty(log);
    }

    [Theory]
    [InlineData(new[] { 1, 2 }, 1, 2)]
    [InlineData(new[] { 3, 2, 1 }, 1, 3)] // order of the ids does not matter
    [InlineData(new[] { 0, 2 }, 0, -1)]   // split by another item
    [InlineData(new int[0], 0, -1)]
    public void ContiguousBlockRangeFindsOnlyUnbrokenRuns(int[] picks, int first, int last)
    {
        // Four 1-long spans; picks are indexes into this list and are mapped to their Ids. The
        // result is the first and last index of an unbroken run, or (0, -1) when the picks are
        // split or empty.
        var items = Enumerable.Range(0, 4).Select(_ => new CoreSpan(1)).ToList();

        var range = items.ContiguousBlockRange(picks.Select(i => items[i].Id).ToList());

        Assert.Equal((first, last), range);
    }

    [Fact]
    public void LanePackingKeepsFociOutOfEachOthersSpaces()
    {
        var a = new FocusLaneInterval(Guid.NewGuid(), 0, 16, 0);
        var b = new FocusLaneInterval(Guid.NewGuid(), 20, 10, 1); // space [16, 32) is free in lane 0
        var c = new FocusLaneInterval(Guid.NewGuid(), 8, 16, 2);  // touches both other foci's spaces

        // With a buffer of 16, a and b share lane 0 and c is pushed to lane 1, giving two lanes.
        var plan = FocusLanePlanner.Pack([a, b, c], minLaneBuffer: 16);

        Assert.Equal(2, plan.LaneCount);
        Assert.Equal(0, plan.LaneByFocusId[b.ItemId]);
        Assert.Equal(1, plan.LaneByFocusId[c.ItemId]);
        // Since c is ignored, its own interval does not block lane 1, and lane 1 is the only lane
        // expected back.
        Assert.Equal(
            [1],
            FocusLanePlanner.FindPreferredLanesForSuffix([[a, b], [c]], [0, 1], 24, 64, minimumSubsequenceLength: 1, ignoreItemId: c.ItemId));
    }
}
