using Avalonia.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Per-question answer tabs in the anchored popout. Neutral strings out; intent rides
/// on property names.
/// </summary>
public sealed record BetaQuestionAnswerVm(
    string ReaderName,
    IBrush SwatchBrush,
    string Text,
    Elvoro.AppDomain.BetaReading.BetaFeedbackDisposition Disposition,
    System.Windows.Input.ICommand SetDispositionCommand,
    string DispositionNote = "",
    System.Windows.Input.ICommand? SetDispositionNoteCommand = null) : IBetaFeedbackDispositionRow
{
    /// <summary>
    /// Mirrors the annotation row's disposition flag: None means the writer has made no decision
    /// yet, so the stamp chip stays hidden.
    /// </summary>
    public bool HasDisposition =>
        Disposition != Elvoro.AppDomain.BetaReading.BetaFeedbackDisposition.None;

    /// <summary>
    /// Empty for None; bind it only behind the disposition flag so no blank chip appears.
    /// </summary>
    public string DispositionLabel =>
        BetaFeedbackDispositionDisplay.Label(Disposition);

    /// <summary>
    /// Returns a neutral grey for None, so the brush never needs a null check.
    /// </summary>
    public IBrush DispositionBrush =>
        BetaFeedbackDispositionDisplay.Brush(Disposition);
}
