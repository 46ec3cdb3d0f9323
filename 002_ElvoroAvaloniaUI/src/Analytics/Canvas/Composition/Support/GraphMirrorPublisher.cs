/*
 * Decides when a graph mirror should be published: entering the settled state publishes at once,
 * staying settled publishes nothing, and unsettled calls publish at most once per interval, with
 * the very first unsettled call always publishing.
 */
namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed class GraphMirrorPublisher
{
    private readonly long _intervalTicks;
    private long? _lastPublishedTicks;
    private bool _wasSettled;

    public GraphMirrorPublisher(long intervalTicks)
    {
        _intervalTicks = intervalTicks;
    }

    public bool ShouldPublish(long nowTicks, bool isSettled)
    {
        // A transition into the settled state always publishes; while unsettled,
        // publishes are throttled to the interval.
        var settledChanged = isSettled && !_wasSettled;
        // Recording the state every call means a settled, unsettled, settled sequence publishes
        // again on re-entry.
        _wasSettled = isSettled;
        if (settledChanged)
        {
            _lastPublishedTicks = nowTicks;
            return true;
        }

        if (isSettled)
            return false;

        if (_lastPublishedTicks is { } lastPublished
            && nowTicks - lastPublished < _intervalTicks)
        {
            return false;
        }

        _lastPublishedTicks = nowTicks;
        return true;
    }
}
