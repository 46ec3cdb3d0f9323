namespace Elvoro.VisualCore.Analytics.Coverage;

/// <summary>
/// The single authority for turning a leveled ReviewFinding into a stable, depth-independent review key.
/// Identity is (anchored Tag, problem kind); the display level is never part of it.
/// </summary>
public static class CoverageIssueKey
{
    /// <summary>The prefix of the key of a whole review type.</summary>
    public const string ReviewTypePrefix = "review-type:";

    /// <summary>
    /// Builds the prefixed review key. A Tag-anchored finding keys on (Tag, kind); an anchor
    /// without a resolvable Tag keys on (kind, content) so a whole-project finding stays explainable.
    /// </summary>
    public static string Review(Guid tagId, string kind, string message)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(message);

        // A Guid.Empty tag means no resolvable anchor, so the key falls back to kind plus a hash
        // of the message; the double colon keeps it apart from tag-keyed forms.
        return tagId == Guid.Empty
            ? "review::" + kind + ":" + StableHash(message)
            : $"review:{tagId:N}:{kind}";
    }

    /// <summary>The single key of a whole review type that explicitly owns no concrete first target.</summary>
    public static string ReviewType(string kind)
    {
        ArgumentNullException.ThrowIfNull(kind);
        return ReviewTypePrefix + kind;
    }

    /// <summary>
    /// FNV-1a over UTF-16 chars gives the same value across runs, unlike string.GetHashCode, which
    /// is randomized per process.
    /// </summary>
    private static string StableHash(string text)
    {
        const ulong offset = 1469598103934665603;
        const ulong prime = 1099511628211;

        ulong hash = offset;
        foreach (char character in text)
        {
            // Each char is XORed in before multiplying, and ulong arithmetic wraps on overflow
            // instead of throwing.
            hash ^= character;
            hash *= prime;
        }

        // The hash is always 16 lowercase hex digits, zero-padded.
        return hash.ToString("x16");
    }
}
