namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// A Timestamp over a text range in one of the Workspace Areas.
/// </summary>
public sealed record WorkspaceViewerTimestamp(Guid TimestampId, WorkspaceViewerArea Area, int StartIndex, int LengthIndex, string Text, string AuthoredBodyColor);
