/*
 * Tracks a keyed set of live text spans (annotations, comments, inline and paragraph formats) and
 * keeps them aligned with a changing document. A parallel dictionary binds each span id to an edge
 * rule, which is derived from the span when it enters the set, and the mutating methods add or
 * remove entries in both maps together. Apply maps every span through a document change and drops
 * the ones that stop being live. The paragraph helpers snap paragraph-format runs to paragraph
 * bounds or absorb competing runs. Validate reports broken invariants as strings, and Heal repairs
 * the same conditions in place.
 */
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public sealed class SpanSet
{
    private readonly Dictionary<Guid, LiveSpan> _spans = new();
    /// <summary>
    /// Keyed by the same ids as _spans. Apply indexes it directly, so a span with no bound rule
    /// makes Apply throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Guid, SpanEdgeRule> _rules = new();

    /// <summary>
    /// Builds a new list on each read, so callers get a copy that later mutations do not change.
    /// </summary>
    public IReadOnlyList<LiveSpan> Live => _spans.Values.ToList();

    /// <summary>
    /// Each span is mapped through the change with its bound edge rule. Survivors get their new
    /// start and length, and consumed spans leave both maps and have their ids returned.
    /// </summary>
    public IReadOnlyList<Guid> Apply(DocumentChange change)
    {
        List<Guid>? consumed = null;
        // The keys are copied because the loop overwrites and removes dictionary entries, which
        // would break a live enumeration.
        foreach (var id in _spans.Keys.ToArray())
        {
            var span = _spans[id];
            // Uses the rule bound on entry rather than recomputing it, so a paragraph span that
            // later shrinks keeps its original rule.
            var result = SpanEditMath.Map(new SpanShape(span.Start, span.Length, _rules[id]), change);
            if (result.IsLive)
            {
                _spans[id] = span with { Start = result.NewStart, Length = result.NewLength };
            }
            else
            {
                _spans.Remove(id);
                _rules.Remove(id);
                (consumed ??= []).Add(id);
            }
        }

        // When nothing is consumed, the shared empty array is returned and no list is allocated.
        return consumed ?? (IReadOnlyList<Guid>)Array.Empty<Guid>();
    }

    public bool Add(LiveSpan span)
    {
        // Returns false only when the id already holds an equal span, by record equality. The span
        // is still written and its rule is rebound from its current length.
        var added = !(_spans.TryGetValue(span.Id, out var existing) && existing == span);
        _spans[span.Id] = span;
        _rules[span.Id] = EdgeRule(span);
        return added;
    }

    public bool Remove(Guid id)
    {
        // The rule is dropped unconditionally, and the result only reports whether a span was
        // present.
        _rules.Remove(id);
        return _spans.Remove(id);
    }

    /// <summary>
    /// If the input repeats an id, the last span with that id wins. Returns false and leaves the
    /// state untouched when the incoming set matches the held one.
    /// </summary>
    public bool ReplaceAll(IReadOnlyList<LiveSpan> spans)
    {
        ArgumentNullException.ThrowIfNull(spans);

        var incoming = new Dictionary<Guid, LiveSpan>(spans.Count);
        foreach (var span in spans)
        {
            incoming[span.Id] = span;
        }

        // Equal counts plus every incoming id mapping to an equal held span means the two sets are
        // identical.
        if (incoming.Count == _spans.Count &&
            incoming.All(pair => _spans.TryGetValue(pair.Key, out var held) && held == pair.Value))
        {
            return false;
        }

        // Every rule is rebound from the new spans, including rules for ids that were already
        // held.
        _spans.Clear();
        _rules.Clear();
        foreach (var pair in incoming)
        {
            _spans[pair.Key] = pair.Value;
            _rules[pair.Key] = EdgeRule(pair.Value);
        }

        return true;
    }

    public LiveSpan? TryGet(Guid id) => _spans.TryGetValue(id, out var span) ? span : null;

    public IReadOnlyList<LiveSpan> LiveOf(SpanTrackKind track) =>
        _spans.Values.Where(span => span.Track == track).ToList();

    /// <summary>
    /// Only span values are captured, not their bound rules.
    /// </summary>
    public SpanSetSnapshot Capture() => new(_spans.Values.ToList());

    public void Restore(SpanSetSnapshot snapshot, Func<Guid, bool> domainStillHasId)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(domainStillHasId);

        // Current rules are copied before clearing, so a restored span that is still held keeps
        // its bound rule. Spans not in the snapshot are dropped.
        var boundRules = new Dictionary<Guid, SpanEdgeRule>(_rules);
        _spans.Clear();
        _rules.Clear();
        foreach (var span in snapshot.Spans)
        {
            // Snapshot spans whose ids the callback rejects are skipped, along with their rules.
            if (!domainStillHasId(span.Id))
            {
                continue;
            }

            _spans[span.Id] = span;
            _rules[span.Id] = boundRules.TryGetValue(span.Id, out var rule) ? rule : EdgeRule(span);
        }
    }

    /// <summary>
    /// Runs whose starts fall in the same paragraph are grouped. On each axis, one run is kept and
    /// the rest are absorbed, then the survivors are widened to the paragraph bounds. Returns the
    /// absorbed ids.
    /// </summary>
    public IReadOnlyList<Guid> SnapParagraphRunsToParagraph(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var paragraphRuns = new List<(Guid Id, int OriginalStart, int BirthSequence, int ParaStart, int ParaLength, FormatKind Kind)>();
        foreach (var id in _spans.Keys.ToArray())
        {
            var span = _spans[id];
            if (span.Track != SpanTrackKind.ParagraphFormat)
            {
                continue;
            }

            var paraStart = FormatRangeMath.ParagraphStart(text, span.Start);
            var paraEnd = FormatRangeMath.ParagraphEnd(text, paraStart);
            // The nullable FormatKind is unwrapped here, so a paragraph span without a kind
            // throws.
            paragraphRuns.Add((id, span.Start, span.BirthSequence, paraStart, paraEnd - paraStart, span.FormatKind!.Value));
        }

        var absorbed = new List<Guid>();
        Func<FormatKind, bool>[] axes = [FormatKinds.IsStructuralParagraph, FormatKinds.IsList, FormatKinds.IsAlignment];
        foreach (var paraGroup in paragraphRuns.GroupBy(candidate => (candidate.ParaStart, candidate.ParaLength)))
        {
            foreach (var axis in axes)
            {
                var siblings = paraGroup.Where(candidate => axis(candidate.Kind)).ToList();
                if (siblings.Count <= 1)
                {
                    continue;
                }

                // The earliest original start wins, with ties going to the lower birth sequence.
                // For example, in paragraph [10,30), an alignment run at 10 born 7 beats one at 12
                // born 5.
                var winner = siblings.OrderBy(candidate => candidate.OriginalStart).ThenBy(candidate => candidate.BirthSequence).First().Id;
                absorbed.AddRange(siblings.Where(candidate => candidate.Id != winner).Select(candidate => candidate.Id));
            }
        }

        // Null when nothing is absorbed, which skips the allocation; the comparison with true
        // handles the null. The set also collapses ids listed more than once.
        var absorbedSet = absorbed.Count == 0 ? null : new HashSet<Guid>(absorbed);
        foreach (var candidate in paragraphRuns)
        {
            if (absorbedSet?.Contains(candidate.Id) == true)
            {
                _spans.Remove(candidate.Id);
                _rules.Remove(candidate.Id);
                continue;
            }

            // Uses the paragraph bounds computed before any removal.
            _spans[candidate.Id] = _spans[candidate.Id] with { Start = candidate.ParaStart, Length = candidate.ParaLength };
        }

        return absorbed;
    }

    /// <summary>
    /// Acts only on pure deletions that removed a newline and left the edit point inside a
    /// paragraph. Paragraph-format spans starting within [Offset, RemovalEnd] are removed if their
    /// kind falls on any axis.
    /// </summary>
    public IReadOnlyList<Guid> ResolvePlainAbsorptionAtEdit(string textAfterChange, string removedText, DocumentChange change)
    {
        ArgumentNullException.ThrowIfNull(textAfterChange);
        ArgumentNullException.ThrowIfNull(removedText);

        if (change.InsertedLength != 0 || change.RemovedLength <= 0)
        {
            return Array.Empty<Guid>();
        }

        if (!removedText.Contains('\n'))
        {
            return Array.Empty<Guid>();
        }

        // Deleting the newline at offset 2 of "ab\ncd" gives "abcd". Its paragraph starts at 0,
        // not 2, so the check passes and the spans are examined.
        if (FormatRangeMath.ParagraphStart(textAfterChange, change.Offset) == change.Offset)
        {
            return Array.Empty<Guid>();
        }

        var contenders = new List<(Guid Id, FormatKind Kind)>();
        foreach (var span in _spans.Values)
        {
            // Span starts are compared in the set's current coordinates against the change's
            // offset and removal end.
            if (span.Track == SpanTrackKind.ParagraphFormat &&
                span.Start >= change.Offset &&
                span.Start <= change.RemovalEnd)
            {
                contenders.Add((span.Id, span.FormatKind!.Value));
            }
        }

        if (contenders.Count == 0)
        {
            return Array.Empty<Guid>();
        }

        var absorbed = new List<Guid>();
        Func<FormatKind, bool>[] structuralAxes = [FormatKinds.IsStructuralParagraph, FormatKinds.IsList, FormatKinds.IsAlignment];
        // The ids come out grouped by axis order. A kind that matches two axes is listed once per
        // axis.
        foreach (var structural in structuralAxes)
        {
            foreach (var (structuralId, candidateKind) in contenders)
            {
                if (structural(candidateKind))
                {
                    absorbed.Add(structuralId);
                }
            }
        }

        foreach (var removedId in absorbed)
        {
            _spans.Remove(removedId);
            _rules.Remove(removedId);
        }

        return absorbed;
    }

    public IReadOnlyList<string> Validate(string text) => Validate(text, checkAgainstText: true);

    public IReadOnlyList<string> ValidateShape() => Validate(text: null, checkAgainstText: false);

    /// <summary>
    /// Range and paragraph-snap checks run only when text is given. The zero-length and overlap
    /// checks always run.
    /// </summary>
    private IReadOnlyList<string> Validate(string? text, bool checkAgainstText)
    {
        if (checkAgainstText)
        {
            ArgumentNullException.ThrowIfNull(text);
        }

        var breaks = new List<string>();
        var inlineByKind = new Dictionary<FormatKind, List<LiveSpan>>();
        foreach (var span in _spans.Values)
        {
            if (checkAgainstText && (span.Start < 0 || span.End > text!.Length))
            {
                breaks.Add($"{span.Track} id={span.Id}: out of range [{span.Start},{span.End}) for text length {text!.Length}");
            }

            // Annotation and comment spans (link-style) and inline formats collapse when hollowed,
            // so a zero-length one left in the set is a break.
            if (span.Track is (SpanTrackKind.Annotation or SpanTrackKind.Comment or SpanTrackKind.InlineFormat) && span.Length <= 0)
            {
                breaks.Add($"{span.Track} id={span.Id}: zero-length span (should have collapsed)");
            }

            if (checkAgainstText && span.Track == SpanTrackKind.ParagraphFormat)
            {
                var paraStart = FormatRangeMath.ParagraphStart(text!, span.Start);
                var paraEnd = FormatRangeMath.ParagraphEnd(text!, paraStart);
                if (span.Start != paraStart || span.End != paraEnd)
                {
                    breaks.Add($"ParagraphFormat id={span.Id}: [{span.Start},{span.End}) not snapped to paragraph bounds [{paraStart},{paraEnd})");
                }
            }

            if (span.Track == SpanTrackKind.InlineFormat && span.FormatKind is { } kind && FormatKinds.IsValuedInline(kind))
            {
                if (!inlineByKind.TryGetValue(kind, out var bucket))
                {
                    inlineByKind[kind] = bucket = [];
                }

                bucket.Add(span);
            }
        }

        foreach (var (kind, bucket) in inlineByKind)
        {
            for (var i = 0; i < bucket.Count; i++)
            {
                for (var j = i + 1; j < bucket.Count; j++)
                {
                    // Intervals are half-open, so [0,5) and [5,8) do not overlap, while [0,5) and
                    // [4,8) do.
                    if (bucket[i].Start < bucket[j].End && bucket[j].Start < bucket[i].End)
                    {
                        breaks.Add($"InlineFormat {kind}: id={bucket[i].Id} overlaps id={bucket[j].Id}");
                    }
                }
            }
        }

        return breaks;
    }

    /// <summary>
    /// Clamps spans into the text, snaps paragraph spans, drops hollow collapsing spans, then drops
    /// overlapping valued inline spans. Returns one description per repair.
    /// </summary>
    public IReadOnlyList<string> Heal(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var fixups = new List<string>();
        foreach (var id in _spans.Keys.ToArray())
        {
            var span = _spans[id];
            var clampedStart = System.Math.Clamp(span.Start, 0, text.Length);
            // The end is kept at or above the start, so a reversed span becomes zero-length. For
            // example, [8,12) on text of length 10 becomes [8,10).
            var clampedEnd = System.Math.Clamp(span.End, clampedStart, text.Length);
            if (clampedStart != span.Start || clampedEnd != span.End)
            {
                span = span with { Start = clampedStart, Length = clampedEnd - clampedStart };
                fixups.Add($"{span.Track} id={id}: clamped to [{clampedStart},{clampedEnd})");
            }

            if (span.Track == SpanTrackKind.ParagraphFormat)
            {
                var paraStart = FormatRangeMath.ParagraphStart(text, span.Start);
                var paraEnd = FormatRangeMath.ParagraphEnd(text, paraStart);
                if (span.Start != paraStart || span.Length != paraEnd - paraStart)
                {
                    span = span with { Start = paraStart, Length = paraEnd - paraStart };
                    fixups.Add($"ParagraphFormat id={id}: snapped to paragraph bounds [{paraStart},{paraEnd})");
                }
            }

            // The same spans as in validation: a zero-length annotation, comment or inline format
            // is dropped.
            if (span.Track is (SpanTrackKind.Annotation or SpanTrackKind.Comment or SpanTrackKind.InlineFormat) && span.Length <= 0)
            {
                _spans.Remove(id);
                _rules.Remove(id);
                fixups.Add($"{span.Track} id={id}: dropped zero-length span");
                continue;
            }

            // Writes back the clamped or snapped value, or rewrites the span unchanged.
            _spans[id] = span;
        }

        var canonicalInlineClaims = new Dictionary<FormatKind, List<LiveSpan>>();
        // Spans are sorted by start, so the earliest span of each kind is kept and later
        // overlapping ones are dropped. Equal starts keep dictionary order, because OrderBy is
        // stable.
        foreach (var span in _spans.Values.Where(span => span.Track == SpanTrackKind.InlineFormat && span.FormatKind is { } kind && FormatKinds.IsValuedInline(kind)).OrderBy(span => span.Start).ToList())
        {
            var kind = span.FormatKind!.Value;
            if (!canonicalInlineClaims.TryGetValue(kind, out var claimed))
            {
                canonicalInlineClaims[kind] = claimed = [];
            }

            if (claimed.Any(existing => existing.Start < span.End && span.Start < existing.End))
            {
                _spans.Remove(span.Id);
                _rules.Remove(span.Id);
                fixups.Add($"InlineFormat {kind}: dropped overlapping id={span.Id}");
                continue;
            }

            claimed.Add(span);
        }

        return fixups;
    }

    /// <summary>
    /// Annotations and comments always use the link-style rule. Otherwise, inline kinds get the
    /// inline rule, zero-length non-inline spans get the empty-paragraph marker, and the rest get
    /// the paragraph rule. A span with no kind throws.
    /// </summary>
    private static SpanEdgeRule EdgeRule(LiveSpan span) => span.Track switch
    {
        SpanTrackKind.Annotation or SpanTrackKind.Comment => SpanEdgeRule.LinkStyle,
        _ => span.FormatKind is { } kind
            ? FormatKinds.IsInline(kind) ? SpanEdgeRule.InlineFormat
              : span.Length == 0 ? SpanEdgeRule.EmptyParagraphMarker
              : SpanEdgeRule.ParagraphFormat
            : throw new InvalidOperationException($"{span.Track} span {span.Id} carries no FormatKind."),
    };
}
