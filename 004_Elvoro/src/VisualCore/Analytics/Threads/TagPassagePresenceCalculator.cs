/*
 * Builds a frozen index from each tag id to a presence cell that merges, with |, every source kind
 * and solo-or-relationship flag under which the tag was seen. Calculate walks the ordered scenes'
 * moments. It sends draft moments to RecordDraftMoment and moments of every other layer to
 * RecordPlanMoment, then adds note mentions through RecordNotes. All three recorders report
 * through the same merging callback. The lookup helpers scan a moment's relations or signed values
 * by source id.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Threads;

public static partial class TagPassagePresenceCalculator
{
    public static TagPassagePresenceIndex Calculate(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds)
    {
        // Starts empty, so a tag never seen in a kept scene or a note has no entry in the index.
        var cellsByTagId = new Dictionary<Guid, TagPassagePresenceCell>();

        foreach (var sceneId in orderedSceneIds)
        {
            // A scene absent from SceneById or without a moments entry adds nothing; a repeated id
            // records its moments again.
            if (!dataset.SceneById.ContainsKey(sceneId) ||
                !dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments))
            {
                continue;
            }

            foreach (var moment in moments)
            {
                if (moment.Layer == AnalyticsInputLayer.Draft)
                {
                    RecordDraftMoment(
                        moment,
                        (tagId, cell) => cellsByTagId[tagId] =
                            cellsByTagId.TryGetValue(tagId, out var existing)
                                ? existing | cell
                                : cell);
                }
                else
                {
                    RecordPlanMoment(
                        moment,
                        (tagId, cell) => cellsByTagId[tagId] =
                            cellsByTagId.TryGetValue(tagId, out var existing)
                                ? existing | cell
                                : cell);
                }
            }
        }

        // Notes come from the whole dataset rather than from orderedSceneIds, so their mentions
        // are recorded even when no scene is kept.
        RecordNotes(
            dataset,
            (tagId, cell) => cellsByTagId[tagId] =
                cellsByTagId.TryGetValue(tagId, out var existing)
                    ? existing | cell
                    : cell);

        return new TagPassagePresenceIndex(cellsByTagId.ToFrozenDictionary());
    }

    private static void RecordDraftMoment(
        AnalyticsMoment moment,
        Action<Guid, TagPassagePresenceCell> record)
    {
        foreach (var presence in moment.Presences)
        {
            // A zero or negative length counts as no presence and is skipped.
            if (presence.Length <= 0)
            {
                continue;
            }

            // A presence is a relationship when any relation on the same moment shares its
            // SourceId; a moment with no relations gives solo presences.
            var isRelationship = HasMatchingSourceId(moment.Relations, presence.SourceId);
            record(presence.TagId, TagPassagePresenceCells.Of(presence.SourceKind, isRelationship));
        }
    }

    private static void RecordNotes(
        AnalyticsDataset dataset,
        Action<Guid, TagPassagePresenceCell> record)
    {
        foreach (var note in dataset.Notes)
        {
            foreach (var mention in note.Mentions)
            {
                if (mention.Length <= 0)
                {
                    continue;
                }

                // Note mentions are always recorded as NoteAnnotation and never as relationships.
                record(
                    mention.TagId,
                    TagPassagePresenceCells.Of(AnalyticsSourceKind.NoteAnnotation, false));
            }
        }
    }

    private static bool HasMatchingSourceId(
        ImmutableArray<AnalyticsRelation> relations,
        Guid sourceId)
    {
        foreach (var relation in relations)
        {
            if (relation.SourceId == sourceId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first relation with the given SourceId, or null when none matches.
    /// </summary>
    private static AnalyticsRelation? FindRelationBySourceId(
        ImmutableArray<AnalyticsRelation> relations,
        Guid sourceId)
    {
        foreach (var relation in relations)
        {
            if (relation.SourceId == sourceId)
            {
                return relation;
            }
        }

        return null;
    }

    private static AnalyticsSignedValue? FindSignedValueBySourceId(
        ImmutableArray<AnalyticsSignedValue> signedValues,
        Guid sourceId)
    {
        foreach (var signedValue in signedValues)
        {
            if (signedValue.SourceId == sourceId)
            {
                return signedValue;
            }
        }

        return null;
    }
}
