using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Writer;

/// <summary>
/// What the snapshot comparison view shows: the two titles and one row per line of the
/// side-by-side diff, the current draft on the left column pair and the snapshot on the right.
/// </summary>
internal sealed class SnapshotComparisonPresentation
{
    /// <param name="rows">The line diff with the snapshot as its left side and the current draft as
    /// its right side (<see cref="TextLineDiff.Compare"/>(snapshot, current)).</param>
    public SnapshotComparisonPresentation(string snapshotTitle, string currentTitle, IReadOnlyList<TextLineDiffRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        SnapshotTitle = snapshotTitle;
        CurrentTitle = currentTitle;
        Rows = rows.Select(SnapshotDiffRowPresentation.From).ToList();
    }

    public string SnapshotTitle { get; }

    public string CurrentTitle { get; }

    public IReadOnlyList<SnapshotDiffRowPresentation> Rows { get; }
}

/// <summary>
/// One diff row: each side's line number and its text split into changed and unchanged runs. A
/// changed line pair is compared word by word, so only the words that differ are washed; an added
/// or removed line is washed whole.
/// </summary>
internal sealed class SnapshotDiffRowPresentation
{
    private SnapshotDiffRowPresentation(
        int? currentLineNumber,
        IReadOnlyList<TextChangeRun> currentRuns,
        int? snapshotLineNumber,
        IReadOnlyList<TextChangeRun> snapshotRuns,
        TextLineDiffKind kind)
    {
        CurrentLineNumber = currentLineNumber;
        CurrentRuns = currentRuns;
        SnapshotLineNumber = snapshotLineNumber;
        SnapshotRuns = snapshotRuns;
        Kind = kind;
    }

    public int? CurrentLineNumber { get; }

    public IReadOnlyList<TextChangeRun> CurrentRuns { get; }

    public int? SnapshotLineNumber { get; }

    public IReadOnlyList<TextChangeRun> SnapshotRuns { get; }

    public TextLineDiffKind Kind { get; }

    /// <summary>The current draft's side holds a line that differs from the snapshot.</summary>
    public bool IsCurrentChanged => Kind is TextLineDiffKind.Added or TextLineDiffKind.Changed;

    /// <summary>The snapshot's side holds a line that differs from the current draft.</summary>
    public bool IsSnapshotChanged => Kind is TextLineDiffKind.Removed or TextLineDiffKind.Changed;

    internal static SnapshotDiffRowPresentation From(TextLineDiffRow row)
    {
        // The diff's left side is the snapshot and its right side the current draft.
        IReadOnlyList<TextChangeRun> snapshotRuns;
        IReadOnlyList<TextChangeRun> currentRuns;
        if (row.Kind == TextLineDiffKind.Changed && row.LeftText is not null && row.RightText is not null)
        {
            (snapshotRuns, currentRuns) = TextTokenDiff.Compare(row.LeftText, row.RightText);
        }
        else
        {
            snapshotRuns = Whole(row.LeftText, row.Kind == TextLineDiffKind.Removed);
            currentRuns = Whole(row.RightText, row.Kind == TextLineDiffKind.Added);
        }

        return new SnapshotDiffRowPresentation(row.RightLineNumber, currentRuns, row.LeftLineNumber, snapshotRuns, row.Kind);
    }

    private static IReadOnlyList<TextChangeRun> Whole(string? text, bool changed) =>
        string.IsNullOrEmpty(text) ? [] : [new TextChangeRun(text, changed)];
}
