using System.Windows.Input;

using Avalonia.Media;

using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One feedback comment row: `Context` is the document location of the comment, and `Comment` the remark itself.
/// </summary>
public sealed record BetaCommentVm(
	/// <summary>The reader's name — a label for the row.</summary>
	string ReaderName,
	/// <summary>The document location the remark refers to; an empty value means the remark concerns the document as a whole.
	/// When ContextOpenCommand is set the context can be opened; otherwise it is inert text.</summary>
	string Context,
	/// <summary>The remark itself.</summary>
	string Comment,
	/// <summary>The reader's identifying color — a swatch beside the label.</summary>
	IBrush? SwatchBrush,
	/// <summary>The author's own disposition of the remark, or None.</summary>
	BetaFeedbackDisposition Disposition,
	/// <summary>Writes the disposition for this remark; may be null.</summary>
	ICommand? SetDispositionCommand,
	/// <summary>Runs when the context is activated; null renders the context inert.</summary>
	ICommand? ContextOpenCommand = null,
	/// <summary>The author's optional note on the remark's disposition, defaulting empty.</summary>
	string DispositionNote = "",
	/// <summary>Writes the disposition note; may be null.</summary>
	ICommand? SetDispositionNoteCommand = null) : IBetaFeedbackDispositionRow, IBetaFeedbackReaderMarkRow
{
	/// <summary>HasContext — true when the remark refers to a document location; false when it is about the document as a whole.</summary>
	public bool HasContext => Context.Length > 0;

	/// <summary>HasContextOpenCommand — true when the context can be opened rather than being inert text.</summary>
	public bool HasContextOpenCommand => ContextOpenCommand != null;

	/// <summary>HasInertContext — true when there is a context but nothing can open it.</summary>
	public bool HasInertContext => HasContext && ContextOpenCommand == null;

	/// <summary>IBetaFeedbackReaderMarkRow - a comment carries no reaction.</summary>
	public BetaFeedbackReaction Reaction => BetaFeedbackReaction.None;
	/// <summary>IBetaFeedbackReaderMarkRow - a comment never carries a stamp.</summary>
	public bool HasReaction => false;
	/// <summary>IBetaFeedbackReaderMarkRow - no stamp on a comment, so the shared column has nothing to show.</summary>
	public string ReactionLabel => string.Empty;
	/// <summary>IBetaFeedbackReaderMarkRow - no stamp on a comment, so the shared column has nothing to show.</summary>
	public string ReactionGlyph => string.Empty;

	/// <summary>HasDisposition — true when the author has set a disposition, so the pill should show.</summary>
	public bool HasDisposition => Disposition != BetaFeedbackDisposition.None;

	/// <summary>DispositionLabel — the pill text, or empty when there is no disposition.</summary>
	public string DispositionLabel => BetaFeedbackDispositionDisplay.Label(Disposition);

	/// <summary>DispositionBrush — the pill fill, resolved from the disposition's themed brush resource.</summary>
	public IBrush? DispositionBrush => BetaFeedbackDispositionDisplay.Brush(Disposition);
}
