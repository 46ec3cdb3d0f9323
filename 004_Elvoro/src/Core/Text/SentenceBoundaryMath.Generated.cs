namespace Elvoro.Core.Text;

/// <summary>
/// Caret sentence navigation: finds sentence starts, moves the caret by whole sentences and snaps
/// an offset to a nearby sentence start.
/// </summary>
public static class SentenceBoundaryMath
{
    /// <summary>Whether a character ends a sentence (space/tab/newline handling is the caller's job).</summary>
    public static bool IsBoundaryCharacter(char character) => character switch
    {
        '.' or '!' or '?' or ':' or ';' or '”' or '’' or '‘' or '"' or '\'' or '“' or '—' or '–' => true,
        _ => false,
    };

    /// <summary>
    /// Offsets where each sentence begins, ascending, index 0 always present: a boundary character
    /// or a line break, together with the boundary characters and whitespace that follow it, ends a
    /// sentence, and the next sentence starts at the first character after that cluster.
    /// </summary>
    public static IReadOnlyList<int> FindSentenceStarts(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var starts = new List<int> { 0 };
        var index = 0;
        while (index < text.Length)
        {
            var character = text[index];
            // A boundary character or a line break both start a cluster; ordinary characters just
            // advance.
            if (!IsBoundaryCharacter(character) && character is not ('\n' or '\r'))
            {
                index++;
                continue;
            }

            // The whole run of boundary characters and whitespace is consumed as one cluster.
            // "Hi!\" Then" yields starts 0 and 6, not one start per mark.
            while (index < text.Length && (IsBoundaryCharacter(text[index]) || IsClusterWhitespace(text[index])))
            {
                index++;
            }

            // No start is recorded at the text end or twice at one offset, so the list stays
            // strictly ascending with no empty final sentence.
            if (index < text.Length && starts[^1] != index)
            {
                starts.Add(index);
            }
        }

        return starts;
    }

    private static bool IsClusterWhitespace(char character) =>
        character is ' ' or '\t' or '\n' or '\r' or '\f' or '\v';

    /// <summary>
    /// Caret offset after a sentence jump: direction >= 0 advances to the next sentence start
    /// strictly after <paramref name="offset"/> (else the text end), direction &lt; 0 retreats to
    /// the previous start strictly before it (else the text start).
    /// </summary>
    public static int MoveBySentence(string text, int offset, int direction)
    {
        ArgumentNullException.ThrowIfNull(text);
        var starts = FindSentenceStarts(text);
        if (direction >= 0)
        {
            foreach (var start in starts)
            {
                if (start > offset)
                {
                    return start;
                }
            }

            return text.Length;
        }

        // Scans from the end so the first hit is the largest start below offset.
        for (var index = starts.Count - 1; index >= 0; index--)
        {
            if (starts[index] < offset)
            {
                return starts[index];
            }
        }

        return 0;
    }

    /// <summary>
    /// Snaps a raw caret offset to the nearest sentence start within <paramref name="thresholdChars"/>;
    /// at equal distance the first start in the list wins; with no start in range the raw offset stands.
    /// </summary>
    public static int SnapToNearestSentenceStart(int candidateOffset, IReadOnlyList<int> sentenceStarts, int thresholdChars)
    {
        ArgumentNullException.ThrowIfNull(sentenceStarts);
        var snapped = candidateOffset;
        // Starting one beyond the threshold means only starts within range can win. A strict <
        // keeps the earlier start on ties: offset 5 with starts 3 and 7 snaps to 3.
        var best = thresholdChars + 1;
        foreach (var start in sentenceStarts)
        {
            var distance = Math.Abs(start - candidateOffset);
            if (distance <= thresholdChars && distance < best)
            {
                snapped = start;
                best = distance;
            }
        }

        return snapped;
    }
}
