/*
 * Lists the viewer's sections; Library is 0, the default value.
 */
namespace Elvoro.Viewer.Contracts;

public enum ViewerSectionKind
{
	Library,
	Workspace,
	TagArticles,
	BackgroundNotes,
	PlanBeats,
	SceneSummaries,
	SceneNotes,
	Annotations,
	DraftComments,
	Metrics,
	Consequences,
	Images
}
