/*
 * Compares the facts of two endings and returns three change counts. Outcomes are compared as
 * multisets under a composite key, and character fortunes and relationships are compared per key
 * by their totals. Each helper groups both lists by key and walks the union of keys from both
 * sides.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

/// <summary>Computes changed ending facts between two endings.</summary>
public static class EndingDifferenceCalculator
{
    public static EndingDifferenceCounts Compare(ExploreEndingFacts active, ExploreEndingFacts compared)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(compared);
        return new EndingDifferenceCounts(
            MultisetDifference(active.Outcomes, compared.Outcomes, OutcomeKey),
            ValueDifference(active.CharacterFortunes, compared.CharacterFortunes, value => value.TagId, (left, right) => left.Total == right.Total),
            ValueDifference(active.Relationships, compared.Relationships, value => (value.SourceTagId, value.TargetTagId), (left, right) => left.Total == right.Total));
    }

    /// <summary>
    /// Sums the absolute gap in occurrence counts over every key. For example, a key seen twice on
    /// the left and once on the right adds 1, and a key present on only one side adds its full
    /// count.
    /// </summary>
    private static int MultisetDifference<T>(IReadOnlyList<T> left, IReadOnlyList<T> right, Func<T, string> key)
    {
        var leftCounts = left.GroupBy(key).ToDictionary(group => group.Key, group => group.Count());
        var rightCounts = right.GroupBy(key).ToDictionary(group => group.Key, group => group.Count());
        return leftCounts.Keys.Concat(rightCounts.Keys).Distinct()
            .Sum(keyValue => Math.Abs(leftCounts.GetValueOrDefault(keyValue) - rightCounts.GetValueOrDefault(keyValue)));
    }

    /// <summary>
    /// Keeps the last item for each key, then counts the keys that are missing from either side or
    /// whose items differ under equal.
    /// </summary>
    private static int ValueDifference<T, TKey>(
        IReadOnlyList<T> left,
        IReadOnlyList<T> right,
        Func<T, TKey> key,
        Func<T, T, bool> equal)
        where TKey : notnull
    {
        var leftValues = left.GroupBy(key).ToDictionary(group => group.Key, group => group.Last());
        var rightValues = right.GroupBy(key).ToDictionary(group => group.Key, group => group.Last());
        return leftValues.Keys.Concat(rightValues.Keys).Distinct()
            .Count(keyValue => !leftValues.TryGetValue(keyValue, out var a)
                || !rightValues.TryGetValue(keyValue, out var b)
                || !equal(a, b));
    }

    /// <summary>
    /// Sorting the subject tag ids makes the key independent of their order.
    /// </summary>
    private static string OutcomeKey(ExploreOutcomeIdentity value) =>
        $"{value.OutcomeId:D}:{string.Join(",", value.SubjectTagIds.OrderBy(id => id))}";
}
