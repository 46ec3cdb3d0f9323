using Elvoro.Core.Ids;

namespace Elvoro.Core.Text;

/// <summary>
/// Explicit structured-tag acquisition input: a Beat's durable tag id and its current tag-directory
/// display name. Host UI state and storage access live outside this pure matcher.
/// </summary>
public readonly record struct BeatTagMentionCandidate(TagId TagId, string Name);

/// <summary>
/// Pure word-boundary matcher for implicit structured-tag acquisition from Beat text. A word
/// boundary is any position not between two letters, digits, or underscores; matching ignores case.
/// </summary>
public static class BeatTagMentionMatcher
{
    /// <summary>
    /// Minimum spelling length for a space-separated component of a multi-word name to seed a
    /// mention. Single-word names match regardless of length.
    /// </summary>
    public const int MinComponentWordLength = 4;

    /// <summary>
    /// Return candidate tag ids whose name is mentioned by word boundary in <paramref name="text"/>,
    /// in candidate order. A multi-word name also matches when one of its space-separated components
    /// with at least <see cref="MinComponentWordLength"/> letters appears by word boundary; a
    /// single-word name must appear whole. A multi-word candidate is skipped when one of its
    /// components, at least <see cref="MinComponentWordLength"/> letters long and different from the
    /// whole name, is itself among the existing tag names.
    /// </summary>
    /// <param name="existingTagNames">
    /// Names checked for shadowing multi-word candidates. When null, derived from the candidates'
    /// names, compared case-insensitively.
    /// </param>
    public static IReadOnlyList<TagId> FindMentionedTagIds(
        string text,
        IReadOnlyList<BeatTagMentionCandidate> candidates,
        IReadOnlySet<string>? existingTagNames = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<TagId>();
        }

        // Default names come from the candidates themselves, so one candidate's single-word name
        // can shadow another's multi-word name.
        var entryTagNames = existingTagNames ?? candidates
            .Select(candidate => candidate.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var matches = new List<TagId>();
        foreach (var candidate in candidates)
        {
            if (!IsMentioned(text, candidate.Name))
            {
                continue;
            }

            // Shadowing only applies after a mention: "Grey Tower" is dropped when "Tower" is its
            // own tag, so the shorter tag claims the mention.
            if (IsShadowedByShorterExistingName(candidate.Name, entryTagNames))
            {
                continue;
            }

            matches.Add(candidate.TagId);
        }

        return matches;
    }

    private static bool IsShadowedByShorterExistingName(
        string candidateName,
        IReadOnlySet<string> existingTagNames)
    {
        // Null separators split on any whitespace, not just spaces.
        var components = candidateName.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (components.Length <= 1)
        {
            return false;
        }

        return components.Any(component =>
            component.Length >= MinComponentWordLength
            && existingTagNames.Contains(component)
            && !string.Equals(candidateName.Trim(), component, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when <paramref name="candidateName"/> is mentioned in <paramref name="text"/> by a
    /// word-boundary rule: case-insensitively equal to a whole word, or — for a multi-word name —
    /// one of its space-separated components equal to a whole word with at least
    /// <see cref="MinComponentWordLength"/> letters.
    /// </summary>
    public static bool IsMentioned(string text, string candidateName)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(candidateName))
        {
            return false;
        }

        var name = candidateName.Trim();
        if (HasWordBoundaryMatch(text, name))
        {
            return true;
        }

        // A single-word name gets no component fallback, so its whole form is the only way it
        // matches.
        var components = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (components.Length <= 1)
        {
            return false;
        }

        foreach (var component in components)
        {
            if (component.Length >= MinComponentWordLength && HasWordBoundaryMatch(text, component))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasWordBoundaryMatch(string text, string name)
    {
        if (name.Length == 0 || name.Length > text.Length)
        {
            return false;
        }

        for (var index = 0; index <= text.Length - name.Length;)
        {
            var start = text.IndexOf(name, index, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return false;
            }

            var end = start + name.Length;
            if (HasWordBoundaries(text, start, end))
            {
                return true;
            }

            // Advance by one rather than past the match, so a hit rejected at a word boundary does
            // not hide an overlapping later one.
            index = start + 1;
        }

        return false;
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
}
