using System.Collections.Generic;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// One batch of per-cluster data for the data map: the cluster plates plus each visible subject's position.
/// </summary>
public sealed record MapClusterBatchMsg(
    IReadOnlyList<MapClusterPlateSpec> ClusterPlates,
    IReadOnlyList<MapSubjectSpec> Subjects);
