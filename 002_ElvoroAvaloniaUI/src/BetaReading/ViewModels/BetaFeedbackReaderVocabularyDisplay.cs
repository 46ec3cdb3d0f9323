using Avalonia.Media;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Display words for a reader's reaction (the closed word, the SVG file, and the accent brush), the same
/// spelling wherever reactions show.
/// </summary>
public static class BetaFeedbackReaderVocabularyDisplay
{
    /// <summary>The closed word a reader picks for a reaction.</summary>
    public static string Label(BetaFeedbackReaction reaction) => reaction switch
    {
        BetaFeedbackReaction.LovedIt => "Loved it",
        BetaFeedbackReaction.Confused => "Confused",
        BetaFeedbackReaction.FeltOff => "Felt off",
        _ => string.Empty,
    };

    /// <summary>The SVG file that draws a reaction, without its .svg extension.</summary>
    public static string Glyph(BetaFeedbackReaction reaction) => reaction switch
    {
        BetaFeedbackReaction.LovedIt => "heart",
        BetaFeedbackReaction.Confused => "question",
        BetaFeedbackReaction.FeltOff => "smiley-meh",
        _ => string.Empty,
    };

    /// <summary>The accent brush reactions are drawn with.</summary>
    public static IBrush ReactionBrush { get; } = ThemeBrush.Resolve("AccentTextFillColorSecondaryBrush");
}
