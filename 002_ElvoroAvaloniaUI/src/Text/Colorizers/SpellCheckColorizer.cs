/*
 * Draws a dashed red underline beneath words the spell checker rejects, but only while the enabled
 * provider returns true. Each line's text is tokenized, and each word is normalized and checked.
 * The rejected word ranges are cached by the exact line text, so identical lines and repaints of
 * unchanged lines skip checking. Ranges are relative to the line text and are shifted by the
 * line's document offset before painting.
 */
using System;
using System.Collections.Generic;
using Elvoro.Core.Text;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Elvoro.AvaloniaUI.Text.Spelling;

namespace Elvoro.AvaloniaUI.Text.Colorizers;

/// <summary>
/// Underlines misspelled words in the current editor surface. Misspellings are
/// computed per word and cached by line text.
/// </summary>
public sealed class SpellCheckColorizer : DocumentColorizingTransformer {
    private const int MaxCachedLineEntries = 500;
    private const double MisspellingStrokeThickness = 1.8d;
    private static readonly double[] MisspellingDashPattern = { 1.5d, 1.5d };

    private static readonly IBrush MisspellingBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0x38, 0x30));

    private readonly ISpellChecker _spellChecker;
    private readonly Func<TextDocument> _documentProvider;
    private readonly Func<bool> _isEnabledProvider;
    /// <summary>
    /// Keyed only by line text with ordinal comparison, so cached results stay as they are until
    /// InvalidateCache is called, even if what the checker accepts changes.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<WordRange>> _lineCache =
        new(StringComparer.Ordinal);

    public SpellCheckColorizer(ISpellChecker spellChecker, Func<TextDocument> documentProvider, Func<bool> isEnabledProvider) {
        _spellChecker = spellChecker;
        _documentProvider = documentProvider;
        _isEnabledProvider = isEnabledProvider;
    }

    public void InvalidateCache() => _lineCache.Clear();

    protected override void ColorizeLine(DocumentLine line) {
        if (line.Length == 0 || !_isEnabledProvider()) {
            return;
        }
        TextDocument document = _documentProvider();
        string lineText = document.GetText(line);

        if (!_lineCache.TryGetValue(lineText, out IReadOnlyList<WordRange>? misspellings)) {
            misspellings = ComputeMisspellings(lineText);
            // Once the cache holds 500 entries it is emptied all at once rather than evicting
            // single entries, and then the new line is stored.
            if (_lineCache.Count >= MaxCachedLineEntries) {
                _lineCache.Clear();
            }
            _lineCache[lineText] = misspellings;
        }
        if (misspellings.Count == 0) {
            return;
        }

        int lineStartOffset = line.Offset;
        foreach (WordRange wordRange in misspellings) {
            int start = lineStartOffset + wordRange.Start;
            ChangeLinePart(start, start + wordRange.Length, ApplyMisspellingDecoration);
        }
    }

    private IReadOnlyList<WordRange> ComputeMisspellings(string lineText) {
        List<WordRange>? result = null;
        foreach (WordRange wordRange in WordTokenizer.Tokenize(lineText)) {
            // The lookup uses the normalized form, but the stored range still points at the
            // original characters of the line.
            string normalizedWord = WordTokenizer.NormalizeForLookup(lineText.Substring(wordRange.Start, wordRange.Length));
            if (!_spellChecker.IsCorrect(normalizedWord)) {
                (result ??= new List<WordRange>()).Add(wordRange);
            }
        }

        // Lines with no misspellings share the empty array instead of allocating a list.
        return result ?? (IReadOnlyList<WordRange>)Array.Empty<WordRange>();
    }

    private static void ApplyMisspellingDecoration(VisualLineElement element) {
        // A new collection is built from the existing decorations plus the dashed underline, so
        // decorations already on the element are kept.
        TextDecorationCollection decorations = new TextDecorationCollection();
        TextDecorationCollection? existing = element.TextRunProperties.TextDecorations;
        if (existing is not null) {
            decorations.AddRange(existing);
        }

        decorations.Add(new TextDecoration {
            Location = TextDecorationLocation.Underline,
            Stroke = MisspellingBrush,
            StrokeThickness = MisspellingStrokeThickness,
            StrokeDashArray = new AvaloniaList<double>(MisspellingDashPattern)
        });
        element.TextRunProperties.SetTextDecorations(decorations);
    }
}
