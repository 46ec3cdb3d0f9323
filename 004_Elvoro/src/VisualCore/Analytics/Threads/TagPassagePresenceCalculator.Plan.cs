namespace Elvoro.VisualCore.Analytics.Threads;

public static partial class TagPassagePresenceCalculator
{
    /// <summary>
    /// Records a plan moment the way plan passages are read: every tag a source touches — through
    /// a presence, either end of a relation, or either side of a signed value — is present. The
    /// kind is the relation's, else a shift when a signed value shares the source, else the
    /// presence's own; it counts as a relationship when the source links the tag to another tag.
    /// Plan sources carry no text span, so no length test applies.
    /// </summary>
    private static void RecordPlanMoment(
        AnalyticsMoment moment,
        Action<Guid, TagPassagePresenceCell> record)
    {
        foreach (var presence in moment.Presences)
        {
            var relation = FindRelationBySourceId(moment.Relations, presence.SourceId);
            var signedValue = FindSignedValueBySourceId(moment.SignedValues, presence.SourceId);
            var sourceKind = relation?.SourceKind
                ?? (signedValue is null ? presence.SourceKind : AnalyticsSourceKind.PlanShift);
            var isRelationship = relation is not null || signedValue?.TargetTagId is not null;
            record(presence.TagId, TagPassagePresenceCells.Of(sourceKind, isRelationship));
        }

        foreach (var relation in moment.Relations)
        {
            var cell = TagPassagePresenceCells.Of(relation.SourceKind, isRelationship: true);
            record(relation.FromTagId, cell);
            record(relation.ToTagId, cell);
        }

        foreach (var signedValue in moment.SignedValues)
        {
            var cell = TagPassagePresenceCells.Of(
                AnalyticsSourceKind.PlanShift,
                isRelationship: signedValue.TargetTagId is not null);
            record(signedValue.TagId, cell);
            if (signedValue.TargetTagId is { } target)
                record(target, cell);
        }
    }
}
