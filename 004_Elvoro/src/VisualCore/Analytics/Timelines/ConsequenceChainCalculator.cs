/*
 * Builds the time-ordered consequence entries for one route from scene and connector consequences.
 * Only focuses on the route count, and a scene's world index is its focus start plus its own
 * start. Connector entries point at the earliest scene of their destination focus. The result is
 * sorted by world index, with connector entries before scene entries at equal indexes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>Builds route-scoped consequence events from immutable story facts.</summary>
public static class ConsequenceChainCalculator
{
  public static ImmutableArray<ConsequenceChainEntry> Build(MapTimelineFacts facts, FocusTimelineRoute route)
  {
    ArgumentNullException.ThrowIfNull(facts);
    ArgumentNullException.ThrowIfNull(route);
    var includedFocusIds = route.IncludedFocusIds.ToHashSet();
    // If two included focuses share a FocusId, ToDictionary throws.
    var focusStarts = facts.Focuses.Where(focus => includedFocusIds.Contains(focus.FocusId)).ToDictionary(focus => focus.FocusId, focus => focus.Start);
    var scenes = facts.Scenes.Where(scene => focusStarts.ContainsKey(scene.OwnerFocusId)).ToList();
    var sceneOrder = new Dictionary<Guid, int>();
    var nextSceneOrder = 0;
    // Example: a focus starting at 10 with a scene at 3 gives world index 13. Equal indexes fall
    // back to the scene's position in the filtered list.
    foreach (var scene in scenes.Select((scene, declarationIndex) => new { scene.SceneId, WorldIndex = focusStarts[scene.OwnerFocusId] + scene.Start, DeclarationIndex = declarationIndex }).OrderBy(scene => scene.WorldIndex).ThenBy(scene => scene.DeclarationIndex))
    {
      // A repeated SceneId keeps its first rank, so ranks stay contiguous.
      if (sceneOrder.TryAdd(scene.SceneId, nextSceneOrder))
        nextSceneOrder++;
    }
    // The earliest scene is chosen by its own Start. OrderBy is stable, so ties go to the scene
    // listed first.
    var firstSceneByFocus = scenes.GroupBy(scene => scene.OwnerFocusId).ToDictionary(group => group.Key, group => group.OrderBy(scene => scene.Start).First());
    var pendingEntries = new List<(int WorldIndex, int KindOrder, ConsequenceChainEntry Entry)>();
    var responseOrder = 0;
    foreach (var scene in scenes)
    {
      var sceneWorld = focusStarts[scene.OwnerFocusId] + scene.Start;
      foreach (var consequence in scene.Consequences)
      {
        if (consequence.SubjectTagIds.IsEmpty) continue;
        pendingEntries.Add((sceneWorld, responseOrder++, new ConsequenceChainEntry(
          sceneWorld, consequence.OutcomeId, consequence.SubjectTagIds, false, scene.SceneId, scene.Title, string.Empty, null, string.Empty,
          sceneOrder[scene.SceneId], consequence.ConsequenceId)));
      }
    }
    foreach (var connector in facts.Connectors)
    {
      if (!includedFocusIds.Contains(connector.FromFocusId) || !includedFocusIds.Contains(connector.ToFocusId)) continue;
      // If the destination focus has no scene, the candidate stays null, which gives a null
      // SceneId, an empty title and rank -1.
      firstSceneByFocus.TryGetValue(connector.ToFocusId, out var candidateDestination);
      foreach (var consequence in connector.Consequences)
      {
        if (consequence.SubjectTagIds.IsEmpty) continue;
        pendingEntries.Add((connector.MergeIndex, -1, new ConsequenceChainEntry(
          connector.MergeIndex, consequence.OutcomeId, consequence.SubjectTagIds, true, null, string.Empty, connector.ConnectReason,
          candidateDestination?.SceneId, candidateDestination?.Title ?? string.Empty,
          candidateDestination == null ? -1 : sceneOrder[candidateDestination.SceneId], consequence.ConsequenceId)));
      }
    }
    // Connectors use -1 and scenes count up from 0, so at equal world indexes connectors come
    // first and scenes keep their emission order.
    pendingEntries.Sort((left, right) => left.WorldIndex != right.WorldIndex
      ? left.WorldIndex.CompareTo(right.WorldIndex)
      : left.KindOrder.CompareTo(right.KindOrder));
    return pendingEntries.Select(entry => entry.Entry).ToImmutableArray();
  }
}
