using System.Collections.Immutable;
using System.Linq;
using System;

namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>
/// Shared read model for a scene's told position versus its story-time position.
/// </summary>
/// <param name="SceneId">Stable scene identity.</param>
/// <param name="SceneTitle">Display label only.</param>
/// <param name="ToldIndex">0-based row in the story's told sequence.</param>
/// <param name="StoryTimeIndex">0-based row in the current story-time sequence.</param>
/// <param name="ToldPosition">Position of this scene on the told axis.</param>
/// <param name="StoryTimePosition">Position of this scene on the story-time axis.</param>
public sealed record DualAxisScene(
  Guid SceneId,
  string SceneTitle,
  int ToldIndex,
  int StoryTimeIndex,
  double ToldPosition,
  double StoryTimePosition,
  ImmutableArray<DualAxisSceneRef> ToldBeforeHappensAfter,
  ImmutableArray<DualAxisSceneRef> ToldAfterHappensBefore);

/// <summary>
/// Stable peer scene referenced from a <see cref="DualAxisScene" />.
/// </summary>
public sealed record DualAxisSceneRef(Guid SceneId, string SceneTitle);

/// <summary>
/// Immutable projection comparing told order with story-time order. It depends only on
/// stable scene identity and one-dimensional overall ordering.
/// </summary>
public sealed record DualAxisCrossingProjection(
  ImmutableArray<DualAxisScene> Scenes,
  bool HasStoryTime,
  int ComparedSceneCount = 0,
  int MovingSceneCount = 0)
{
  public bool HasScenes => Scenes.Length > 0;
  /// <summary>
  /// These properties re-declare the positional counts, so both default to zero when omitted, as in
  /// Empty.
  /// </summary>
  public int ComparedSceneCount { get; } = ComparedSceneCount;
  public int MovingSceneCount { get; } = MovingSceneCount;
  /// <summary>
  /// This is negative whenever MovingSceneCount is greater than ComparedSceneCount, because nothing
  /// here checks the two values against each other.
  /// </summary>
  public int SettledSceneCount => ComparedSceneCount - MovingSceneCount;
  /// <summary>
  /// This stays false when there is no story time or nothing was compared, even if no scene moved.
  /// </summary>
  public bool IsToldInChronologicalOrder => HasStoryTime && ComparedSceneCount > 0 && MovingSceneCount == 0;

  /// <summary>Empty value when the story has no scenes.</summary>
  public static DualAxisCrossingProjection Empty { get; } =
    new(ImmutableArray<DualAxisScene>.Empty, HasStoryTime: false);
}
