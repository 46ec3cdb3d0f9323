using System;
using System.Collections.Generic;

namespace Elvoro.Core.Text
{
    /// <summary>
    /// Where a span stands in the current text, and how far its placement can be trusted.
    /// </summary>
    public readonly record struct ProseAnchor(ProseAnchorTier Tier, int Start, int Length)
    {
        /// <summary>A span with nowhere to stand.</summary>
        public static readonly ProseAnchor Orphaned = new(ProseAnchorTier.Orphaned, 0, 0);

        /// <summary>True when the span has a placement in the current text.</summary>
        public bool IsPlaced => Tier != ProseAnchorTier.Orphaned;

        /// <summary>The index just past <see cref="Length"/> characters from <see cref="Start"/>.</summary>
        public int End => Start + Length;
    }

    /// <summary>
    /// A passage that survives an edit: <see cref="Length"/> characters that read the same
    /// in both texts, wherever the run itself is anchored.
    /// </summary>
    public readonly record struct ProseSurvivingRun(int OriginalStart, int CurrentStart, int Length)
    {
        /// <summary>The index just past the run in the text the node was recorded on.</summary>
        public int OriginalEnd => OriginalStart + Length;

        /// <summary>The index just past the run in the text the asset holds now.</summary>
        public int CurrentEnd => CurrentStart + Length;
    }

    /// <summary>
    /// Where the prose a node was recorded on has gone in the text that follows it.
    /// </summary>
    /// <remarks>
    /// Built the way a snapshot is drawn, one level up: instead of walking a node's chips out
    /// of the text that followed it, the index lands spans against it. The index is not a
    /// statement about the two texts' minimal difference - a common prefix and suffix
    /// bracket them, and each changed passage between is matched with a longest common
    /// subsequence over its lines, line breaks included, so a wholesale insertion can never
    /// fracture through a passage that only survived by coincidence.
    /// </remarks>
    public sealed class ProseDriftMap
    {
        /// <summary>
        /// Runs are sorted by original position and do not overlap, which lets the mapping take its
        /// first and last hit as the span's outer runs.
        /// </summary>
        readonly IReadOnlyList<ProseSurvivingRun> _survivingRuns;

        ProseDriftMap(String currentText, IReadOnlyList<ProseSurvivingRun> survivingRuns)
        {
            CurrentText = currentText;
            _survivingRuns = survivingRuns;
        }

        /// <summary>The text the anchors land in.</summary>
        public String CurrentText { get; }

        /// <summary>The surviving runs, in reading order.</summary>
        public IReadOnlyList<ProseSurvivingRun> SurvivingRuns => _survivingRuns;

        /// <summary>Builds the index between the prose a node was recorded on and the prose that followed it.</summary>
        public static ProseDriftMap Build(String originalText, String currentText)
        {
            ArgumentNullException.ThrowIfNull(originalText);
            ArgumentNullException.ThrowIfNull(currentText);
            return new ProseDriftMap(currentText, FindSurvivingRuns(originalText, currentText));
        }

        /// <summary>
        /// Where the span <paramref name="originalStart"/> … <paramref name="originalLength"/>
        /// - with its <paramref name="excerpt"/> on file, the way an authored vocabulary
        /// entry keeps its anchored span - stands in the text that followed the recording.
        /// </summary>
        /// <remarks>
        /// The span maps through every surviving run it reaches into, its endpoints moving
        /// with the text around them: a span that ends up straddling a run boundary keeps
        /// the whole stretch from its first run to its last, its interior draft that has
        /// changed since included - the index lands structure, it does not re-draft, and a
        /// dialog that straddles a rewritten passage costs one select rather than a
        /// fracture. When too little of the span survives, the excerpt is the region it
        /// is known to be; the tiers keep naming what the stored placement was worth the
        /// way a chip's source does.
        /// </remarks>
        public ProseAnchor Anchor(Int32 originalStart, Int32 originalLength, String excerpt)
        {
            ArgumentNullException.ThrowIfNull(excerpt);
            // A negative start or a zero or negative length has no characters to map, so the
            // excerpt is never consulted.
            if (originalStart < 0 || originalLength <= 0)
            {
                return ProseAnchor.Orphaned;
            }

            var mapped = MapThroughSurvivors(originalStart, originalLength);
            if (!mapped.HasValue)
            {
                // The excerpt is tried only when the mapping gives nothing, and its placement is
                // never better than Approximate.
                var region = UniqueExcerptAnchor(excerpt);
                return region.HasValue ? region.Value : ProseAnchor.Orphaned;
            }

            var anchor = mapped.Value;
            // An Approximate span from the mapping stays Approximate even when its text matches
            // the excerpt; only an Exact mapping whose text differs is lowered, since it can only
            // differ when the excerpt on file is out of step.
            return String.Equals(CurrentText.Substring(anchor.Start, anchor.Length), excerpt, StringComparison.Ordinal)
                ? anchor
                : anchor with { Tier = ProseAnchorTier.Approximate };
        }

