using System.Windows.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;

public sealed record SceneFeedbackMetricRow(string Name, string Average, string Detail);

public sealed record SceneFeedbackCommentRow(
    string ReaderName,
    string RoundName,
    string Text,
    string Initial,
    BetaFeedbackDisposition Disposition,
    ICommand SetDispositionCommand,
    string DispositionNote = "",
    ICommand? SetDispositionNoteCommand = null)
    : IBetaFeedbackDispositionRow, IBetaFeedbackReaderMarkRow
{
    /// <summary>
    /// Comment rows carry no reader reaction; these fixed values satisfy
    /// IBetaFeedbackReaderMarkRow.
    /// </summary>
    public BetaFeedbackReaction Reaction => BetaFeedbackReaction.None;
    public bool HasReaction => false;
    public string ReactionLabel => string.Empty;
    public string ReactionGlyph => string.Empty;
    /// <summary>
    /// None (not yet triaged) counts as not yet handled, so any other disposition marks the comment as dealt with.
    /// </summary>
    public bool HasDisposition => Disposition != BetaFeedbackDisposition.None;
    public string DispositionLabel => BetaFeedbackDispositionDisplay.Label(Disposition);
    public IBrush DispositionBrush => BetaFeedbackDispositionDisplay.Brush(Disposition);

    /// <summary>Whether a disposition note is set; public so the feedback panel's bindings reach it.</summary>
    public bool HasDispositionNote => DispositionNote.Length > 0;
}
