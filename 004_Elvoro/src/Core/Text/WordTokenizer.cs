using System.Collections;

namespace Elvoro.Core.Text;

/// <summary>
/// Start is an index into the scanned line, and Length is the number of characters.
/// </summary>
public readonly record struct WordRange(int Start, int Length);

/// <summary>
/// Scans a line of code and yields the source range of every word worth
/// displaying as a usage label. The tokenizer itself stays language-agnostic.
/// </summary>
public static class WordTokenizer
{
    public const int MinimumWordLength = 2; // single letters are too noisy to display.

    private const char StraightApostrophe = '\'';
    private const char CurlyApostrophe = '\u2019';

    /// <summary>
    /// A word may contain an apostrophe that is followed by a letter or digit, so
    /// contractions and possessives such as it's, don't and O'Brien tokenize as one
    /// whole word each. A trailing apostrophe is dropped: `dogs'` still tokenizes as `dogs`.
    /// </summary>
    public static IEnumerable<WordRange> Tokenize(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        var index = 0;
        while (index < line.Length)
        {
            if (!char.IsLetterOrDigit(line[index]))
            {
                index++;
                continue;
            }

            var start = index;
            var hasDigit = false;
            var hasLetter = false;
            var isAllUppercase = true;
            // An apostrophe only continues a word when a letter or digit follows it. This is why a
            // trailing apostrophe ends the word before it.
            while (index < line.Length && IsWordCharacterAt(line, index))
            {
                var character = line[index];
                if (char.IsDigit(character)) hasDigit = true;
                if (char.IsLetter(character))
                {
                    hasLetter = true;
                    // Digits and apostrophes do not clear this flag, so only the letters decide
                    // it. For example, "I'M" counts as all uppercase and is skipped.
                    if (!char.IsUpper(character)) isAllUppercase = false;
                }
                index++;
            }

            var length = index - start;
            // A digit-bearing word carries no search value: numbers are not terms worth
            // hunting for on their own. All-uppercase words are skipped as well.
            if (length >= MinimumWordLength && !hasDigit
                && !(hasLetter && isAllUppercase)) yield return new WordRange(start, length);
        }
    }

    /// <summary>
    /// Curly apostrophes become straight ones, so "don’t" and "don't" look up as the same word.
    /// </summary>
    public static string NormalizeForLookup(string word) => word.Replace(CurlyApostrophe, StraightApostrophe);

    private static bool IsWordCharacterAt(string line, int index)
    {
        var character = line[index];
        if (char.IsLetterOrDigit(character)) return true;
        return character is StraightApostrophe or CurlyApostrophe
               && index + 1 < line.Length && char.IsLetterOrDigit(line[index + 1]);
    }
}
