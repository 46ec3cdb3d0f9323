namespace XamlMcp.Protocol;

/// <summary>
/// Shared observe-window defaults and normalization.
/// </summary>
public static class ProtocolObserveRules
{
    /// <summary>The cap below which both sides clamp a requested settle.</summary>
    public const int MaxSettleMs = 5000;

    /// <summary>The default settle window.</summary>
    public const int DefaultSettleMs = 250;

    /// <summary>
    /// The default effective-value snapshot strategy.
    /// </summary>
    public const string DefaultSnapshot = "none";

    /// <summary>
    /// The settle duration a server will run for: disabled options yield 0;
    /// otherwise SettleMs (or DefaultSettleMs when absent) is clamped to
    /// [0, MaxSettleMs].
    /// </summary>
    public static int EffectiveSettleMs(ObserveOptionsDto? options)
    {
        // Explicitly disabled options always mean no settle, whatever SettleMs says.
        if (options is not null && !options.Enabled)
        {
            return 0;
        }

        // Null options fall back to 250 ms. For example, SettleMs 9000 gives 5000 and -10 gives 0.
        return Math.Clamp(options?.SettleMs ?? DefaultSettleMs, 0, MaxSettleMs);
    }
}

/// <summary>
/// Shared digest invariants. Every per-category list in a ChangeDigestDto is
/// capped at MaxEntriesPerCategory.
/// </summary>
public static class ProtocolDigestRules
{
    /// <summary>The per-category cap for every digest list.</summary>
    public const int MaxEntriesPerCategory = 20;

    /// <summary>
    /// The caveat a digest carries about its effective-change list:
    /// correlated by window, not provably causal.
    /// </summary>
    public const string AttributionNote =
        "Changes are correlated by settle window, not proven causality: " +
        "unrelated app activity (timers, async work) inside the window is " +
        "reported too.";

    /// <summary>
    /// Display pair for an effective value change. When both values bound to
    /// the same display text but actually differ, returns windows starting at
    /// the first differing character instead. Values already at or under the
    /// maximum flow through unchanged.
    /// </summary>
    public static (string? Before, string? After) DivergentDisplayPair(
        string? before,
        string? after,
        int maximumLength = ProtocolText.DisplayLength)
    {
        var beforeCandidate = ProtocolText.TruncateDisplay(before, maximumLength);
        var afterCandidate = ProtocolText.TruncateDisplay(after, maximumLength);
        // Windows are needed only when truncation makes two different values look equal. Differing
        // candidates, a null side or truly equal values keep the plain truncation.
        if (!string.Equals(beforeCandidate, afterCandidate, StringComparison.Ordinal) ||
            before is null || after is null ||
            string.Equals(before, after, StringComparison.Ordinal))
        {
            return (beforeCandidate, afterCandidate);
        }

        // For example, two 300-char values that differ first at index 280 both truncate to the
        // same 256-char prefix, so each is shown from index 280 onward instead.
        var firstDifference = FirstDifference(before, after);
        return (
            WindowFrom(before, firstDifference, maximumLength),
            WindowFrom(after, firstDifference, maximumLength));
    }

    private static int FirstDifference(string before, string after)
    {
        // Reaching here means the values differ and both exceed the limit, so they are never equal
        // and the index found is real.
        var shared = Math.Min(before.Length, after.Length);
        for (var index = 0; index < shared; index++)
        {
            if (before[index] != after[index])
            {
                return index;
            }
        }

        // When one string is a prefix of the other, the difference starts at
        // the end of the shorter one.
        return shared;
    }

    private static string WindowFrom(string text, int start, int maximumLength)
    {
        // Step back so the window does not start inside a surrogate pair.
        if (start > 0 && start < text.Length && char.IsLowSurrogate(text[start]))
        {
            // Starting on a low surrogate would cut a pair in half. Moving back one char keeps the
            // pair whole.
            start--;
        }

        var suffix = text[start..];
        // The leading "…" marks the dropped prefix, and TruncateDisplay may add a second one at
        // the end, so the window can run to maximumLength plus 2 chars.
        return "…" + ProtocolText.TruncateDisplay(suffix, maximumLength);
    }
}

/// <summary>
/// Cross-platform value-description rules. SafeText is the approved way to
/// call an application object's ToString: it invokes InvariantCulture
/// IFormattable.ToString when present, otherwise plain ToString, and converts
/// a thrown exception into a stable fallback.
/// </summary>
public static class ProtocolValueRules
{
    /// <summary>The value-text maximum.</summary>
    public const int MaxTextLength = 256;

    /// <summary>
    /// The canonical safe value text: IFormattable (InvariantCulture) when
    /// present else ToString; any exception becomes the stable fallback
    /// "&lt;ExceptionTypeName in ToString()&gt;". Never returns null.
    /// </summary>
    public static string SafeText(object? value)
    {
        // Null input throws rather than yielding text, so callers must handle null values before
        // calling.
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // InvariantCulture keeps numbers and dates formatted the same on every machine, for
            // example 1.5 instead of "1,5".
            return value is System.IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
                : value.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept, so the fallback stays stable regardless of the
            // exception's message.
            return "<" + ex.GetType().Name + " in ToString()>";
        }
    }

    /// <summary>
    /// True for the built-in numeric types.
    /// </summary>
    public static bool IsNumericPrimitive(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return type == typeof(byte) || type == typeof(sbyte) ||
               type == typeof(short) || type == typeof(ushort) ||
               type == typeof(int) || type == typeof(uint) ||
               type == typeof(long) || type == typeof(ulong) ||
               type == typeof(float) || type == typeof(double) ||
               type == typeof(decimal);
    }

    /// <summary>
    /// Constructs a ValueDto from already-safe text: cuts Text to at most
    /// maximumLength characters (without splitting a surrogate pair) and sets
    /// Truncated when it was cut. A Text of at most maximumLength chars is
    /// unmodified and keeps the given truncated flag.
    /// </summary>
    public static ValueDto Bounded(
        ValueKind kind,
        string? text,
        string typeName,
        string summary,
        bool truncated = false,
        int maximumLength = MaxTextLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumLength);
        // A text within the limit keeps the caller's truncated flag, which may already be true if
        // the text was cut earlier.
        if (text is null || text.Length <= maximumLength)
        {
            return new ValueDto(kind, text, typeName, summary, truncated);
        }

        var end = ProtocolText.SafePrefixLength(text, maximumLength);
        // Unlike TruncateDisplay, no ellipsis is appended here; the Truncated flag alone signals
        // the cut.
        return new ValueDto(kind, text[..end], typeName, summary, true);
    }
}
