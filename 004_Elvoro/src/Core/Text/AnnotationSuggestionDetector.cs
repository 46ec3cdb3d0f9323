/*
 * Suggests capitalized words and phrases in text as candidates for annotation, skipping any that
 * overlap a known name or an existing annotation. FindUnknownProperNouns first collects whole-word
 * ranges of tag names and other known names. It then runs the proper-noun regex, passes each match
 * through ResolveCandidate for the sentence-start and stopword rules, and keeps only candidates
 * that overlap none of those ranges. All state is static and read-only, so calls share nothing.
 */
using System.Text.RegularExpressions;


namespace Elvoro.Core.Text;

public readonly record struct AnnotationSuggestionRange(int Start, int Length);

/// <summary>
/// Pure candidate detection for the lightweight unknown-proper-noun annotation suggestion cue.
/// Host UI state, focus, debounce, and command execution live outside this detector.
/// </summary>
public static class AnnotationSuggestionDetector
{
    /// <summary>
    /// Each word starts with an uppercase letter and continues with letters, marks, straight or
    /// curly apostrophes, or hyphens; words join only across spaces or tabs, so a line break ends a
    /// phrase ("Anna Marie" is one match).
    /// </summary>
    private static readonly Regex ProperNounPattern = new(
        @"\p{Lu}[\p{L}\p{M}'’\-]*(?:[ \t]+\p{Lu}[\p{L}\p{M}'’\-]*)*",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Both apostrophe forms are listed because the pattern accepts both, and the comparison is
    /// ordinal, so each spelling must appear exactly.
    /// </summary>
    private static readonly HashSet<string> SingleWordStopwords = new(StringComparer.Ordinal)
    {
        "I've", "I’ve",
        "I'm", "I’m",
        "I'll", "I’ll",
        "I'd", "I’d",
        "The", "A", "An", "But", "And",
    };

    /// <summary>
    /// Detect unknown capitalized proper-noun candidates in <paramref name="text"/>. Ranges that
    /// overlap a whole-word occurrence of a tag name or of one of <paramref name="knownOtherNames"/>
    /// are suppressed, as are ranges overlapping an existing annotation. Single words at a sentence
    /// start or in the stopword list are skipped; a multi-word phrase whose first word is such a word
    /// is reduced to the remaining words when at least two remain.
    /// </summary>
    public static IReadOnlyList<ProperNounAnnotationSuggestion> FindUnknownProperNouns(
        string text,
        IReadOnlyList<AnnotationSuggestionTag> tags,
        IReadOnlyList<ExistingAnnotationRange> existingAnnotations,
        IReadOnlyList<string>? knownOtherNames = null)
    {
        // knownOtherNames alone may be null; it is then treated as empty.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(existingAnnotations);

        var knownNameRanges = FindKnownNameRanges(text, tags.Select(static tag => tag.Name).Concat(knownOtherNames ?? Array.Empty<string>()));
        var result = new List<ProperNounAnnotationSuggestion>();
        foreach (Match match in ProperNounPattern.Matches(text))
        {
            // A lone capital such as "I" or "A" is dropped before any other rule runs.
            if (match.Length < 2)
            {
                continue;
            }

            var candidate = ResolveCandidate(text, match);
            if (candidate is null ||
                knownNameRanges.Any(range => Overlaps(candidate.Value.Start, candidate.Value.Length, range.Start, range.Length)) ||
                existingAnnotations.Any(annotation => Overlaps(candidate.Value.Start, candidate.Value.Length, annotation.Start, annotation.Length)))
            {
                continue;
            }

            result.Add(new ProperNounAnnotationSuggestion(candidate.Value.Phrase, candidate.Value.Start, candidate.Value.Length));
        }

        return result;
    }

    private static (string Phrase, int Start, int Length)? ResolveCandidate(string text, Match match)
    {
        // A match without whitespace is a single word: it is rejected at a sentence start or when
        // it is a stopword.
        if (!match.Value.Any(char.IsWhiteSpace))
        {
            return IsSentenceStart(text, match.Index) || SingleWordStopwords.Contains(match.Value)
                ? null
                : (match.Value, match.Index, match.Length);
        }

        var firstTokenLength = FirstTokenLength(match.Value);
        var firstToken = match.Value[..firstTokenLength];
        if (!IsSentenceStart(text, match.Index) && !SingleWordStopwords.Contains(firstToken))
        {
            return (match.Value, match.Index, match.Length);
        }

        // Drops the first word and the whitespace after it, so "The Red Hill" at a sentence start
        // becomes "Red Hill"; "The Shire" leaves one word and yields null.
        var start = match.Index + firstTokenLength;
        while (start < match.Index + match.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        var phrase = text[start..(match.Index + match.Length)];
        return phrase.Any(char.IsWhiteSpace) ? (phrase, start, phrase.Length) : null;
    }

    private static int FirstTokenLength(string phrase)
    {
        // Only spaces and tabs are checked, the same separators the regex allows between words.
        var separator = phrase.IndexOfAny(new[] { ' ', '\t' });
        return separator < 0 ? phrase.Length : separator;
    }

    private static bool HasWordBoundaries(string text, int start, int end)
    {
        var boundaryBefore = start == 0 || !IsWordCharacter(text[start - 1]);
        var boundaryAfter = end == text.Length || !IsWordCharacter(text[end]);
        return boundaryBefore && boundaryAfter;
    }

    private static bool IsWordCharacter(char character)
    {
        return char.IsLetterOrDigit(character) || character == '_';
    }

    private static IReadOnlyList<AnnotationSuggestionRange> FindKnownNameRanges(string text, IEnumerable<string> names)
    {
        var ranges = new List<AnnotationSuggestionRange>();
        // Hits from every name are added to one list, so ranges may overlap or repeat; callers
        // only test for any overlap.
        foreach (var rawName in names)
        {
            var name = rawName.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            var index = 0;
            // Stops once the rest of the text is shorter than the name; after each hit the search
            // resumes at its end, so overlapping hits of the same name are not found.
            while (index <= text.Length - name.Length)
            {
                var start = text.IndexOf(name, index, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                {
                    break;
                }

                var end = start + name.Length;
                // A hit inside a longer word, such as "Ann" in "Anna", fails the boundary test and
                // suppresses nothing.
                if (HasWordBoundaries(text, start, end))
                {
                    ranges.Add(new AnnotationSuggestionRange(start, name.Length));
                }

                index = end;
            }
        }

        return ranges;
    }

    /// <summary>
    /// Walks back over whitespace: a line break or the start of the text counts as a sentence
    /// start; otherwise the first non-whitespace character decides through
    /// SentenceBoundaryMath.IsBoundaryCharacter.
    /// </summary>
    private static bool IsSentenceStart(string text, int start)
    {
        for (var index = start - 1; index >= 0; index--)
        {
            if (text[index] is '\n' or '\r')
            {
                return true;
            }

            if (!char.IsWhiteSpace(text[index]))
            {
                return SentenceBoundaryMath.IsBoundaryCharacter(text[index]);
            }
        }

        return true;
    }

    /// <summary>
    /// Spans are half-open, so touching spans (end equal to start) do not overlap, and a
    /// zero-length span never overlaps anything.
    /// </summary>
    private static bool Overlaps(int firstStart, int firstLength, int secondStart, int secondLength)
    {
        return firstStart < secondStart + secondLength && secondStart < firstStart + firstLength;
    }
}
