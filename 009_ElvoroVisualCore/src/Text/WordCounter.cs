/*
 * Counts words as runs of non-whitespace; "  hello   world " gives 2, blank text 0.
 */
namespace Elvoro.VisualCore.Text;

public static class WordCounter
{
    public static int Count(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    }
}
