namespace Elvoro.VisualCore.Analytics.Draft;

using System.Collections.Immutable;
using Text;

/// <summary>
/// The resolved manuscript-wide prose metrics for a Draft-mode variant.
/// </summary>
/// <param name="TotalWords">The total prose word count, using <see cref="WordCounter"/>.</param>
/// <param name="TotalCharacters">The total character count, including spaces and line breaks.</param>
/// <param name="TotalCharactersNoSpaces">The total character count excluding whitespace.</param>
/// <param name="TotalParagraphs">The total paragraph count under the blank-line-separated paragraph rule.</param>
/// <param name="TotalSentences">The total sentence count under the terminal punctuation + whitespace rule.</param>
/// <param name="AvgWordsPerParagraph">The average words per paragraph (zero when there are no paragraphs).</param>
/// <param name="AvgWordsPerSentence">The average words per sentence (zero when there are no sentences).</param>
/// <param name="AvgWordsPerScene">The average words per scene across the ordered scenes (zero when there are none).</param>
/// <param name="LongestScene">The longest scene by word count, or <c>null</c> when no scene has prose.</param>
/// <param name="ShortestScene">The shortest non-empty scene by word count, or <c>null</c> when no scene has prose.</param>
/// <param name="LevelStatistics">A <see cref="DraftFolderLevelStatistic"/> per depth band that actually contains scenes, shallowest first.</param>
/// <param name="TotalSyllables">The total syllable count, using the shared vowel-group heuristic.</param>
/// <param name="ReadingLevelGrade">The Flesch-Kincaid U.S. grade level (zero when the text has no words or sentences).</param>
/// <param name="EstimatedReadingMinutes">The word count divided by <see cref="DraftManuscriptStatisticsCalculator.WordsPerMinute"/>.</param>
/// <param name="EstimatedPageCount">The word count divided by <see cref="DraftManuscriptStatisticsCalculator.WordsPerManuscriptPage"/>, rounded.</param>
public sealed record DraftManuscriptStatistics(
    int TotalWords,
    int TotalCharacters,
    int TotalCharactersNoSpaces,
    int TotalParagraphs,
    int TotalSentences,
    double AvgWordsPerParagraph,
    double AvgWordsPerSentence,
    double AvgWordsPerScene,
    SceneWordCount? LongestScene,
    SceneWordCount? ShortestScene,
    ImmutableArray<DraftFolderLevelStatistic> LevelStatistics,
    int TotalSyllables,
    double ReadingLevelGrade,
    double EstimatedReadingMinutes,
    int EstimatedPageCount);
