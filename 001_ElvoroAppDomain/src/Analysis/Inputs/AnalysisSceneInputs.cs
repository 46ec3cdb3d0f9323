namespace Elvoro.AppDomain.Analysis.Inputs;

/// <summary>
/// All collected events for a single scene, grouped into four typed lists.
/// </summary>
internal sealed record AnalysisSceneInputs(
    IReadOnlyList<TagAtPositionEvent> Tags,
    IReadOnlyList<SignedValueAtTimeEvent> SignedValues,
    IReadOnlyList<RoleMomentEvent> Roles,
    IReadOnlyList<RelationEdgeEvent> Relations);
