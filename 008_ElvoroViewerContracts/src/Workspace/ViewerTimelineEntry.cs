namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// One entry on the Timeline with its picked choice Focus ids.
/// </summary>
public sealed record ViewerTimelineEntry(Guid TimelineId, string CustomTitle, Guid[] PickedChoiceFocusIds);
