using System.Windows.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;

/// <summary>
/// One reader mark placed in a scene's feedback panel. It carries the reader's excerpt,
/// comment and reaction, where the mark sits in the prose, whether it overlaps the agreement,
/// and the disposition set on it.
/// </summary>
public sealed record SceneFeedbackMarkRow(
    System.Guid AnnotationId,
    string ReaderName,
    string RoundName,
    string Initial,
    string Excerpt,
    string Comment,
    ProseAnchorTier Tier,
    int Start,
    int Length,
    string Caveat,
    BetaFeedbackReaction Reaction,
    BetaFeedbackDisposition Disposition,
    ICommand SetDispositionCommand,
    bool IsInAgreement,
    string AgreementText,
    ICommand RevealCommand,
    string DispositionNote = "",
    ICommand? SetDispositionNoteCommand = null) : IBetaFeedbackDispositionRow, IBetaFeedbackReaderMarkRow
{
    /// <summary>The note attached to this row's disposition; empty by default.</summary>
    public string DispositionNote { get; init; } = DispositionNote;

    /// <summary>Sets this row's disposition note; null when none is offered.</summary>
    public ICommand? SetDispositionNoteCommand { get; init; } = SetDispositionNoteCommand;

    /// <summary>Whether there is agreement text to show.</summary>
    public bool HasAgreementText => AgreementText.Length > 0;

    /// <summary>
    /// Whether there is anywhere to take the reader to (<see cref="RevealCommand"/> may be null).
    /// </summary>
    public bool CanReveal => RevealCommand is not null;

    /// <summary>
    /// Whether there is a caveat to show. Caveat is never trimmed, so whitespace alone counts as a
    /// caveat. Caveat must not be null, because reading Length here would throw. The same holds for
    /// Comment, AgreementText and DispositionNote in the other Has checks.
    /// </summary>
    public bool HasCaveat => Caveat.Length > 0;

    /// <summary>Whether the mark carries a written comment.</summary>
    public bool HasComment => Comment.Length > 0;

    /// <summary>Whether a reaction has been stamped at all.</summary>
    public bool HasReaction => Reaction.IsStamped();

    /// <summary>The reader vocabulary's word for this mark's reaction.</summary>
    public string ReactionLabel => BetaFeedbackReaderVocabularyDisplay.Label(Reaction);

    /// <summary>The reader vocabulary's glyph for this mark's reaction.</summary>
    public string ReactionGlyph => BetaFeedbackReaderVocabularyDisplay.Glyph(Reaction);

    /// <summary>
    /// Only BetaFeedbackDisposition.None counts as unset, so any other value, including one added
    /// later, shows a disposition. DispositionLabel and DispositionBrush are computed whatever this
    /// returns.
    /// </summary>
    public bool HasDisposition => Disposition != BetaFeedbackDisposition.None;

    /// <summary>The display word for this row's disposition.</summary>
    public string DispositionLabel => BetaFeedbackDispositionDisplay.Label(Disposition);

    /// <summary>The brush for this row's disposition.</summary>
    public Avalonia.Media.IBrush DispositionBrush => BetaFeedbackDispositionDisplay.Brush(Disposition);

    /// <summary>Whether a disposition note is set; public so the feedback panel's bindings reach it.</summary>
    public bool HasDispositionNote => DispositionNote.Length > 0;
}
