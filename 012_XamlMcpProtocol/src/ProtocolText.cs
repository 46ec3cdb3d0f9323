namespace XamlMcp.Protocol;

/// <summary>
/// One shared wire-text rule for bounded display strings.
/// </summary>
public static class ProtocolText
{
    /// <summary>The wire display maximum.</summary>
    public const int DisplayLength = 256;

    /// <summary>
    /// Bounds text at maximumLength characters, appending the
    /// single-character ellipsis "…" when (and only when) text was cut. The
    /// unmodified text is returned when text.Length <= maximumLength.
    /// </summary>
    public static string? TruncateDisplay(string? text, int maximumLength = DisplayLength)
    {
        // A negative limit throws instead of being treated as zero; a limit of 0 turns any
        // non-empty text into just "…".
        ArgumentOutOfRangeException.ThrowIfNegative(maximumLength);
        if (text is null || text.Length <= maximumLength)
        {
            return text;
        }

        // The result can be one character longer than maximumLength because of the ellipsis. For
        // example, 300 chars at the default limit of 256 give 256 chars plus "…", which is 257.
        var end = SafePrefixLength(text, maximumLength);
        return string.Concat(text.AsSpan(0, end), "…");
    }

    /// <summary>
    /// A prefix length of at most <paramref name="maximumLength"/> that does
    /// not split a UTF-16 surrogate pair.
    /// </summary>
    internal static int SafePrefixLength(string text, int maximumLength)
    {
        var end = Math.Min(text.Length, maximumLength);
        // Drops a trailing high surrogate so its low half is not orphaned. If index 255 holds a
        // high surrogate, a limit of 256 yields 255 chars.
        if (end > 0 && char.IsHighSurrogate(text[end - 1]))
        {
            end--;
        }
        return end;
    }
}
