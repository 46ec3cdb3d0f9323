using Elvoro.VisualCore.Workspace;

namespace Elvoro.AppDomain.Workspace.Rendering;

/// <summary>Layout input together with the metadata of its focuses, scenes, timestamps and connectors.</summary>
public sealed record WorkspaceLayoutInputResult(WorkspaceLayoutInput Input, IReadOnlyList<WorkspaceFocusMetadata> Focuses, IReadOnlyList<WorkspaceSceneMetadata> Scenes, IReadOnlyList<WorkspaceTimestampMetadata> Timestamps, IReadOnlyList<WorkspaceConnectorMetadata> Connectors);
