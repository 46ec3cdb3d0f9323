/*
 * Bundles documents, scene metadata, metrics, beat tags and beat relations into one snapshot of
 * arrays.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerSceneReadSnapshot(
	ViewerFormattedDocument[] Documents,
	ViewerSceneReadMetadata[] Scenes,
	ViewerSceneMetric[] Metrics,
	ViewerBeatTag[] BeatTags,
	ViewerBeatRelation[] BeatRelations);
