/*
 * Turns a shared list of document-offset format runs into per-line visual styling for the editor,
 * without editing the document text. For each line it clips the runs to the line and splits the
 * line at every run start and end. For each resulting slice it gathers the kinds of all runs
 * covering it, and Apply merges those kinds into the slice's typeface, decorations, foreground and
 * font size. The provider is called again for every colorized line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.VisualCore.Text;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;

namespace Elvoro.AvaloniaUI.Text.Colorizers;

/// <summary>
/// Applies inline character/block formatting to the editor's document-backed text.
/// Rendering consumes <see cref="FormatRun"/> ranges without changing document text.
/// </summary>
public sealed class FormatColorizer : DocumentColorizingTransformer {
    private readonly Func<IReadOnlyList<FormatRun>> _runsProvider;

    public FormatColorizer(Func<IReadOnlyList<FormatRun>> runsProvider) {
        _runsProvider = runsProvider;
    }

    protected override void ColorizeLine(DocumentLine line) {
        if (line.Length == 0) {
            return;
        }
        IReadOnlyList<FormatRun> runs = _runsProvider();
        if (runs.Count == 0) {
            return;
        }

        int lineStart = line.Offset;
        int lineEnd = line.EndOffset;
        List<(int Start, int End, FormatKind Kind, string ColorHex)> segments = new();
        foreach (FormatRun run in runs) {
            // Clip each run to [lineStart, lineEnd); a run that lies elsewhere or only touches the
            // line edge gives an empty interval and is dropped.
            int segmentStart = Math.Max(run.Start, lineStart);
            int segmentEnd = Math.Min(run.End, lineEnd);
            if (segmentEnd > segmentStart) {
                segments.Add((segmentStart, segmentEnd, run.Kind, run.ColorHex));
            }
        }
        if (segments.Count == 0) {
            return;
        }

        // Every clipped start and end becomes a boundary, so each slice between neighbouring
        // boundaries lies wholly inside or wholly outside each segment, which makes the
        // containment test below exact. Example: Bold [0,10) and Italic [5,15) give boundaries
        // 0,5,10,15 and slices Bold, Bold+Italic, Italic.
        SortedSet<int> boundaries = new();
        foreach ((int start, int end, FormatKind _, string _) in segments) {
            boundaries.Add(start);
            boundaries.Add(end);
        }
        List<int> boundaryList = boundaries.ToList();
        for (int i = 0; i < boundaryList.Count - 1; i++) {
            int segmentStart = boundaryList[i];
            int segmentEnd = boundaryList[i + 1];
            List<(int Start, int End, FormatKind Kind, string ColorHex)> covering = segments
                .Where(segment => segment.Start <= segmentStart && segment.End >= segmentEnd)
                .ToList();
            // A slice in a gap between runs has no covering segment and keeps its default styling.
            if (covering.Count == 0) {
                continue;
            }

            List<FormatKind> kinds = covering.Select(segment => segment.Kind).ToList();
            // FirstOrDefault on a tuple yields the default tuple when no covering segment is
            // TextColor, so the colour is null then; with several, the first in run order wins.
            string? textColorHex = covering.FirstOrDefault(segment => segment.Kind == FormatKind.TextColor).ColorHex;
            ChangeLinePart(segmentStart, segmentEnd, element => Apply(element, kinds, textColorHex));
        }
    }

    private static void Apply(VisualLineElement element, IReadOnlyList<FormatKind> kinds, string? textColorHex) {
        Typeface original = element.TextRunProperties.Typeface;
        // Heading1 and Heading2 also force bold, and the typeface is replaced only when weight or
        // style actually changes.
        FontWeight weight = IsBold(kinds) ? FontWeight.Bold : original.Weight;
        FontStyle style = IsItalic(kinds) ? FontStyle.Italic : original.Style;
        if (weight != original.Weight || style != original.Style) {
            element.TextRunProperties.SetTypeface(new Typeface(original.FontFamily, style, weight, original.Stretch));
        }

        bool strikethrough = kinds.Contains(FormatKind.Strikethrough);
        bool underline = kinds.Contains(FormatKind.Underline);
        if (strikethrough || underline) {
            // Decorations already on the element are copied in first so they are kept rather than
            // replaced.
            TextDecorationCollection decorations = new TextDecorationCollection();
            TextDecorationCollection? existing = element.TextRunProperties.TextDecorations;
            if (existing is not null) {
                decorations.AddRange(existing);
            }
            if (strikethrough) {
                decorations.AddRange(TextDecorations.Strikethrough);
            }
            if (underline) {
                decorations.AddRange(TextDecorations.Underline);
            }
            element.TextRunProperties.SetTextDecorations(decorations);
        }

        if (BrushCache.TryParseColor(textColorHex, out Color color)) {
            element.TextRunProperties.SetForegroundBrush(BrushCache.GetSolidBrush(color));
        }

        double? scale = Elvoro.AvaloniaUI.Text.Rendering.TextRenderMetrics.StructuralScale(kinds);
        if (scale != 1d) {
            element.TextRunProperties.SetFontRenderingEmSize(element.TextRunProperties.FontRenderingEmSize * scale.Value);
        }
    }

    private static bool IsBold(IReadOnlyList<FormatKind> kinds) =>
        kinds.Contains(FormatKind.Bold) ||
        kinds.Contains(FormatKind.Heading1) || kinds.Contains(FormatKind.Heading2);

    private static bool IsItalic(IReadOnlyList<FormatKind> kinds) =>
        kinds.Contains(FormatKind.Italic);
}
