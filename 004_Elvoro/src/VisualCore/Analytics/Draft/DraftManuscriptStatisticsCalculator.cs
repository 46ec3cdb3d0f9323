/*
 * Computes manuscript-wide prose figures by resolving the ordered scene ids against the dataset,
 * analysing each scene's text once, summing the per-scene counts and deriving averages, reading
 * grade, reading time and page estimate from those sums. The per-scene word counts collected in
 * that pass are then handed to BuildLevelStatistics, which totals each folder's measured
 * descendant scenes and averages them per depth. The private helpers do the text counting:
 * paragraphs by runs of non-blank lines, sentences by a regex split, and syllables by vowel groups
 * with a silent-e rule.
 */
namespace Elvoro.VisualCore.Analytics.Draft;

using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Text;

/// <summary>
/// Computes <see cref="DraftManuscriptStatistics"/> from already-composed manuscript prose plus the folder facts a Draft-mode
/// gather captured, using <see cref="WordCounter"/> for word counts.
/// </summary>
public static partial class DraftManuscriptStatisticsCalculator
{
    /// <summary>
    /// The reading speed, in words per minute, the reading time estimate uses.
    /// </summary>
    public const int WordsPerMinute = 230;

    /// <summary>
    /// The word count that counts as one printed manuscript page when estimating page counts.
    /// </summary>
    public const int WordsPerManuscriptPage = 250;

    /// <summary>
    /// The grade level reported when there is not enough text to compute a meaningful Flesch-Kincaid result.
    /// </summary>
    public const double NoReadingLevelGrade = 0;

    /// <summary>
    /// Weights of the Flesch-Kincaid grade formula: 0.39 × words per sentence + 11.8 × syllables
    /// per word − 15.59.
    /// </summary>
    private const double FleschKincaidWordsPerSentenceWeight = 0.39;
    private const double FleschKincaidSyllablesPerWordWeight = 11.8;
    private const double FleschKincaidConstant = 15.59;
    private const string VowelLetters = "aeiouy";
    private const int MinimumSyllablesPerWord = 1;

