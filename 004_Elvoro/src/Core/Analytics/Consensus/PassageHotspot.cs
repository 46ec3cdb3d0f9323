namespace Elvoro.Core.Analytics.Consensus;

/// <summary>
/// A span of passage text that several readers marked, with that agreement weighted by how many
/// readers had reached it.
///
/// A span has <see cref="ReaderCount"/> readers agreeing out of the <see cref="CoveredReaderCount"/> who
/// had <i>got there</i>, so a reader who simply has not arrived is not counted as a reader who disagreed.
/// </summary>
public sealed record PassageHotspot(
    int Start,
    int Length,
    int ReaderCount,
    int CoveredReaderCount,
    int MarkCount,
    int CommentCount,
    int ApproximateReaderCount,
    IReadOnlyList<int> ReactionCodes,
    IReadOnlyList<Guid> MarkIds)
{
    /// <summary>First code point <b>after</b> the span — exclusive, so adjacent hotspots do not overlap.</summary>
    public int End => Start + Length;

    /// <summary>Readers of this span as a share of readers who had reached it — 1.0 is unanimous among those who could agree.</summary>
    public double AgreementShare =>
        CoveredReaderCount != 0 ? ReaderCount / (double)CoveredReaderCount : 0d;

    /// <summary>True where at least one agreeing mark has approximate bounds.</summary>
    public bool HasApproximateReaders => ApproximateReaderCount > 0;
}
