/*
 * Checks whether a line's prefix is exactly a Markdown-style list marker. The prefixes "* ", "- "
 * and "+ " give Bullet, and one or more ASCII digits followed by ". " give Numbered. A match
 * carries the kind and the full prefix length, and anything else returns null.
 */
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public static class ListInputMarker
{
    private const string BulletStarMarker = "* ";
    private const string BulletDashMarker = "- ";
    private const string BulletPlusMarker = "+ ";
    private const char NumberedMarkerDot = '.';
    private const char MarkerCompletionSpace = ' ';

    // Smallest accepted numbered marker is "1. " — one digit, one dot, one space.
    private const int MinNumberedMarkerLength = 3;

    // The non-digit suffix of a numbered marker is the dot plus the completion space.
    private const int NumberedMarkerSuffixLength = 2;

    public static ListMarkerMatch? Detect(string linePrefix)
    {
        ArgumentNullException.ThrowIfNull(linePrefix);

        // The match must be exact, so "*  " or "* x" is rejected.
        if (linePrefix is BulletStarMarker or BulletDashMarker or BulletPlusMarker)
        {
            return new ListMarkerMatch(FormatKind.Bullet, linePrefix.Length);
        }

        if (IsNumberedMarker(linePrefix))
        {
            return new ListMarkerMatch(FormatKind.Numbered, linePrefix.Length);
        }

        return null;
    }

    private static bool IsNumberedMarker(string linePrefix)
    {
        if (linePrefix.Length < MinNumberedMarkerLength)
        {
            return false;
        }

        if (linePrefix[^1] != MarkerCompletionSpace || linePrefix[^2] != NumberedMarkerDot)
        {
            return false;
        }

        // Example: "12. " has length 4, leaving 2 digits to check. Leading zeros and any number of
        // digits are accepted.
        var digitCount = linePrefix.Length - NumberedMarkerSuffixLength;
        for (var i = 0; i < digitCount; i++)
        {
            if (!char.IsAsciiDigit(linePrefix[i]))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// MarkerLength is always the length of the whole matched prefix.
/// </summary>
public readonly record struct ListMarkerMatch(FormatKind Kind, int MarkerLength);
