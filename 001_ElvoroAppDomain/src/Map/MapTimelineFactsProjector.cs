/*
 * Flattens a workspace, and optionally a map, into immutable fact records for the map view. It
 * first indexes every scene by its owning focus. It then walks the workspace's scenes, copying
 * their beats, tag IDs and consequences, and adds each distinct tag to a shared dictionary. Focus
 * summaries, connectors, timestamp ranges and sorted map points are also projected. The tag
 * dictionary is read only at the end, after every scene has been enumerated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Map;

namespace Elvoro.AppDomain.Map
{
    /// <summary>
    /// Projects plain AppDomain workspace/map facts into Thread Map visual inputs.
    /// The map editor receives this data instead of holding live workspace objects.
    /// </summary>
    public static class MapTimelineFactsProjector
    {
        /// <summary>
        /// The map is optional. With no map, the location point list is empty and everything else
        /// is still projected.
        /// </summary>
        public static MapTimelineFacts Project(WorkspaceManager workspace, MapManager? map = null)
        {
            ArgumentNullException.ThrowIfNull(workspace);

            List<Focus> focuses = workspace.GetAllFocuses();
            // The keys are scene IDs taken from each focus's scene list. If one scene ID appears
            // twice, ToDictionary throws an ArgumentException.
            Dictionary<Guid, Focus> focusesBySceneId = focuses
                .SelectMany(focus => focus.Scenes.Items
                    .Select(scene => (scene.Id.Value, focus)))
                .ToDictionary(entry => entry.Value, entry => entry.focus);
            // This is filled as a side effect of the beat projection below. TryAdd keeps the first
            // fact per tag ID, so a tag used in many beats yields one entry.
            Dictionary<Guid, MapTagFact> tagFactsById = [];
            ImmutableArray<MapSceneFact>.Builder scenes = ImmutableArray.CreateBuilder<MapSceneFact>();

            foreach (WorkspaceScene hit in workspace.GetAllScenes())
            {
                // Scenes that no focus lists are dropped from the facts instead of being reported
                // with an unknown owner.
                if (!focusesBySceneId.TryGetValue(hit.Id.Value, out Focus? owningFocus)) continue;

                ImmutableArray<MapBeatFact> beats = hit.Scene.Data.Beats.Items
                    .Select(beat => new MapBeatFact(beat.Tags.Items
                        .Select(tag =>
                        {
                            // ToImmutableArray enumerates eagerly, so this runs for every tag
                            // before the tag list is read at the end. The last argument flags
                            // location tags.
                            tagFactsById.TryAdd(tag.Id.Value, new MapTagFact(
                                tag.Id.Value,
                                tag.Type.Id.Value,
                                tag.Name,
                                tag is Library.Tags.Defaults.DefaultTags.LocationTag));
                            return tag.Id.Value;
                        })
                        .ToImmutableArray()))
                    .ToImmutableArray();

                // Each consequence keeps its outcome ID, its subject tag IDs in their stored
                // order, and its own ID.
                ImmutableArray<MapConsequenceFact> consequences = hit.Scene.Data.Consequences.Items
                    .Select(consequence => new MapConsequenceFact(
                        consequence.OutcomeId.Value,
                        consequence.SubjectTagIds.Select(id => id.Value).ToImmutableArray(),
                        consequence.Id.Value))
                    .ToImmutableArray();

                scenes.Add(new MapSceneFact(
                    hit.Id.Value,
                    hit.Scene.Data.Id.Value,
                    owningFocus.Id.Value,
                    hit.Start,
                    hit.Length,
                    hit.Scene.Data.OnScreen,
                    hit.Scene.Data.Title,
                    beats,
                    consequences));
            }

            ImmutableArray<MapConnectorFact> connectors = focuses
                .SelectMany(focus => focus.Outgoing.Items
                    .Select(connect => (focus, connect)))
                .Select(entry =>
                {
                    // A connector whose target focus is missing still gets a fact, with merge
                    // index 0 and its original target ID.
                    Focus? destination = workspace.FindFocus(entry.connect.ToId);
                    int to = destination is null ? 0 : entry.connect.MergeIndexIn(destination);
                    ImmutableArray<MapConsequenceFact> add = entry.connect.Consequences.Items
                        .Select(consequence => new MapConsequenceFact(
                            consequence.OutcomeId.Value,
                            consequence.SubjectTagIds.Select(id => id.Value).ToImmutableArray(),
                            consequence.Id.Value))
                        .ToImmutableArray();

                    return new MapConnectorFact(
                        entry.connect.Id.Value,
                        entry.focus.Id.Value,
                        entry.connect.ToId.Value,
                        to,
                        entry.connect.ConnectReason,
                        add);
                })
                .ToImmutableArray();

            // Tag facts are sorted by tag ID, and map points by image ID and then location tag ID.
            // Equal inputs therefore yield the same order, whatever order the dictionary or the
            // map store returns.
            return new MapTimelineFacts(
                focuses.Select(focus => new MapFocusFact(
                    focus.Id.Value,
                    focus.Start,
                    focus.GetSceneData().Select(scene => scene.Id.Value).ToImmutableArray()))
                    .ToImmutableArray(),
                tagFactsById.Values.OrderBy(tag => tag.TagId).ToImmutableArray(),
                scenes.ToImmutable(),
                workspace.Timestamps.Items.Select(timestamp =>
                {
                    // Each timestamp becomes the start and length of its index range, plus its
                    // text.
                    HalfOpenRange range = workspace.GetTimestampIndexRange(timestamp);
                    return new MapTimestampFact(range.Start, range.Length, timestamp.Text);
                }).ToImmutableArray(),
                map is null
                    ? ImmutableArray<MapLocationPointFact>.Empty
                    : map.GetAllPoints()
                        .OrderBy(point => point.MapImageId.Value)
                        .ThenBy(point => point.LocationTagId.Value)
                        .Select(point => new MapLocationPointFact(
                            point.MapImageId.Value,
                            point.LocationTagId.Value,
                            new PointD(point.Position.Nx, point.Position.Ny),
                            point.Position.Region))
                        .ToImmutableArray(),
                connectors);
        }
    }
}
