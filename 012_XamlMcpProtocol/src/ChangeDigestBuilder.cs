/*
 * Builds a bounded change digest by diffing two snapshots of node facts that are keyed by node
 * object. Nodes found only in the after map count as appeared, nodes found only in the before map
 * count as disappeared, and nodes in both are compared property by property. Each list keeps at
 * most 20 rows while its total counts every difference, and the journal slice is also cut to 20.
 * The journal total, render changes, settle time and truncated flag pass through unchanged.
 */
namespace XamlMcp.Protocol;

public sealed record DigestNodeFacts(
    string Path,
    string Type,
    string Name,
    IReadOnlyDictionary<string, string> Properties);

public static class ChangeDigestBuilder
{
    /// <summary>
    /// Nodes match only through the dictionaries' key lookup, so both snapshots must share the same
    /// node objects for a node to count as unchanged.
    /// </summary>
    public static ChangeDigestDto Diff<TNode>(
        IReadOnlyDictionary<TNode, DigestNodeFacts> before,
        IReadOnlyDictionary<TNode, DigestNodeFacts> after,
        IReadOnlyList<DigestTopLevelChangeDto> journalSlice,
        int journalTotal,
        IReadOnlyList<string> renderChanged,
        int settleMs,
        bool truncated)
        where TNode : class
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(journalSlice);

        List<DigestNodeDto> appeared = []; int appearedTotal = 0;
        foreach ((TNode node, DigestNodeFacts facts) in after)
            if (!before.ContainsKey(node)) { appearedTotal++; AddBounded(appeared, Node(facts)); }

        List<DigestNodeDto> disappeared = []; int disappearedTotal = 0;
        List<DigestPropertyChangeDto> changes = []; int changesTotal = 0;
        foreach ((TNode node, DigestNodeFacts before_) in before)
        {
            if (!after.TryGetValue(node, out DigestNodeFacts? after_)) { disappearedTotal++; AddBounded(disappeared, Node(before_)); continue; }
            Compare(before_, after_, changes, ref changesTotal);
        }

        DigestTopLevelChangeDto[] journalPage = journalSlice.Take(20).ToArray();
        return new ChangeDigestDto(appeared, appearedTotal, disappeared, disappearedTotal, changes, changesTotal,
            journalPage, journalTotal, renderChanged, settleMs,
            "Changes are correlated by settle window, not proven causality: unrelated app activity (timers, async work) inside the window is reported too.",
            truncated);
    }

    private static void Compare(DigestNodeFacts before, DigestNodeFacts after, List<DigestPropertyChangeDto> changes, ref int total)
    {
        DigestNodeDto node = Node(before);
        // Walks the union of both sides' property names in ordinal order. A name present on only
        // one side compares as null on the other: a key that exists only in after gives oldValue
        // null.
        foreach (string name in before.Properties.Keys.Concat(after.Properties.Keys).Distinct(StringComparer.Ordinal).OrderBy(static name => name, StringComparer.Ordinal))
        {
            before.Properties.TryGetValue(name, out string? oldValue);
            after.Properties.TryGetValue(name, out string? newValue);
            if (string.Equals(oldValue, newValue, StringComparison.Ordinal)) continue;
            // Text values are rewritten by DivergentDisplayPair with a 256 limit before they are
            // stored. The change is already counted by this point.
            if (name == "text") (oldValue, newValue) = ProtocolDigestRules.DivergentDisplayPair(oldValue, newValue, 256);
            total++;
            // One list is shared across all nodes, so once it holds 20 rows, later nodes only
            // raise the total.
            if (changes.Count < 20) changes.Add(new DigestPropertyChangeDto(node, name, oldValue, newValue));
        }
    }

    private static DigestNodeDto Node(DigestNodeFacts facts) => new(facts.Path, facts.Type, facts.Name);
    private static void AddBounded<T>(List<T> rows, T row) { if (rows.Count < 20) rows.Add(row); }
}
