/*
 * Produces a within-line diff for both sides. Each text is split into maximal runs of word,
 * whitespace or punctuation characters, and LcsMatcher.FindMatches pairs tokens. Each side is then
 * rebuilt as runs that merge neighbouring tokens sharing the same changed flag. Joining one side's
 * runs in order gives back that side's text exactly.
 */
namespace Elvoro.Core.Text;

public sealed record TextChangeRun(string Text, bool IsChanged);

public static class TextTokenDiff
{
    public static (IReadOnlyList<TextChangeRun> Left, IReadOnlyList<TextChangeRun> Right) Compare(
        string leftText,
        string rightText)
    {
        // A null argument throws here, while an empty string produces no tokens and an empty run
        // list.
        ArgumentNullException.ThrowIfNull(leftText);
        ArgumentNullException.ThrowIfNull(rightText);

        var left = Tokenize(leftText);
        var right = Tokenize(rightText);
        var matches = new List<(int LeftIndex, int RightIndex)>();
        LcsMatcher.FindMatches(left, 0, left.Count, right, 0, right.Count, matches);

        return (BuildRuns(left, matches.Select(match => match.LeftIndex)),
            BuildRuns(right, matches.Select(match => match.RightIndex)));
    }

    private static IReadOnlyList<TextChangeRun> BuildRuns(
        IReadOnlyList<string> tokens,
        IEnumerable<int> retainedIndices)
    {
        // A hash set makes the per-token "was it matched" check independent of how many matches
        // there are.
        var retained = retainedIndices.ToHashSet();
        var runs = new List<TextChangeRun>();
        for (var index = 0; index < tokens.Count; index++)
        {
            var changed = !retained.Contains(index);
            // Neighbouring tokens with the same flag merge; for example, if indices 0 and 1 of
            // [foo, " ", bar] are retained, the runs are ("foo ", false) and ("bar", true).
            if (runs.Count > 0 && runs[^1].IsChanged == changed)
            {
                runs[^1] = runs[^1] with { Text = runs[^1].Text + tokens[index] };
            }
            else
            {
                runs.Add(new TextChangeRun(tokens[index], changed));
            }
        }

        return runs;
    }

    private static IReadOnlyList<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        // The index advances to the end of each token, so every character belongs to exactly one
        // token; "a_b, c" gives "a_b", ",", " ", "c".
        for (var index = 0; index < text.Length;)
        {
            var kind = TokenKindOf(text[index]);
            var end = index + 1;
            while (end < text.Length && TokenKindOf(text[end]) == kind)
            {
                end++;
            }
            tokens.Add(text[index..end]);
            index = end;
        }
        return tokens;
    }

    private static TokenKind TokenKindOf(char character)
    {
        if (char.IsWhiteSpace(character)) return TokenKind.Whitespace;
        // The underscore counts as a word character so that snake_case identifiers stay one token.
        if (char.IsLetterOrDigit(character) || character == '_') return TokenKind.Word;
        return TokenKind.Punctuation;
    }

    private enum TokenKind
    {
        Word,
        Whitespace,
        Punctuation
    }
}
