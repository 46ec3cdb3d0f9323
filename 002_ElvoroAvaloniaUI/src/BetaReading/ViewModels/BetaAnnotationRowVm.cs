using Avalonia.Media;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Text.Rendering;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One annotation, shaped for the Panel A card and the reader rail's
/// Preview. Neutral strings out; intent rides on property names. Carries the
/// annotation's id so a "jump to passage" can raise the artifact view's
/// selection request knowing which mark to select.
///
/// Comment-but-no-excerpt rows keep <see cref="QuotedExcerpt"/>'s quotes;
/// reaction-only rows mirror the canvas's
/// dashed mark degraded for no text span (<see cref="ExcerptWashBrush"/>).
///
/// The reader stamps — reaction and disposition — ride the
/// same row, each name-plated with its own glyph+label+hue chip.
/// </summary>
public sealed record BetaAnnotationRowVm(
    System.Guid AnnotationId,
    string ReaderName,
    IBrush SwatchBrush,
    string Excerpt,
    string Comment,
    int Start,
    BetaFeedbackReaction Reaction,
    BetaFeedbackDisposition Disposition,
    System.Windows.Input.ICommand SetDispositionCommand,
    System.Windows.Input.ICommand? OpenCommand = null,
    string DispositionNote = "",
    System.Windows.Input.ICommand? SetDispositionNoteCommand = null) : IBetaFeedbackReaderMarkRow, IBetaFeedbackDispositionRow
{
    /// <summary>The excerpt in typographic quotes; the quotes stay even when
    /// the excerpt is empty.</summary>
    public string QuotedExcerpt => "“" + Excerpt + "”";

    /// <summary>Whether the row carries a comment to show beneath the quote.</summary>
    public bool HasComment => Comment.Length > 0;

    /// <summary>A reaction with no comment — a drive-by stamp: the
    /// reader brings no words, so the panel reads just the chip.</summary>
    public bool IsReactionOnly => Reaction.IsStamped() && !HasComment;

    /// <summary>Whether the row carries a reaction stamp.</summary>
    public bool HasReaction => Reaction.IsStamped();
    /// <summary>The stamp's reader-facing label ("Confused"); empty for None — guard
    /// on <see cref="HasReaction"/>.</summary>
    public string ReactionLabel => BetaFeedbackReaderVocabularyDisplay.Label(Reaction);
    /// <summary>The stamp's glyph — the chip's redundant channel alongside its colour
    /// and words; empty for None.</summary>
    public string ReactionGlyph => BetaFeedbackReaderVocabularyDisplay.Glyph(Reaction);

    /// <summary>
    /// True only when an open command was supplied; the command defaults to null, so rows built
    /// without one hide their open affordance rather than bind to a missing command. Bind
    /// visibility here instead of testing the command in markup, matching how the other Has* flags
    /// guard their labels. This flag has nothing to do with the disposition stamp, which carries
    /// its own command and is always supplied.
    /// </summary>
    public bool HasOpenCommand => OpenCommand is not null;

    /// <summary>Whether the row carries a disposition stamp.</summary>
    public bool HasDisposition => Disposition != BetaFeedbackDisposition.None;
    /// <summary>The stamp's label ("Fixed"); empty for None — guard on
    /// <see cref="HasDisposition"/>.</summary>
    public string DispositionLabel => BetaFeedbackDispositionDisplay.Label(Disposition);
    /// <summary>The stamp's hue brush; a neutral grey for None.</summary>
    public IBrush DispositionBrush => BetaFeedbackDispositionDisplay.Brush(Disposition);

    /// <summary>The tinted backdrop for the inset Excerpt box — the same hue the
    /// reader marks on the Thread, so the box reads as the excerpt's setting.
    /// A reaction-only row has no excerpt span but still gets a faint wash.</summary>
    public IBrush ExcerptWashBrush => ReaderMarkWash.BrushFor(false, IsReactionOnly, false);
}
