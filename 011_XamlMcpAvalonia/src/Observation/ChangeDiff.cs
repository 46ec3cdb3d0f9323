using Avalonia;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;

namespace XamlMcp.Avalonia.Observation;

/// <summary>
/// The set difference of two captured trees plus the drained journal, producing the
/// mutation digest.
/// </summary>
public static class ChangeDiff
{
    /// <summary>
    /// Either capture being truncated marks the digest as truncated, since the diff may then miss
    /// nodes.
    /// </summary>
    public static ChangeDigestDto Diff(
        TreeFingerprint before,
        TreeFingerprint after,
        IReadOnlyList<TopLevelJournalEntry> journal,
        int journalTotal,
        IReadOnlyList<string>? renderChanged,
        int settleMs)
        => ChangeDigestBuilder.Diff<Visual>(
            before.Nodes,
            after.Nodes,
            journal.Select(entry => new DigestTopLevelChangeDto(entry.Kind, entry.TypeName, entry.Name)).ToArray(),
            journalTotal,
            renderChanged,
            settleMs,
            before.Truncated || after.Truncated);
}
