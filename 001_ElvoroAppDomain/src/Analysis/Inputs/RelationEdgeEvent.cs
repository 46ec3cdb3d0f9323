namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>
/// A relation tag attached to a scene — an edge in the scene-to-scene graph.
/// </summary>
internal sealed record RelationEdgeEvent(
    AnalysisInputSource Source,
    Core.Ids.SceneId SceneId,
    int SceneIndex,
    AnalysisMomentPosition Position,
    string Label,
    Core.Ids.TagId FromTagId,
    Core.Ids.TagId ToTagId);