        /// <summary>
        /// The run the span maps onto, or none when no passage surviving outweighs what the
        /// edit took out of it - a span the edit all but rewrote is no longer a place, it
        /// is a region, the shape a node notation reads as.
        /// </summary>
        ProseAnchor? MapThroughSurvivors(Int32 originalStart, Int32 originalLength)
        {
            var end = originalStart + originalLength;
            var first = -1;
            var last = -1;
            var surviving = 0;
            for (var i = 0; i < _survivingRuns.Count; i++)
            {
                var run = _survivingRuns[i];
                if (run.OriginalEnd <= originalStart || run.OriginalStart >= end)
                {
                    continue;
                }

                if (first < 0)
                {
                    first = i;
                }

                last = i;
                surviving += Math.Min(end, run.OriginalEnd) - Math.Max(originalStart, run.OriginalStart);
            }

            // Keep the placement only when at least half the span's characters lie in surviving
            // runs; for a 10-character span, 5 surviving characters pass and 4 do not.
            if (first < 0 || surviving * 2 < originalLength)
            {
                return null;
            }

            var firstRun = _survivingRuns[first];
            var lastRun = _survivingRuns[last];
            // The start moves by the span's offset into the first run it reaches; a span starting
            // before that run is clipped to the run's start, so text the edit removed never widens
            // the placement.
            var start = firstRun.CurrentStart + (Math.Max(originalStart, firstRun.OriginalStart) - firstRun.OriginalStart);
            // The end is measured into the last run in the same way, and every character between
            // the two runs comes along, including text that changed.
            var spanEnd = lastRun.CurrentStart + (Math.Min(end, lastRun.OriginalEnd) - lastRun.OriginalStart);
            // Clipping at both ends can meet or cross when the runs sit out of order in the
            // current text; such a mapping is dropped so the excerpt gets its chance instead.
            if (spanEnd <= start)
            {
                return null;
            }

            // Exact only when one run holds the whole span, so every character of it is unchanged
            // text.
            var exact = first == last
                && originalStart >= firstRun.OriginalStart
                && end <= firstRun.OriginalEnd;
            return new ProseAnchor(exact ? ProseAnchorTier.Exact : ProseAnchorTier.Approximate, start, spanEnd - start);
        }

        /// <summary>
        /// The fallback placement: a region only where the excerpt occurs exactly once in the
        /// current text.
        /// </summary>
        /// <remarks>
        /// The shape of a parser's error recovery: take what places exactly, and where what
        /// is missing is nothing but a region the rest bound, continue by naming the region
        /// - never by guessing. An excerpt that has survived wholly, and wholly unrepeated,
        /// is still right about being there; one that half survived, or whose wording the
        /// campaign has since paraphrased, names nothing, and the cell says orphaned.
        /// </remarks>
        ProseAnchor? UniqueExcerptAnchor(String excerpt)
        {
            // An empty excerpt would be found at index 0 of any text, so it places nothing.
            if (excerpt.Length == 0)
            {
                return null;
            }

            var at = CurrentText.IndexOf(excerpt, StringComparison.Ordinal);
            // A second occurrence means the excerpt cannot tell which place it names, so it gives
            // no region; the search starts one past the first hit, which lets overlapping repeats
            // count.
            return at >= 0
                && (at + 1 >= CurrentText.Length || CurrentText.IndexOf(excerpt, at + 1, StringComparison.Ordinal) < 0)
                    ? new ProseAnchor(ProseAnchorTier.Approximate, at, excerpt.Length)
                    : null;
        }

