using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;

/// <summary>
/// Expands a focus into the free gap that immediately follows it, unless the focus has outgoing connections.
/// </summary>
/// <remarks>
/// The only child resizes the focus's length; its start stays in place.
/// </remarks>
public class AutoExpandFocusCommand : GroupCommand
{
    private Func<Lane> _resolveLane;
    private FocusId _focusId;

    public AutoExpandFocusCommand(Func<Lane> resolveLane, FocusId focusId)
    {
        _resolveLane = resolveLane;
        _focusId = focusId;
    }

    protected override Command CreateShadowCommand()
    {
        var newLane = _resolveLane().CloneShallow();
        return new AutoExpandFocusCommand(() => newLane, _focusId);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();

        _resolveLane().Focuses.GetById(_focusId.Value);
    }

    /// <summary>
    /// A focus with outgoing connections is never grown, so the whole group is then skipped.
    /// </summary>
    protected override bool HasGroupWork()
    {
        var lane = _resolveLane();
        var focus = lane.Focuses.GetById(_focusId.Value);
        if (focus.Outgoing.Count > 0)
            return false;

        return true;
    }

    protected override void PopulateCommands()
    {
        var lane = _resolveLane();
        var focus = lane.Focuses.GetById(_focusId.Value);

        // Growing by the gap makes the focus end at the next focus's start or the lane end; a zero
        // gap leaves the length unchanged.
        var gap = lane.Focuses.GapAfter(focus);
        var resizeToLength = focus.Length + gap;
        AddCommand(new SegmentResizeCommand<Focus>(() => _resolveLane().Focuses, focus.Id.Value, resizeToLength));
    }
}
