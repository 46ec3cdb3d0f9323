/*
 * Filters candidates by a case-insensitive name query and orders them by match quality. Results
 * are lazy: names are read and scored only when the sequence is enumerated.
 */
using System.Collections.Generic;

namespace Elvoro.VisualCore.Presentation;

/// <summary>
/// Deterministic ranked name filtering.
/// Ranking is whole name, begins with, then contains; ties are ordered by name.
/// </summary>
public static class NameSearch
{
    private const int ExactMatchScore = 3;
    private const int PrefixMatchScore = 2;
    private const int ContainsMatchScore = 1;

    public static IEnumerable<T> RankMatches<T>(
        IEnumerable<T> candidates,
        Func<T, string> nameSelector,
        string query)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(nameSelector);

        // A blank query returns nothing rather than every candidate, without calling nameSelector.
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        string trimmedQuery = query.Trim();
        return candidates
            .Select(candidate =>
            {
                string name = nameSelector(candidate);
                return (Candidate: candidate, Name: name, Score: Score(name, trimmedQuery));
            })
            .Where(match => match.Score > 0)
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(match => match.Name, StringComparer.Ordinal)
            .Select(match => match.Candidate);
    }

    /// <summary>
    /// For query "an": "An" scores 3, "Anna" 2, "Dan" 1, and "Bob" 0 and is dropped. A null name
    /// throws during enumeration.
    /// </summary>
    private static int Score(string name, string query)
    {
        ArgumentNullException.ThrowIfNull(name);

        if (name.Equals(query, StringComparison.OrdinalIgnoreCase))
        {
            return ExactMatchScore;
        }

        if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            return PrefixMatchScore;
        }

        return name.Contains(query, StringComparison.OrdinalIgnoreCase)
            ? ContainsMatchScore
            : 0;
    }
}
