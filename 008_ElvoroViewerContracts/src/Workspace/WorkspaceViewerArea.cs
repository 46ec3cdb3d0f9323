/*
 * Splits the workspace viewer into two areas; Story is 0, the default.
 */
namespace Elvoro.Viewer.Contracts.Workspace;

public enum WorkspaceViewerArea
{
	Story,
	Background
}
