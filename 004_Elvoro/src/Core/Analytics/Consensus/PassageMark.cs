namespace Elvoro.Core.Analytics.Consensus;

/// <summary>
/// One reader's mark over read text, narrowed to what the consensus analysis needs.
/// </summary>
public readonly record struct PassageMark(
    Guid MarkId,
    string ReaderKey,
    int Start,
    int Length,
    int? ReactionCode,
    bool HasComment,
    bool IsApproximate)
{
    /// <summary>First code point <b>after</b> the mark — exclusive, so marks that merely touch do not overlap.</summary>
    public int End => Start + Length;
}
