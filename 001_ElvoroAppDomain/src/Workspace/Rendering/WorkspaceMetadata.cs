using Elvoro.AppDomain.Workspace.Support.Enums;

namespace Elvoro.AppDomain.Workspace.Rendering;

/// <summary>Adapter metadata for a Focus.</summary>
public sealed record WorkspaceFocusMetadata(Guid FocusId, WorkspaceTimestampArea Area, int LaneIndex, int Start, int Length, bool IsChoice, Guid? ForkSourceId, string Concept, string BodyColor);

/// <summary>Adapter metadata for a Scene placement.</summary>
public sealed record WorkspaceSceneMetadata(Guid WorkspaceSceneId, Guid SceneId, Guid OwnerFocusId, WorkspaceTimestampArea Area, int Start, int Length, string HighlightColor, string BodyColor, bool OnScreen);

/// <summary>Adapter metadata for a timestamp label.</summary>
public sealed record WorkspaceTimestampMetadata(Guid TimestampId, WorkspaceTimestampArea Area, int StartIndex, int LengthIndex, string Text, string BodyColor);
