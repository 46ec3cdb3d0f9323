namespace Elvoro.Core.Text;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Pure smart-typography detection: straight double/single quotes become curly quotes, a double
/// hyphen becomes an em dash and three dots become an ellipsis.
/// </summary>
/// <remarks>
/// The opening-vs-closing decision uses the character before the typed quote: start of line or
/// whitespace or an opening bracket/dash before it opens, any other preceding character closes.
/// </remarks>
public static class SmartTypography
{
    private const char DoubleQuoteTrigger = '\u0022';
    private const char SingleQuoteTrigger = '\u0027';
    private const char HyphenTrigger = '-';
    private const char PeriodTrigger = '.';

    /// <summary>Characters that can trigger <see cref="TryDetect"/>.</summary>
    public const string TriggerChars = "\"'-.";

    private const string OpeningDoubleQuote = "“";
    private const string ClosingDoubleQuote = "”";
    private const string OpeningSingleQuote = "‘";
    private const string ClosingSingleQuoteOrApostrophe = "’";
    private const string EmDash = "—";
    private const string Ellipsis = "…";
    private const string OpeningLookBehindChars = "([{—–";
    private const int QuoteReplaceLength = 1;
    private const int DashPairLength = 2;
    private const int EllipsisTripletLength = 3;

    /// <summary>
    /// Decides whether <paramref name="typedChar"/> completed a smart-typography replacement:
    /// <paramref name="lineTextUpToCaret"/> is the line text up to the caret, including the
    /// just-typed char; a non-null result tells the host how many chars before the caret to replace.
    /// </summary>
    public static SmartTypographyEdit? TryDetect(string lineTextUpToCaret, char typedChar)
    {
        ArgumentNullException.ThrowIfNull(lineTextUpToCaret);

        return typedChar switch
        {
            DoubleQuoteTrigger => DetectQuote(lineTextUpToCaret, OpeningDoubleQuote, ClosingDoubleQuote),
            SingleQuoteTrigger => DetectQuote(lineTextUpToCaret, OpeningSingleQuote, ClosingSingleQuoteOrApostrophe),
            HyphenTrigger => DetectEmDash(lineTextUpToCaret),
            PeriodTrigger => DetectEllipsis(lineTextUpToCaret),
            _ => null,
        };
    }

    private static SmartTypographyEdit DetectQuote(string lineTextUpToCaret, string opening, string closing) =>
        new(QuoteReplaceLength, QuoteReplaceLength, IsOpeningContext(lineTextUpToCaret) ? opening : closing);

    /// <summary>
    /// Opening vs closing from the character BEFORE the just-inserted quote char: a start-of-line
    /// quote or one following whitespace or an opening bracket/dash chooses the opening curly,
    /// anything else the closing curly/apostrophe.
    /// </summary>
    private static bool IsOpeningContext(string lineTextUpToCaret)
    {
        // A quote typed at line start (only itself in the string) always opens.
        if (lineTextUpToCaret.Length <= 1)
        {
            return true;
        }

        // Index ^2 skips the just-typed quote itself, which is ^1.
        var previous = lineTextUpToCaret[^2];
        return char.IsWhiteSpace(previous) || OpeningLookBehindChars.Contains(previous);
    }

    /// <summary>
    /// A just-typed '-' completes an em dash when the last two chars are both '-'; a third hyphen
    /// before them ("---") is left alone.
    /// </summary>
    private static SmartTypographyEdit? DetectEmDash(string lineTextUpToCaret)
    {
        if (lineTextUpToCaret.Length < 2)
        {
            return null;
        }

        if (lineTextUpToCaret[^1] != HyphenTrigger || lineTextUpToCaret[^2] != HyphenTrigger)
        {
            return null;
        }

        // A third hyphen blocks the dash, so "---" stays literal rather than becoming a dash after
        // a hyphen.
        if (lineTextUpToCaret.Length > 2 && lineTextUpToCaret[^3] == HyphenTrigger)
        {
            return null;
        }

        return new(DashPairLength, DashPairLength, EmDash);
    }

    /// <summary>
    /// Three ASCII dots in a row become one ellipsis: fires when the just-typed '.' completes a run
    /// of exactly three dots; a fourth+ dot gets no replacement.
    /// </summary>
    private static SmartTypographyEdit? DetectEllipsis(string lineTextUpToCaret)
    {
        if (lineTextUpToCaret.Length < 3)
        {
            return null;
        }

        for (var offset = 1; offset <= EllipsisTripletLength; offset++)
        {
            if (lineTextUpToCaret[^offset] != PeriodTrigger)
            {
                return null;
            }
        }

        // A fourth dot in a row gives no edit, so "...." is not turned into an ellipsis plus a
        // dot.
        if (lineTextUpToCaret.Length > EllipsisTripletLength && lineTextUpToCaret[^(EllipsisTripletLength + 1)] == PeriodTrigger)
        {
            return null;
        }

        // Start offset and length are both 3: the three dots ending at the caret are replaced by
        // one "…".
        return new(EllipsisTripletLength, EllipsisTripletLength, Ellipsis);
    }
}

/// <summary>
/// What <see cref="SmartTypography.TryDetect"/> says to do about the just-typed character: how many
/// chars immediately before the caret the host should replace and what they should be replaced with.
/// </summary>
public readonly record struct SmartTypographyEdit(int ReplaceStartOffsetFromCaret, int ReplaceLength, string Replacement)
{
    /// <summary>How many chars before the caret the replacement starts (1 for curly quotes, 2 for an em dash, 3 for an ellipsis).</summary>
    public int ReplaceStartOffsetFromCaret { get; init; } = ReplaceStartOffsetFromCaret;

    public int ReplaceLength { get; init; } = ReplaceLength;

    public string Replacement { get; init; } = Replacement;
}
