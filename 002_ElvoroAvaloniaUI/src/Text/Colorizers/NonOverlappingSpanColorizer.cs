/*
 * Settles overlapping spans with one total order and paints each line so that no position is
 * styled twice. SpanWinner compares spans by start, then birth sequence, then Guid, and TryResolve
 * picks the minimum of a sequence. The colorizer sorts a line's spans by that same order and
 * paints them with a forward cursor. Subclasses map their span type to a start, end, birth
 * sequence and id, and style each painted element.
 */
using System;
using System.Collections.Generic;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Elvoro.AvaloniaUI.Text.Colorizers;

/// <summary>
/// Deterministic winner rule for overlapping spans: the span whose start is
/// leftmost wins; equal starts are ordered by birth sequence, and equal birth
/// sequences fall back to the stable identifier.
/// </summary>
public static class SpanWinner {
    public static int Compare(
        int firstStart,
        int firstBirthSequence,
        Guid firstId,
        int secondStart,
        int secondBirthSequence,
        Guid secondId) {
        int byStart = firstStart.CompareTo(secondStart);
        if (byStart != 0) {
            return byStart;
        }
        int byBirth = firstBirthSequence.CompareTo(secondBirthSequence);
        // The Guid tiebreak makes the order total, so spans with equal start and birth sequence
        // still sort the same way every time.
        return byBirth != 0 ? byBirth : firstId.CompareTo(secondId);
    }

    public static bool TryResolve<T>(
        IEnumerable<T> candidates,
        Func<T, int> start,
        Func<T, int> birthSequence,
        Func<T, Guid> id,
        out T winner) {
        bool found = false;
        winner = default!;
        int winnerStart = 0;
        int winnerBirth = 0;
        Guid winnerId = Guid.Empty;
        foreach (T candidate in candidates) {
            int candidateStart = start(candidate);
            int candidateBirth = birthSequence(candidate);
            Guid candidateId = id(candidate);
            // Only a strictly smaller candidate replaces the winner; an empty sequence returns
            // false with the winner left at its default.
            if (!found || Compare(candidateStart, candidateBirth, candidateId, winnerStart, winnerBirth, winnerId) < 0) {
                winner = candidate;
                winnerStart = candidateStart;
                winnerBirth = candidateBirth;
                winnerId = candidateId;
                found = true;
            }
        }
        return found;
    }
}

/// <summary>
/// Colorizer base whose spans must not layer: spans on a line are ordered by
/// <see cref="SpanWinner.Compare"/> and painted with a forward cursor, so the
/// leftmost overlap wins its whole span and all other positions keep the
/// document's intrinsic foreground.
/// </summary>
public abstract class NonOverlappingSpanColorizer<TSpan> : DocumentColorizingTransformer {
    private readonly Func<IReadOnlyList<TSpan>> _spansProvider;

    protected NonOverlappingSpanColorizer(Func<IReadOnlyList<TSpan>> spansProvider) {
        _spansProvider = spansProvider;
    }

    protected abstract int GetStart(TSpan span);
    protected abstract int GetEnd(TSpan span);
    protected abstract int GetBirthSequence(TSpan span);
    protected abstract Guid GetId(TSpan span);
    protected abstract void Paint(VisualLineElement element, TSpan span);

    protected override void ColorizeLine(DocumentLine line) {
        if (line.Length == 0) {
            return;
        }
        IReadOnlyList<TSpan> spans = _spansProvider();
        if (spans.Count == 0) {
            return;
        }

        int lineStart = line.Offset;
        int lineEnd = line.EndOffset;
        var ordered = new List<(int RunStart, int RunEnd, int Start, int BirthSequence, Guid Id, TSpan Span)>();
        foreach (TSpan span in spans) {
            int start = GetStart(span);
            int end = GetEnd(span);
            if (end <= lineStart || start >= lineEnd) {
                continue;
            }
            // The unclipped start is kept for ordering, so a span that began on an earlier line
            // sorts before spans that start on this one. RunStart and RunEnd hold only the part
            // inside the line.
            ordered.Add((Math.Max(start, lineStart), Math.Min(end, lineEnd), start, GetBirthSequence(span), GetId(span), span));
        }
        if (ordered.Count == 0) {
            return;
        }
        ordered.Sort((first, second) => SpanWinner.Compare(
            first.Start, first.BirthSequence, first.Id,
            second.Start, second.BirthSequence, second.Id));

        int cursor = lineStart;
        foreach (var entry in ordered) {
            // Each span paints only from where the previous one stopped. Example: A [2,8) and B
            // [5,12) give A 2..8 with the cursor moving to 8, then B 8..12. A span C [3,6) sorted
            // after A gets segmentStart 8, past its end, and is skipped.
            int segmentStart = Math.Max(entry.RunStart, cursor);
            if (entry.RunEnd <= segmentStart) {
                continue;
            }
            ChangeLinePart(segmentStart, entry.RunEnd, element => Paint(element, entry.Span));
            cursor = entry.RunEnd;
        }
    }
}