    /// <summary>
    /// Computes the manuscript-wide prose metrics for one pass over the dataset's composed scene prose, tied back to the
    /// folder-based manuscript structure (<paramref name="folders"/>) the same gather captured alongside
    /// <paramref name="orderedSceneIds"/>.
    /// </summary>
    /// <param name="dataset">The analytics dataset that knows each scene's composed manuscript prose.</param>
    /// <param name="orderedSceneIds">The ordered prose scenes the Draft-mode gather selected, in manuscript order.</param>
    /// <param name="folders">The folder facts the Draft-mode gather captured, in any order.</param>
    public static DraftManuscriptStatistics Calculate(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds, IReadOnlyList<DraftFolderFacts> folders)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);
        ArgumentNullException.ThrowIfNull(folders);

        // Ids the dataset doesn't know are dropped here, so they add nothing to any total and are
        // not counted in the per-scene average; duplicate ids are kept and counted each time.
        AnalyticsSceneFacts[] scenes = orderedSceneIds
            .Where(sceneId => dataset.SceneById.ContainsKey(sceneId))
            .Select(sceneId => dataset.SceneById[sceneId])
            .ToArray();

        var wordCountBySceneId = new Dictionary<Guid, int>(scenes.Length);

        int totalWords = 0;
        int totalCharacters = 0;
        int totalCharactersNoSpaces = 0;
        int totalParagraphs = 0;
        int totalSentences = 0;
        int totalSyllables = 0;
        SceneWordCount? longestScene = null;
        SceneWordCount? shortestScene = null;

        foreach (AnalyticsSceneFacts scene in scenes)
        {
            ProseStatistics stats = Analyze(scene.ManuscriptText);
            // Indexer assignment rather than Add means a repeated scene id overwrites its entry
            // with the same count instead of throwing.
            wordCountBySceneId[scene.SceneId] = stats.Words;

            totalWords += stats.Words;
            totalCharacters += stats.Characters;
            totalCharactersNoSpaces += stats.CharactersNoSpaces;
            totalParagraphs += stats.Paragraphs;
            totalSentences += stats.Sentences;
            totalSyllables += stats.Syllables;

            // Zero-word scenes still count toward the totals and the per-scene average but can
            // never be longest or shortest.
            if (stats.Words > 0)
            {
                var sceneWordCount = new SceneWordCount(scene.SceneId, scene.Title, stats.Words, scene.IsDraftSourced);
                // Strict comparisons keep the earliest scene in manuscript order on ties: for
                // counts 300, 500, 500 and 120, longest is the first 500-word scene and shortest
                // the 120-word one.
                if (longestScene == null || stats.Words > longestScene.WordCount)
                {
                    longestScene = sceneWordCount;
                }

                if (shortestScene == null || stats.Words < shortestScene.WordCount)
                {
                    shortestScene = sceneWordCount;
                }
            }
        }

        // Each average falls back to zero instead of dividing by zero.
        double avgWordsPerParagraph = totalParagraphs == 0 ? 0 : (double)totalWords / totalParagraphs;
        double avgWordsPerSentence = totalSentences == 0 ? 0 : (double)totalWords / totalSentences;
        double avgWordsPerScene = scenes.Length == 0 ? 0 : (double)totalWords / scenes.Length;
        double readingLevel = FleschKincaidGrade(totalWords, totalSentences, totalSyllables);
        // For example, 4,600 words gives 4,600 / 230 = 20 minutes.
        double estimatedReadingMinutes = totalWords / (double)WordsPerMinute;
        // Math.Round rounds midpoints to even: 375 words is 1.5 pages and becomes 2, while 625
        // words is 2.5 and also becomes 2.
        int estimatedPageCount = (int)Math.Round(totalWords / (double)WordsPerManuscriptPage);

        ImmutableArray<DraftFolderLevelStatistic> levelStatistics = BuildLevelStatistics(folders, wordCountBySceneId);

        return new DraftManuscriptStatistics(
            TotalWords: totalWords,
            TotalCharacters: totalCharacters,
            TotalCharactersNoSpaces: totalCharactersNoSpaces,
            TotalParagraphs: totalParagraphs,
            TotalSentences: totalSentences,
            AvgWordsPerParagraph: avgWordsPerParagraph,
            AvgWordsPerSentence: avgWordsPerSentence,
            AvgWordsPerScene: avgWordsPerScene,
            LongestScene: longestScene,
            ShortestScene: shortestScene,
            LevelStatistics: levelStatistics,
            TotalSyllables: totalSyllables,
            ReadingLevelGrade: readingLevel,
            EstimatedReadingMinutes: estimatedReadingMinutes,
            EstimatedPageCount: estimatedPageCount);
    }

    /// <summary>
    /// A folder's words are the sum over its descendant scenes that were measured, so a scene is
    /// counted once at every depth that contains it. Folders with no measured descendant are left
    /// out so they don't pull their depth's average down, but a folder whose measured scenes all
    /// have zero words is kept.
    /// </summary>
    private static ImmutableArray<DraftFolderLevelStatistic> BuildLevelStatistics(
        IReadOnlyList<DraftFolderFacts> folders,
        IReadOnlyDictionary<Guid, int> wordCountBySceneId)
    {
        var folderTotals = new List<(int Depth, string Name, int WordCount)>();
        foreach (DraftFolderFacts folder in folders)
        {
            int totalWords = 0;
            bool hasMeasuredScene = false;

            foreach (Guid sceneId in folder.DescendantSceneIds)
            {
                if (wordCountBySceneId.TryGetValue(sceneId, out int wordCount))
                {
                    hasMeasuredScene = true;
                    totalWords += wordCount;
                }
            }

            if (hasMeasuredScene)
            {
                folderTotals.Add((folder.Depth, folder.Name, totalWords));
            }
        }

        var builder = ImmutableArray.CreateBuilder<DraftFolderLevelStatistic>();
        // Grouping by depth and sorting the keys gives shallowest-first output whatever order the
        // folders arrive in; two depth-1 folders with 1,000 and 3,000 words yield an average of
        // 2,000 over 2 nodes.
        foreach (var depthGroup in folderTotals.GroupBy(folder => folder.Depth).OrderBy(group => group.Key))
        {
            (int Depth, string Name, int WordCount)[] nodesAtDepth = depthGroup.ToArray();
            builder.Add(new DraftFolderLevelStatistic(
                depthGroup.Key,
                DeriveLevelName(nodesAtDepth.Select(folder => folder.Name), depthGroup.Key),
                nodesAtDepth.Average(folder => folder.WordCount),
                nodesAtDepth.Length));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Names a depth after the base its folder names share once trailing digits and whitespace are
    /// stripped, compared case-insensitively and keeping the first folder's casing: "Chapter 1" and
    /// "chapter 12" give "Chapter", while "Chapter 1" and "Part 2" fall back.
    /// </summary>
    private static string DeriveLevelName(IEnumerable<string> namesAtDepth, int depth)
    {
        string? sharedBase = null;

        foreach (string name in namesAtDepth)
        {
            // A name made only of digits or spaces leaves an empty base, which forces the fallback
            // for the whole depth.
            string baseName = TrailingDigitsPattern().Match(name).Groups[1].Value.Trim();
            if (baseName.Length == 0)
            {
                return FallbackLevelName(depth);
            }

            if (sharedBase == null)
            {
                sharedBase = baseName;
            }
            else if (!string.Equals(sharedBase, baseName, StringComparison.OrdinalIgnoreCase))
            {
                return FallbackLevelName(depth);
            }
        }

        // Null here only when no names were supplied.
        return sharedBase ?? FallbackLevelName(depth);
    }

    private static string FallbackLevelName(int depth)
    {
        // Depths are shown one-based, so depth 0 becomes "Level 1".
        return $"Level {depth + 1}";
    }

    private static double FleschKincaidGrade(int totalWords, int totalSentences, int totalSyllables)
    {
        if (totalWords <= 0 || totalSentences <= 0)
        {
            return NoReadingLevelGrade;
        }

        // For example, 100 words, 5 sentences and 150 syllables give 0.39 × 20 + 11.8 × 1.5 −
        // 15.59 = 9.91.
        double grade = FleschKincaidWordsPerSentenceWeight * ((double)totalWords / totalSentences)
            + FleschKincaidSyllablesPerWordWeight * ((double)totalSyllables / totalWords)
            - FleschKincaidConstant;

        return double.IsFinite(grade) ? grade : NoReadingLevelGrade;
    }

    /// <summary>
    /// Words come from WordCounter while syllables use a plain whitespace split, so the two notions
    /// of a word can disagree.
    /// </summary>
    private static ProseStatistics Analyze(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null or empty text yields all-zero statistics, adding nothing to the totals.
            return default;
        }

        return new ProseStatistics(
            Words: WordCounter.Count(text),
            Characters: text.Length,
            CharactersNoSpaces: text.Count(character => !char.IsWhiteSpace(character)),
            Paragraphs: CountParagraphs(text),
            Sentences: SentenceBoundary().Split(text).Count(chunk => !string.IsNullOrWhiteSpace(chunk)),
            Syllables: CountSyllables(text));
    }

    /// <summary>
    /// Line endings are normalised first so \r\n and \r behave like \n; whitespace-only lines end a
    /// paragraph, so "A\nB\n\n\nC" counts 2.
    /// </summary>
    private static int CountParagraphs(string text)
    {
        int paragraphCount = 0;
        bool inParagraph = false;

        foreach (string line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                inParagraph = false;
                continue;
            }

            if (!inParagraph)
            {
                paragraphCount++;
                inParagraph = true;
            }
        }

        return paragraphCount;
    }

    private static int CountSyllables(string text)
    {
        int total = 0;
        // A null separator array splits on any whitespace character.
        foreach (string word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            total += CountWordSyllables(word);
        }

        return total;
    }

    /// <summary>
    /// Only letters are considered; a word with no letters, such as "42", still counts as one
    /// syllable.
    /// </summary>
    private static int CountWordSyllables(string word)
    {
        int letterCount = 0;
        int syllables = 0;
        bool inVowelGroup = false;
        char previousLetter = '\0';
        char letterBeforePrevious = '\0';

        foreach (char character in word)
        {
            if (!char.IsLetter(character))
            {
                continue;
            }

            char lowered = char.ToLowerInvariant(character);
            bool isVowel = VowelLetters.Contains(lowered);

            // Each run of consecutive vowels adds one syllable, so "read" counts 1 and "idea"
            // counts 2.
            if (isVowel && !inVowelGroup)
            {
                syllables++;
            }

            inVowelGroup = isVowel;
            letterBeforePrevious = previousLetter;
            previousLetter = lowered;
            letterCount++;
        }

        if (letterCount == 0)
        {
            return MinimumSyllablesPerWord;
        }

        // A final 'e' after a consonant is treated as silent only when more than one group was
        // found: "make" drops from 2 to 1, while "the" stays at 1 and "tree" keeps its 'ee' group.
        if (letterCount > 1 && previousLetter == 'e' && !VowelLetters.Contains(letterBeforePrevious) && syllables > MinimumSyllablesPerWord)
        {
            syllables--;
        }

        return Math.Max(syllables, MinimumSyllablesPerWord);
    }

    /// <summary>
    /// All defaults are zero so that default(ProseStatistics) is the empty-text result.
    /// </summary>
    private readonly record struct ProseStatistics(
        int Words = 0,
        int Characters = 0,
        int CharactersNoSpaces = 0,
        int Paragraphs = 0,
        int Sentences = 0,
        int Syllables = 0);

    /// <summary>
    /// Splits at the empty position right after '.', '!' or '?' when whitespace or end of text
    /// follows, so "Wait... Yes!" gives two chunks and inner dots of "..." never split.
    /// </summary>
    [GeneratedRegex("(?<=[.!?])(?=\\s|$)")]
    private static partial Regex SentenceBoundary();

    [GeneratedRegex(@"^(.*?)[\s\d]*$")]
    private static partial Regex TrailingDigitsPattern();
}
