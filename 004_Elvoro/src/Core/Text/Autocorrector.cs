namespace Elvoro.Core.Text;

/// <summary>A proposed replacement of the span starting at <see cref="Start"/> and running
/// <see cref="Length"/> characters. Pure data; the editor decides whether to apply it.</summary>
public readonly record struct AutocorrectEdit(int Start, int Length, string Replacement);

/// <summary>
/// Pure autocorrection rules for the notes editor: misspelling substitution, the lowercase
/// "i" pronoun, and sentence-first capitalization. All detection runs at the end of a word,
/// when the delimiter that terminated it is typed.
/// </summary>
public static class Autocorrector
{
    /// <summary>Characters that terminate a word for autocorrection purposes.</summary>
    public const string DelimiterChars = " \n\r.,;:!?)";

    private const char StraightApostrophe = '\'';
    private const char CurlyApostrophe = '\u2019';

    private static readonly Dictionary<string, string> TypoTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["teh"] = "the",
        ["adn"] = "and",
        ["taht"] = "that",
        ["recieve"] = "receive",
        ["wierd"] = "weird",
        ["seperate"] = "separate",
        ["definately"] = "definitely",
        ["occured"] = "occurred",
        ["untill"] = "until",
        ["wich"] = "which",
        ["becuase"] = "because",
        ["thier"] = "their",
        ["freind"] = "friend",
        ["beleive"] = "believe",
        ["acheive"] = "achieve",
        ["accomodate"] = "accommodate",
        ["arguement"] = "argument",
        ["calender"] = "calendar",
        ["concious"] = "conscious",
        ["embarass"] = "embarrass",
        ["enviroment"] = "environment",
        ["existance"] = "existence",
        ["goverment"] = "government",
        ["gaurd"] = "guard",
        ["greatful"] = "grateful",
        ["happend"] = "happened",
        ["hight"] = "height",
        ["independant"] = "independent",
        ["intrest"] = "interest",
        ["knowlege"] = "knowledge",
        ["maintainance"] = "maintenance",
        ["neccessary"] = "necessary",
        ["noticable"] = "noticeable",
        ["occassion"] = "occasion",
        ["persistant"] = "persistent",
        ["posession"] = "possession",
        ["priviledge"] = "privilege",
        ["publically"] = "publicly",
        ["reccomend"] = "recommend",
        ["relevent"] = "relevant",
        ["succesful"] = "successful",
        ["supercede"] = "supersede",
        ["tommorow"] = "tomorrow",
        ["truely"] = "truly",
        ["writting"] = "writing",
    };

    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr",
        "mrs",
        "ms",
        "dr",
        "st",
        "vs",
        "etc",
        "e.g",
        "i.e",
    };

    /// <summary>
    /// Detect an edit for the word that precedes the delimiter at
    /// <paramref name="delimiterOffset"/>, or null when nothing would change. Offsets and the
    /// returned edit are in UTF-16 code units.
    /// </summary>
    public static AutocorrectEdit? TryDetect(string text, int delimiterOffset)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The offset must point at the delimiter just typed, so it has to lie inside the text.
        if (delimiterOffset < 0 || delimiterOffset >= text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(delimiterOffset));
        }

        if (!DelimiterChars.Contains(text[delimiterOffset]))
        {
            return null;
        }

        var wordEnd = delimiterOffset;
        var wordStart = wordEnd;
        // Scans back from the delimiter; digits and hyphens stop the word, so "x2teh" is read as
        // "teh".
        while (wordStart > 0 && ContinuesWordBackward(text, wordStart - 1))
        {
            wordStart--;
        }

        if (wordStart == wordEnd)
        {
            return null;
        }

        var word = text[wordStart..wordEnd];
        // Order matters: a typo fix wins over the pronoun and capitalisation rules, and only one
        // edit is returned per word.
        if (TryCorrectTypo(word) is { } fixedWord)
        {
            return new AutocorrectEdit(wordStart, word.Length, fixedWord);
        }

        // Only an exact lowercase "i" changes; "I" and "i'm" are left alone by this rule.
        if (word == "i")
        {
            return new AutocorrectEdit(wordStart, 1, "I");
        }

        if (char.IsLower(word[0]) && IsSentenceStart(text, wordStart))
        {
            // Only the first character is replaced, so the edit length is 1 and the rest of the
            // word is untouched.
            return new AutocorrectEdit(wordStart, 1, char.ToUpperInvariant(word[0]).ToString());
        }

        return null;
    }

    // A word's characters are letters, plus straight or curly apostrophes that sit between two
    // letters ("can't").
    private static bool ContinuesWordBackward(string text, int index)
    {
        return text[index] switch
        {
            var c when char.IsLetter(c) => true,
            StraightApostrophe or CurlyApostrophe => index > 0 &&
                char.IsLetter(text[index - 1]) &&
                index + 1 < text.Length && char.IsLetter(text[index + 1]),
            _ => false,
        };
    }

    private static string? TryCorrectTypo(string word)
    {
        return TypoTable.TryGetValue(word, out var correction) ? ApplyCasing(word, correction) : null;
    }

    private static string ApplyCasing(string original, string correction)
    {
        // A single capital letter counts as capitalised, not all caps, so "Teh" and "T" keep only
        // the first letter upper.
        if (original.Length > 1 && original.All(char.IsUpper))
        {
            return correction.ToUpperInvariant();
        }

        return char.IsUpper(original[0])
            ? char.ToUpperInvariant(correction[0]) + correction[1..]
            : correction;
    }

    // A word starts a sentence at the start of the note, after a newline (with only inline spaces
    // between), or after inline spaces that follow '.', '!' or '?'. A boundary preceded by a known
    // abbreviation ("Dr.", "etc.") is not a sentence end.
    private static bool IsSentenceStart(string text, int wordStart)
    {
        var index = wordStart - 1;
        var sawSpace = false;
        // The or-pattern binds inside the "is" test, so the loop runs while the character is a
        // space or a tab.
        while (index >= 0 && text[index] is ' ' or '\t')
        {
            index--;
            sawSpace = true;
        }

        if (index < 0)
        {
            return true;
        }

        // A newline counts even with no space between it and the word; '\r' alone does not.
        if (text[index] is '\n')
        {
            return true;
        }

        // Punctuation directly against the word, as in "e.g.word", does not start a sentence.
        if (!sawSpace)
        {
            return false;
        }

        return text[index] is '!' or '.' or '?' && !IsPrecededByAbbreviation(text, index);
    }

    private static bool IsPrecededByAbbreviation(string text, int periodIndex)
    {
        var start = periodIndex - 1;
        // Periods are absorbed so dotted forms like "e.g" and "i.e" are read as one word before
        // the final period.
        while (start >= 0 && (char.IsLetter(text[start]) || text[start] == '.'))
        {
            start--;
        }

        var word = text[(start + 1)..periodIndex];
        return word.Length > 0 && Abbreviations.Contains(word);
    }
}
