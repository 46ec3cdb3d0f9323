namespace Elvoro.VisualCore.Text;

/// <summary>
/// Splits rich text into the addressed paragraphs the visual editor draws one at a time.
/// No UI dependency.
/// </summary>
public static class ParagraphLayoutMath
{
    /// <summary>
    /// One addressed paragraph: its own text and the inline-kind runs that fall inside it, rebased to the
    /// paragraph start.
    /// </summary>
    public readonly record struct Paragraph(
        string Text,
        IReadOnlyList<FormatRun> Runs,
        FormatKind? Kind,
        FormatKind? ListKind,
        int IndentLevel,
        FormatKind? Alignment,
        int Number)
    {
        /// <summary>
        /// Record equality would compare Runs by reference; comparing element by element lets
        /// paragraphs built from equal input compare equal.
        /// </summary>
        public bool Equals(Paragraph other) =>
            Text == other.Text
            && Kind == other.Kind
            && ListKind == other.ListKind
            && IndentLevel == other.IndentLevel
            && Alignment == other.Alignment
            && Number == other.Number
            && Runs.SequenceEqual(other.Runs);

        /// <summary>
        /// Hashes the runs element by element to stay consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = default(HashCode);
            hash.Add(Text);
            hash.Add(Kind);
            hash.Add(ListKind);
            hash.Add(IndentLevel);
            hash.Add(Alignment);
            hash.Add(Number);
            foreach (var run in Runs)
            {
                hash.Add(run);
            }

            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// Returns one Paragraph per range from ParagraphRangeMath, in order; numbers are computed
    /// across the whole text, so a list running over several paragraphs counts on.
    /// </summary>
    public static IReadOnlyList<Paragraph> Compute(string text, IReadOnlyList<FormatRun> runs)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(runs);

        var ranges = ParagraphRangeMath.Enumerate(text, 0, text.Length);
        var kinds = ranges.Select(range => ParagraphAxes.Structural(runs, range)).ToList();
        var lists = ranges.Select(range => ParagraphAxes.List(runs, range)).ToList();
        var alignments = ranges.Select(range => ParagraphAxes.Alignment(runs, range)).ToList();
        var numbers = ListNumbering.Compute(lists.Select(item => new ParagraphListInfo(item.Item1, item.Item2)).ToList());
        // Only inline runs are kept per paragraph; structural, list and alignment kinds are
        // carried in their own fields.
        var inlineRuns = runs.Where(run => FormatKinds.IsInline(run.Kind)).ToList();

        var result = new List<Paragraph>(ranges.Count);
        for (int i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            var (listKind, indentLevel) = lists[i];
            result.Add(new Paragraph(
                text.Substring(range.Start, range.Length),
                FormatRunRangeMath.ClipAndRebase(inlineRuns, range.Start, range.End),
                kinds[i],
                listKind,
                indentLevel,
                alignments[i],
                numbers[i]));
        }

        return result;
    }

    /// <summary>True while a paragraph's first line may carry the document indent; true only with no kind, no list and no alignment other than justify.</summary>
    public static bool IsFirstLineIndentEligible(FormatKind? structuralKind, FormatKind? listKind, FormatKind? alignment) =>
        structuralKind is null && listKind is null && (alignment is null || alignment is FormatKind.AlignJustify);
}
