/*
 * Turns a text string plus its formatting runs into Fountain screenplay text. ToFountain splits
 * the text into paragraphs, gives each a structural kind from ParagraphAxes.Structural, and
 * filters the runs down to the inline ones. For each paragraph it writes a one- or two-newline
 * separator chosen by NeedsBlankLineBefore, then passes the paragraph to a per-kind writer. Each
 * writer adds any Fountain forcing prefix or brackets, then calls AppendInline to copy the text
 * with emphasis markers. ClipInline first converts the runs to paragraph-local offsets. All
 * members are static; the only mutable state is the StringBuilder passed down each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text
{
    /// <summary>
    /// Serializes the Script's authoritative (text + sealed SemanticFormat) into Fountain
    /// text as a single transient operation. Each paragraph is written by its structural
    /// kind (scene break, scene heading, character, dialogue, parenthetical, transition),
    /// anything else as action; inline bold, italic and underline runs become Fountain
    /// emphasis markers.
    /// </summary>
    public static class FountainSerializer
    {
        private const string BoldMarker = "**";
        private const string ItalicMarker = "*";
        private const string UnderlineMarker = "_";

        /// <summary>
        /// Matched as a case-insensitive prefix with no word boundary, so any text whose first
        /// letters are one of these counts as starting with a slug.
        /// </summary>
        private static readonly string[] SceneHeadingSlugStarts = { "INT", "EXT", "EST", "I/E" };

        private const string SceneHeadingForcedPrefix = ". ";
        private const string ForcedTransitionPrefix = "> ";
        private const string TransitionSuffix = "TO:";
        private const string ForceActionMarker = "!";
        private const string CenteredOpen = ">";
        private const string CenteredClose = "<";
        private const string SceneBreakGlyph = "* * *";

        // Fixed open/close nesting order: bold outermost, then italic, strikethrough,
        // underline. Strikethrough has no Fountain marker and is written as nothing.
        private static readonly FormatKind[] InlineKindOrder =
        {
            FormatKind.Bold,
            FormatKind.Italic,
            FormatKind.Strikethrough,
            FormatKind.Underline,
        };

        /// <summary>
        /// Serializes the authoritative (<paramref name="text"/> + sealed
        /// <paramref name="runs"/>) as Fountain text. Partition: a paragraph is a
        /// structural paragraph iff its span is covered by a single structural rung,
        /// else an action paragraph carrying sealed inline runs.
        /// </summary>
        public static string ToFountain(string text, IReadOnlyList<FormatRun> runs)
        {
            ArgumentNullException.ThrowIfNull(text);
            ArgumentNullException.ThrowIfNull(runs);

            var paragraphs = FormatRangeMath.EnumerateParagraphs(text, 0, text.Length);
            // One kind per paragraph, index-aligned with paragraphs; a kind that matches no case
            // in AppendParagraph is written as action.
            var structuralKinds = paragraphs
                .Select(paragraph => ParagraphAxes.Structural(runs, paragraph))
                .ToList();

            // Filtered once and reused for every paragraph; ClipInline scans this whole list per
            // paragraph.
            var inlineRuns = runs
                .Where(run => FormatKinds.IsInline(run.Kind))
                .ToList();

            var builder = new StringBuilder();
            // Null before the first paragraph, but it is only read when index > 0.
            FormatKind? previousKind = null;
            for (var index = 0; index < paragraphs.Count; index++)
            {
                var current = structuralKinds[index];
                if (index > 0)
                {
                    // The separator goes before each paragraph except the first, so the output has
                    // no trailing newline.
                    builder.Append(NeedsBlankLineBefore(previousKind, current) ? "\n\n" : "\n");
                }

                AppendParagraph(builder, text, paragraphs[index], current, inlineRuns);
                previousKind = current;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Trace: Character then Dialogue gives false (single newline), Action then Dialogue gives
        /// true, Dialogue then Action gives true, and Action then Action gives false. A current
        /// Character, SceneHeading or Transition returns true before the pairing rule is reached.
        /// </summary>
        private static bool NeedsBlankLineBefore(FormatKind? previous, FormatKind? current)
        {
            if (current == FormatKind.SceneBreak || previous == FormatKind.SceneBreak)
            {
                return true;
            }

            var currentIsNonAction = current is FormatKind.SceneHeading
                or FormatKind.Character
                or FormatKind.Transition;
            if (currentIsNonAction)
            {
                return true;
            }

            // Scene headings and transitions must also be followed by a blank line.
            if (previous is FormatKind.SceneHeading or FormatKind.Transition)
            {
                return true;
            }

            // Parenthetical and Dialogue only glue to a preceding cue or dialogue line; leaving
            // that group in either direction needs a blank line.
            var previousIsCharacterPair = previous is FormatKind.Character or FormatKind.Dialogue or FormatKind.Parenthetical;
            var currentIsCharacterPair = current is FormatKind.Dialogue or FormatKind.Parenthetical;
            return currentIsCharacterPair ? !previousIsCharacterPair : previousIsCharacterPair;
        }

        private static void AppendParagraph(
            StringBuilder builder,
            string text,
            ParagraphRange paragraph,
            FormatKind? structuralKind,
            List<FormatRun> inlineRuns)
        {
            switch (structuralKind)
            {
                case FormatKind.SceneBreak:
                    // Produces ">* * *<", the glyph wrapped in centered-text markers.
                    builder.Append(CenteredOpen).Append(SceneBreakGlyph).Append(CenteredClose);
                    break;

                case FormatKind.SceneHeading:
                    AppendSceneHeading(builder, text, paragraph, inlineRuns);
                    break;

                case FormatKind.Character:
                    // Fountain wants the cue uppercase: render it uppercased, inline
                    // runs retrofitted.
                    AppendInline(builder, Raw(text, paragraph).ToUpperInvariant(), ClipInline(paragraph, inlineRuns));
                    break;

                case FormatKind.Transition:
                    AppendTransition(builder, text, paragraph, inlineRuns);
                    break;

                case FormatKind.Parenthetical:
                    AppendParenthetical(builder, text, paragraph, inlineRuns);
                    break;

                case FormatKind.Dialogue:
                    AppendInline(builder, Raw(text, paragraph), ClipInline(paragraph, inlineRuns));
                    break;

                default:
                    AppendAction(builder, text, paragraph, inlineRuns);
                    break;
            }
        }

        private static void AppendSceneHeading(
            StringBuilder builder,
            string text,
            ParagraphRange paragraph,
            List<FormatRun> inlineRuns)
        {
            var raw = Raw(text, paragraph);
            // A heading without a recognised slug gets ". ", so "Kitchen" is written as ".
            // KITCHEN".
            if (!StartsWithSceneHeadingSlug(raw))
            {
                builder.Append(SceneHeadingForcedPrefix);
            }

            // Scene headings are rendered uppercased, inline runs retrofitted.
            AppendInline(builder, raw.ToUpperInvariant(), ClipInline(paragraph, inlineRuns));
        }

        private static void AppendTransition(
            StringBuilder builder,
            string text,
            ParagraphRange paragraph,
            List<FormatRun> inlineRuns)
        {
            // Uppercased before the suffix test, so "Cut to:" passes unchanged as "CUT TO:", while
            // "Fade out." becomes "> FADE OUT.".
            var raw = Raw(text, paragraph).ToUpperInvariant();
            if (!raw.EndsWith(TransitionSuffix, StringComparison.Ordinal))
            {
                builder.Append(ForcedTransitionPrefix);
            }

            AppendInline(builder, raw, ClipInline(paragraph, inlineRuns));
        }

        private static void AppendParenthetical(
            StringBuilder builder,
            string text,
            ParagraphRange paragraph,
            List<FormatRun> inlineRuns)
        {
            // The writer's brackets are carried, never doubled: add them only when the
            // span isn't already self-wrapped.
            var raw = Raw(text, paragraph);
            // "(quietly)" is written as is, while "quietly" becomes "(quietly)". The added
            // brackets sit outside AppendInline, so the run offsets still line up with raw.
            var selfWrapped = raw.StartsWith("(", StringComparison.Ordinal)
                && raw.EndsWith(")", StringComparison.Ordinal);
            if (!selfWrapped)
            {
                builder.Append('(');
            }

            AppendInline(builder, raw, ClipInline(paragraph, inlineRuns));
            if (!selfWrapped)
            {
                builder.Append(')');
            }
        }

        private static void AppendAction(
            StringBuilder builder,
            string text,
            ParagraphRange paragraph,
            List<FormatRun> inlineRuns)
        {
            var raw = Raw(text, paragraph);
            // A leading "!" stops the line being read as another element.
            if (NeedsForceAction(raw))
            {
                builder.Append(ForceActionMarker);
            }

            AppendInline(builder, raw, ClipInline(paragraph, inlineRuns));
        }

        private static bool NeedsForceAction(string text)
        {
            // An empty paragraph gets no marker.
            if (text.Length == 0)
            {
                return false;
            }

            // An action line beginning with a slug prefix would otherwise be read as a scene
            // heading.
            if (StartsWithSceneHeadingSlug(text))
            {
                return true;
            }

            // All-caps text with at least one letter, such as "BANG!", is forced to "!BANG!"; text
            // with no letters, such as "123", is left alone.
            var hasLetter = text.Any(char.IsLetter);
            return hasLetter && !text.Any(char.IsLower);
        }

        private static bool StartsWithSceneHeadingSlug(string raw)
        {
            foreach (var slug in SceneHeadingSlugStarts)
            {
                // The length guard stops texts shorter than the slug from matching.
                if (raw.Length >= slug.Length
                    && string.Compare(raw, 0, slug, 0, slug.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        // Walks character positions 0..length, inserting markers in the fixed nesting
        // order: at each position, close kinds that END here (reverse open order,
        // inner before outer), then open kinds that BEGIN here (open order).
        private static void AppendInline(
            StringBuilder builder,
            string displayText,
            List<(int Start, int End, FormatKind Kind)> localRuns)
        {
            // Position runs up to length inclusive so that runs ending at the paragraph's end
            // still close after the last character.
            var length = displayText.Length;
            for (var position = 0; position <= length; position++)
            {
                // Trace for "abcd" with bold [0,4) and italic [0,2): position 0 opens "**" then
                // "*", position 2 closes "*", and position 4 closes "**", giving "***ab*cd**".
                foreach (var kind in InlineKindOrder.Reverse())
                {
                    foreach (var run in localRuns)
                    {
                        if (run.End == position && run.Kind == kind)
                        {
                            builder.Append(Marker(kind));
                        }
                    }
                }

                foreach (var kind in InlineKindOrder)
                {
                    foreach (var run in localRuns)
                    {
                        if (run.Start == position && run.Kind == kind)
                        {
                            builder.Append(Marker(kind));
                        }
                    }
                }

                // The final pass at position == length only emits closing and opening markers,
                // never a character.
                if (position < length)
                {
                    builder.Append(displayText[position]);
                }
            }
        }

        /// <summary>
        /// Strikethrough and any other kind map to an empty string, so they leave no trace in the
        /// output.
        /// </summary>
        private static string Marker(FormatKind kind) => kind switch
        {
            FormatKind.Bold => BoldMarker,
            FormatKind.Italic => ItalicMarker,
            FormatKind.Underline => UnderlineMarker,
            _ => string.Empty,
        };

        private static List<(int Start, int End, FormatKind Kind)> ClipInline(
            ParagraphRange paragraph,
            List<FormatRun> inlineRuns)
        {
            var clipped = new List<(int Start, int End, FormatKind Kind)>();
            foreach (var run in inlineRuns)
            {
                // Example: run [5,20) on paragraph [10,15) clips to [10,15) and is stored as local
                // (0,5).
                var start = Math.Max(run.Start, paragraph.Start);
                var end = Math.Min(run.End, paragraph.End);
                // Runs that miss the paragraph or only touch its edge end up with end <= start and
                // are dropped.
                if (end > start)
                {
                    clipped.Add((start - paragraph.Start, end - paragraph.Start, run.Kind));
                }
            }

            return clipped;
        }

        /// <summary>
        /// Both ends are absolute offsets into text, with End exclusive.
        /// </summary>
        private static string Raw(string text, ParagraphRange paragraph)
            => text.Substring(paragraph.Start, paragraph.End - paragraph.Start);
    }
}
