/*
 * Gives list numbers to a sequence of paragraphs, counting numbered paragraphs separately for each
 * indent level.
 */
namespace Elvoro.VisualCore.Text;

public readonly record struct ParagraphListInfo(FormatKind? Kind, int IndentLevel);

public static class ListNumbering
{
    /// <summary>The first number used for an ordered (<see cref="FormatKind.Numbered"/>) list.</summary>
    private const int FirstListNumber = 1;

    public static IReadOnlyList<int> Compute(IReadOnlyList<ParagraphListInfo> paragraphs)
    {
        ArgumentNullException.ThrowIfNull(paragraphs);

        // Paragraphs that are not numbered keep the value 0.
        var numbers = new int[paragraphs.Count];
        var countersByLevel = new Dictionary<int, int>();

        for (int i = 0; i < paragraphs.Count; i++)
        {
            var info = paragraphs[i];
            if (info.Kind == FormatKind.Numbered)
            {
                // Going back to a shallower level drops the deeper counters, so a later nested
                // item starts again at 1.
                foreach (int level in countersByLevel.Keys.Where(level => level > info.IndentLevel).ToList())
                {
                    countersByLevel.Remove(level);
                }

                // Example: indent levels 0, 1, 1, 0, 1 give the numbers 1, 1, 2, 2, 1.
                int next = countersByLevel.GetValueOrDefault(info.IndentLevel) + 1;
                countersByLevel[info.IndentLevel] = next;
                numbers[i] = next;
            }
            else
            {
                // Any paragraph that is not numbered ends every list, so the next numbered
                // paragraph starts again at 1.
                countersByLevel.Clear();
            }
        }

        return numbers;
    }
}
