using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;

/// <summary>
/// Lane lookups used by the focus commands.
/// </summary>
internal static class LaneTrackExtensions
{
    /// <summary>
    /// Returns the lane with the given id, first adding an empty one under that id when the track
    /// does not hold it. A new lane is as long as the longest lane already in the track (one
    /// 16-tick space when the track is empty).
    /// </summary>
    internal static Lane EnsureLane(this IdentityTrack<Lane> lanes, LaneId laneId)
    {
        if (lanes.Contains(laneId.Value))
            return lanes.GetById(laneId.Value);

        int length = lanes.Items.Count > 0 ? lanes.Items.Max(lane => lane.Length) : 16;
        var lane = new Lane(laneId, TrackFactory.NewBoundedSegResize<Focus>(16, length), length);
        lanes.Add(lane);
        return lane;
    }
}
