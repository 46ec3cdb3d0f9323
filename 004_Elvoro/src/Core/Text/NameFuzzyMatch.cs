namespace Elvoro.Core.Text;

// Fuzzy name-matching score for autocomplete. A candidate scores lower (= better) when the typed fragment lines up
// with its start, so the best match sorts to the top.
public static class NameFuzzyMatch
{
    // Score a candidate name against the fragment: 0 when the name starts with the fragment, 1 when the fragment is
    // a prefix of one of the name's words, 2 when it appears anywhere, or null when it does not match at all.
    public static int? Score(string candidate, string fragment)
    {
        // Whitespace-only candidates never match, but a whitespace fragment is allowed and can
        // match inner spaces.
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrEmpty(fragment)) return null;
        if (candidate.StartsWith(fragment, StringComparison.OrdinalIgnoreCase)) return 0;
        if (IsWordPrefix(candidate, fragment)) return 1;
        if (candidate.Contains(fragment, StringComparison.OrdinalIgnoreCase)) return 2;
        return null;
    }

    private static bool IsWordPrefix(string candidate, string fragment)
    {
        // Starting at 1 skips the name start, which the StartsWith check in Score already handles.
        for (int index = 1; index < candidate.Length; index++)
        {
            // A word begins after any non-letter, non-digit character, so in "Mary-Jane" both
            // "Mary" and "Jane" are word starts.
            if (!char.IsLetterOrDigit(candidate[index - 1]) &&
                candidate.AsSpan(index).StartsWith(fragment, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
