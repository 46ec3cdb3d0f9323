/*
 * Splits a review message into alternating plain and quoted segments so quoted names can be
 * rendered distinctly. Either a straight double quote or a guillemet opens a quote, and the quote
 * marks are dropped from the text. For example, Tag "Fog" never appears becomes ("Tag ", false),
 * ("Fog", true), (" never appears", false). An empty message yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.VisualCore.Analytics.Review;

public readonly record struct ReviewMessagePart(string Text, bool IsDistinct);

public static class ReviewMessageParts
{
    public static IReadOnlyList<ReviewMessagePart> Split(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var parts = new List<ReviewMessagePart>();
        var index = 0;
        while (index < message.Length)
        {
            var straightStart = message.IndexOf('"', index);
            var guillemetStart = message.IndexOf('«', index);
            // Whichever opener occurs first wins. A straight quote inside a guillemet pair is kept
            // as text, and a guillemet inside straight quotes is kept the same way.
            var start = FirstIndex(straightStart, guillemetStart);
            if (start < 0)
            {
                parts.Add(new(message[index..], false));
                break;
            }

            if (start > index) parts.Add(new(message[index..start], false));
            // A guillemet closes only on », and a straight quote closes on the next straight
            // quote.
            var closing = message[start] == '«' ? '»' : '"';
            var end = message.IndexOf(closing, start + 1);
            // An unclosed quote marks the whole rest of the message as distinct instead of
            // dropping it.
            if (end < 0)
            {
                parts.Add(new(message[(start + 1)..], true));
                break;
            }
            // Adjacent quotes such as "" produce an empty distinct part.
            parts.Add(new(message[(start + 1)..end], true));
            index = end + 1;
        }
        return parts;
    }

    /// <summary>
    /// IndexOf returns -1 for "not found", so a negative index is ignored and the other one is
    /// returned. When both are negative the result is -1.
    /// </summary>
    private static int FirstIndex(int firstIndex, int secondIndex) =>
        firstIndex < 0 ? secondIndex :
        secondIndex < 0 ? firstIndex :
        Math.Min(firstIndex, secondIndex);
}
