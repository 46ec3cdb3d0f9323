using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Graph;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;

/// <summary>
/// Looks for an existing lane, from the lane next to the source toward the first lane, that can hold a new focus spawned from the
/// source focus. When nothing fits, the caller spawns a fresh lane.
/// </summary>
internal static class SiblingLanePlacement
{
    // Returns the preferred lane in which the whole suffix [spawnStart, end) fits, or null when no candidate
    // fits anywhere.
    internal static LaneId? ResolveExistingSiblingLaneId(WorkspaceManager workspace, Focus sourceFocus, int spawnStart, int terminalExtensionLength = 0)
    {
        // Both values default when the focus is in no lane, so the null check below catches a
        // missing source lane.
        var (sourceLane, sourceLaneIndex) = workspace.Lanes.Items
            .Select((lane, index) => (Lane: lane, Index: index))
            .FirstOrDefault(pair => pair.Lane.Focuses.Contains(sourceFocus.Id.Value));
        if (sourceLane == null)
            throw new HighLevelValidateException("The source focus has no lane.");

        int workspaceEnd = workspace.TimelineEnd;
        // Lanes before the source lane, nearest first; the source lane itself is not a candidate, and the
        // source focus is passed to the planner as excluded.
        var candidates = BakeLaneIntervals(workspace, terminalExtensionLength);
        // Candidates are lane indices from sourceLaneIndex - 1 down to 0; a source in lane 0 has
        // no candidates and gets null.
        var order = Enumerable.Range(0, sourceLaneIndex).Reverse().ToArray();
        var winners = FocusLanePlanner.FindPreferredLanesForSuffix(
            candidates, order, spawnStart, checked(workspaceEnd + terminalExtensionLength), 1,
            16, sourceFocus.Id.Value);
        return winners.Count > 0 ? workspace.Lanes.Items[winners[0]].Id : null; // null => caller spawns once
    }

    // Bakes each lane into intervals: a focus ending at the timeline end is extended by the
    // terminal extension length, all other focuses keep their own length.
    internal static IReadOnlyList<IReadOnlyList<FocusLaneInterval>> BakeLaneIntervals(WorkspaceManager workspace, int terminalExtensionLength = 0)
    {
        int timelineEnd = workspace.TimelineEnd;
        var candidates = new List<IReadOnlyList<FocusLaneInterval>>(workspace.Lanes.Items.Count);
        for (int laneIndex = 0; laneIndex < workspace.Lanes.Items.Count; laneIndex++)
        {
            candidates.Add(workspace.Lanes.Items[laneIndex].Focuses.Items
                .Select(focus => new FocusLaneInterval(
                    focus.Id.Value,
                    focus.Start,
                    // Terminal convention: only the timeline-end focus gets the move extension.
                    focus.Start + focus.Length == timelineEnd
                        ? checked(focus.Length + terminalExtensionLength)
                        : focus.Length,
                    laneIndex))
                .ToList());
        }

        return candidates;
    }
}
