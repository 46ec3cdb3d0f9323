/*
 * Finds paragraph boundaries in text split by \n, leaving a \r before the \n out of the content.
 * Start and End locate one paragraph around an offset, and Enumerate chains them with
 * SkipDelimiter to list every paragraph a selection touches.
 */
using System.Collections.Generic;

namespace Elvoro.VisualCore.Text;

public static class ParagraphRangeMath
{
    private const char ParagraphSeparator = '\n';
    private const char CarriageReturn = '\r';

    public static int Start(string text, int offset)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Offsets are clamped; for "ab\ncd" and offset 4 the scan stops on the \n at 2 and returns
        // 3.
        int index = Math.Clamp(offset, 0, text.Length) - 1;
        while (index >= 0 && text[index] != ParagraphSeparator)
        {
            index--;
        }

        return index + 1;
    }

    public static int End(string text, int offset)
    {
        ArgumentNullException.ThrowIfNull(text);

        int index = Math.Clamp(offset, 0, text.Length);
        while (index < text.Length && text[index] != ParagraphSeparator)
        {
            index++;
        }

        // Only a \r directly before a found \n is dropped; for "ab\r\ncd" from 0 the result is 2.
        if (index > 0 &&
            index < text.Length &&
            text[index - 1] == CarriageReturn)
        {
            index--;
        }

        return index;
    }

    public static IReadOnlyList<ParagraphRange> Enumerate(string text, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(text);

        int selectionStart = Math.Clamp(Math.Min(start, end), 0, text.Length);
        int selectionEnd = Math.Clamp(Math.Max(start, end), 0, text.Length);
        List<ParagraphRange> ranges = [];

        int paragraphStart = Start(text, selectionStart);
        // Always yields at least one range, (0,0) for empty text. Each step advances, because a
        // paragraph ending before selectionEnd is followed by its delimiter.
        do
        {
            int paragraphEnd = End(text, paragraphStart);
            ranges.Add(new(paragraphStart, paragraphEnd));

            if (paragraphEnd >= selectionEnd)
            {
                break;
            }

            paragraphStart = SkipDelimiter(text, paragraphEnd);
        }
        while (paragraphStart <= text.Length);

        return ranges;
    }

    private static int SkipDelimiter(string text, int contentEnd)
    {
        int index = contentEnd;
        if (index < text.Length && text[index] == CarriageReturn)
        {
            index++;
        }

        if (index < text.Length && text[index] == ParagraphSeparator)
        {
            index++;
        }

        return index;
    }
}
