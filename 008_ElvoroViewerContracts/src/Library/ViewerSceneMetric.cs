/*
 * Ties one metric value, as a double, to one scene and one metric key.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerSceneMetric(Guid SceneId, Guid MetricKeyId, double Value);