        /// <summary>
        /// Bracket the edit with its common prefix and suffix, and match what survives in
        /// the middle line by line, so an inserted or revised passage is never matched
        /// through by luck - the wording a character happens to share with the old still
        /// draft.
        /// </summary>
        static IReadOnlyList<ProseSurvivingRun> FindSurvivingRuns(String original, String current)
        {
            // With either text empty there is nothing to share, so every span falls back to its
            // excerpt.
            if (original.Length == 0 || current.Length == 0)
            {
                return Array.Empty<ProseSurvivingRun>();
            }

            var boundCharacters = Math.Min(original.Length, current.Length);
            var prefix = 0;
            while (prefix < boundCharacters && original[prefix] == current[prefix])
            {
                prefix++;
            }

            var suffix = 0;
            // The suffix scan stops at what is left after the prefix, so prefix and suffix never
            // overlap; comparing "abab" with "ab" gives prefix 2 and suffix 0.
            while (suffix < boundCharacters - prefix
                && original[original.Length - 1 - suffix] == current[current.Length - 1 - suffix])
            {
                suffix++;
            }

            var runs = new List<ProseSurvivingRun>();
            if (prefix > 0)
            {
                runs.Add(new ProseSurvivingRun(0, 0, prefix));
            }

            // Line matches are added between the prefix and suffix runs, which keeps the list in
            // original-text order, as the merge and the mapping scan expect.
            AddLineMatchedRuns(runs, original, current, prefix, suffix);
            if (suffix > 0)
            {
                runs.Add(new ProseSurvivingRun(original.Length - suffix, current.Length - suffix, suffix));
            }

            return MergeContiguous(runs);
        }

        /// <summary>Match the two middles line by line and emit every line of the common subsequence as a run.</summary>
        static void AddLineMatchedRuns(List<ProseSurvivingRun> runs, String original, String current, Int32 prefix, Int32 suffix)
        {
            var originalLines = LineSegments(original, prefix, original.Length - suffix);
            var currentLines = LineSegments(current, prefix, current.Length - suffix);
            // Only the middle between prefix and suffix is matched; when either middle is empty,
            // the edit was a pure insertion or deletion and the two bracket runs carry everything.
            if (originalLines.Count == 0 || currentLines.Count == 0)
            {
                return;
            }

            var originalTexts = originalLines.ConvertAll(line => original.Substring(line.Start, line.Length));
            var currentTexts = currentLines.ConvertAll(line => current.Substring(line.Start, line.Length));
            var matches = new List<System.ValueTuple<Int32, Int32>>();
            LcsMatcher.FindMatches(originalTexts, 0, originalTexts.Count, currentTexts, 0, currentTexts.Count, matches);

            foreach (var (left, right) in matches)
            {
                var line = originalLines[left];
                // A zero-length segment would add a run that covers nothing.
                if (line.Length != 0)
                {
                    runs.Add(new ProseSurvivingRun(line.Start, currentLines[right].Start, line.Length));
                }
            }
        }

        static List<(Int32 Start, Int32 Length)> LineSegments(String text, Int32 start, Int32 end)
        {
            var segments = new List<System.ValueTuple<Int32, Int32>>();
            for (var lineStart = start; lineStart < end;)
            {
                var newline = text.IndexOf('\n', lineStart);
                // Each segment keeps its own line break, so matched lines sit back to back and
                // merge into one run; a final line with no break ends at the middle's boundary.
                var lineEnd = newline >= 0 && newline < end ? newline + 1 : end;
                segments.Add((lineStart, lineEnd - lineStart));
                lineStart = lineEnd;
            }

            return segments;
        }

        static IReadOnlyList<ProseSurvivingRun> MergeContiguous(List<ProseSurvivingRun> runs)
        {
            // With one run or none there is nothing to join, and the list is returned as it is.
            if (runs.Count <= 1)
            {
                return runs;
            }

            var merged = new List<ProseSurvivingRun>(runs.Count) { runs[0] };
            for (var i = 1; i < runs.Count; i++)
            {
                var previous = merged[merged.Count - 1];
                var next = runs[i];
                // Runs join only when they touch in both texts at once; runs adjacent in one text
                // but shifted in the other stay separate.
                if (previous.OriginalEnd == next.OriginalStart && previous.CurrentEnd == next.CurrentStart)
                {
                    merged[merged.Count - 1] = previous with { Length = previous.Length + next.Length };
                }
                else
                {
                    merged.Add(next);
                }
            }

            return merged;
        }
    }
}
