/*
 * Counts how often tags appear across a caller-ordered list of scenes, either as ranked totals or
 * as a per-scene grid. Both public methods resolve the ids to known scenes through SelectScenes,
 * skip moments outside the requested layer, and take each moment's distinct selected tags from
 * MomentTagIds, which filters through IsSelectedTag. Calculate ranks tags by the number of scenes
 * they occur in, while CalculatePresence builds one row of per-scene moment counts for each tag.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Frequency
{
    public static class TagFrequencyCalculator
    {
        public static ImmutableArray<TagFrequency> Calculate(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds, Guid? tagTypeId, AnalyticsInputLayer? sourceLayer)
        {
            var scenes = SelectScenes(dataset, orderedSceneIds);
            Dictionary<Guid, int> sceneCounts = [];
            Dictionary<Guid, int> onScreenCounts = [];
            Dictionary<Guid, int> momentCounts = [];
            foreach (var scene in scenes)
            {
                if (!dataset.MomentsBySceneId.TryGetValue(scene.SceneId, out var moments))
                    continue;
                // Each tag is collected once per scene, so sceneCounts rises by at most one per
                // scene while momentCounts counts every matching moment. For example, a tag in
                // three moments of one on-screen scene gets scene 1, on-screen 1, moment 3.
                HashSet<Guid> countedTags = [];
                foreach (var moment in moments)
                {
                    if (sourceLayer.HasValue && moment.Layer != sourceLayer.Value)
                        continue;
                    foreach (var tagId in MomentTagIds(moment, dataset, tagTypeId, charactersOnly: false))
                    {
                        countedTags.Add(tagId);
                        momentCounts[tagId] = momentCounts.GetValueOrDefault(tagId) + 1;
                    }
                }
                foreach (var tagId in countedTags)
                {
                    sceneCounts[tagId] = sceneCounts.GetValueOrDefault(tagId) + 1;
                    if (scene.OnScreen)
                        onScreenCounts[tagId] = onScreenCounts.GetValueOrDefault(tagId) + 1;
                }
            }

            // Falls back to 1 when nothing was counted, in which case the result is empty. The
            // relative value divides by the largest scene count: counts 4 and 2 give 1.0 and 0.5.
            int maximumSceneCount = sceneCounts.Count > 0 ? sceneCounts.Values.Max() : 1;
            return [.. sceneCounts.Keys
                .Select(tagId => new TagFrequency(dataset.TagById[tagId], sceneCounts[tagId], onScreenCounts.GetValueOrDefault(tagId), momentCounts.GetValueOrDefault(tagId), maximumSceneCount > 0 ? (double)sceneCounts[tagId] / maximumSceneCount : 0))
                .OrderByDescending(frequency => frequency.SceneCount)
                .ThenBy(frequency => frequency.Tag.Name)];
        }

        public static TagPresenceGrid CalculatePresence(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds, Guid? tagTypeId, bool charactersOnly, AnalyticsInputLayer? sourceLayer)
        {
            var scenes = SelectScenes(dataset, orderedSceneIds);
            Dictionary<Guid, int[]> valuesByTag = [];
            for (int columnIndex = 0; columnIndex < scenes.Length; columnIndex++)
            {
                var scene = scenes[columnIndex];
                if (!dataset.MomentsBySceneId.TryGetValue(scene.SceneId, out var moments))
                    continue;
                foreach (var moment in moments)
                {
                    if (sourceLayer.HasValue && moment.Layer != sourceLayer.Value)
                        continue;
                    foreach (var tagId in MomentTagIds(moment, dataset, tagTypeId, charactersOnly))
                    {
                        if (!valuesByTag.TryGetValue(tagId, out var values))
                        {
                            // Rows are allocated only for tags actually seen, with one slot per
                            // selected scene, so slot indexes line up with the scenes array passed
                            // to the grid.
                            values = new int[scenes.Length];
                            valuesByTag.Add(tagId, values);
                        }
                        // Cells count moments, not scenes: a tag in two moments of one scene gives
                        // that cell 2.
                        values[columnIndex] += 1;
                    }
                }
            }
            // The lambda updates maximumCount as a side effect, so it only holds the grid-wide
            // maximum once ToImmutableArray has run the query; with no tags it stays 0.
            int maximumCount = 0;
            var rows = valuesByTag
                .Select(pair =>
                {
                    int rowMaximum = pair.Value.Length > 0 ? pair.Value.Max() : 0;
                    maximumCount = Math.Max(maximumCount, rowMaximum);
                    return new TagPresenceRow(dataset.TagById[pair.Key], [.. pair.Value]);
                })
                .OrderBy(row => row.Tag.Name)
                .ToImmutableArray();
            return new TagPresenceGrid(scenes, rows, maximumCount);
        }

        /// <summary>
        /// Ids with no scene are dropped and the caller's order is kept.
        /// </summary>
        private static ImmutableArray<AnalyticsSceneFacts> SelectScenes(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds) =>
            [.. orderedSceneIds
                .Where(dataset.SceneById.ContainsKey)
                .Select(sceneId => dataset.SceneById[sceneId])];

        private static IEnumerable<Guid> MomentTagIds(AnalyticsMoment moment, AnalyticsDataset dataset, Guid? tagTypeId, bool charactersOnly) =>
            moment.Presences
                .Select(presence => presence.TagId)
                .Where(tagId => IsSelectedTag(dataset, tagId, tagTypeId, charactersOnly))
                .Distinct();

        private static bool IsSelectedTag(AnalyticsDataset dataset, Guid tagId, Guid? tagTypeId, bool charactersOnly)
        {
            if (!dataset.TagById.TryGetValue(tagId, out var tag))
                return false;
            // When charactersOnly is set, tagTypeId is ignored and a tag without a profile is
            // excluded; Calculate always passes false.
            if (charactersOnly)
                return dataset.TagProfileById.TryGetValue(tagId, out var profile) && profile.IsCharacter;
            // A null tagTypeId selects every tag known to the dataset.
            return tagTypeId.HasValue ? tag.TagTypeId == tagTypeId.Value : true;
        }
    }
}
