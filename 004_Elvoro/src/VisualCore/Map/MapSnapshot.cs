using System.Collections.Immutable;

namespace Elvoro.VisualCore.Map;

/// <summary>
/// Framework-free facts about one authored focus.
/// </summary>
public sealed record MapFocusFact(Guid FocusId, int Start, ImmutableArray<Guid> SceneDataIds);

/// <summary>
/// Framework-free facts about one scene data record within an authored focus.
/// </summary>
public sealed record MapSceneFact(
    Guid WorkspaceSceneId,
    Guid SceneId,
    Guid OwnerFocusId,
    int Start,
    int Length,
    bool IsOnScreen,
    string Title,
    ImmutableArray<MapBeatFact> Beats,
    ImmutableArray<MapConsequenceFact> Consequences);

/// <summary>
/// Framework-free facts about one ordered scene beat.
/// </summary>
public sealed record MapBeatFact(ImmutableArray<Guid> TagIds);

/// <summary>
/// Framework-free facts about one authored tag.
/// </summary>
public sealed record MapTagFact(Guid TagId, Guid TagTypeId, string Name, bool IsLocation);
