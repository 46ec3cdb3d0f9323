using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One passage the reviewer marked in a scene's manuscript: its span and excerpt, the reviewer's note on it
/// and the reaction stamped on it.
/// </summary>
public sealed partial class BetaReviewAnnotationVm : ObservableObject, IBetaFeedbackReaderMarkRow
{
    public BetaReviewAnnotationVm(Guid annotationId, Guid sceneId, int start, int length, string excerpt, ICommand removeCommand)
    {
        AnnotationId = annotationId;
        SceneId = sceneId;
        _start = start;
        _length = length;
        _excerpt = excerpt ?? string.Empty;
        RemoveCommand = removeCommand;
    }

    public Guid AnnotationId { get; }

    public Guid SceneId { get; }

    /// <summary>Removes this mark; the command's parameter is the mark itself.</summary>
    public ICommand RemoveCommand { get; }

    [ObservableProperty]
    private int _start;

    [ObservableProperty]
    private int _length;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExcerptText))]
    private string _excerpt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasComment), nameof(IsReactionOnly), nameof(HoverSummary))]
    private string _comment = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReaction), nameof(IsReactionOnly), nameof(HoverSummary), nameof(ReactionLabel), nameof(ReactionGlyph))]
    private BetaFeedbackReaction _reaction;

    /// <summary>The marked passage as quoted back to the reviewer.</summary>
    public string ExcerptText => $"\u201C{Excerpt}\u201D";

    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

    public bool HasReaction => Reaction.IsStamped();

    /// <summary>The stamp's reader-facing word; empty while no reaction is stamped.</summary>
    public string ReactionLabel => BetaFeedbackReaderVocabularyDisplay.Label(Reaction);

    /// <summary>The stamp's glyph; empty while no reaction is stamped.</summary>
    public string ReactionGlyph => BetaFeedbackReaderVocabularyDisplay.Glyph(Reaction);

    /// <summary>A stamp with no note; drawn fainter over the prose.</summary>
    public bool IsReactionOnly => HasReaction && !HasComment;

    /// <summary>
    /// The one line a mark shows where marks overlap: its reaction and its note, or its excerpt when it
    /// carries neither.
    /// </summary>
    public string HoverSummary
    {
        get
        {
            var parts = new List<string>();
            if (HasReaction)
                parts.Add(BetaFeedbackReaderVocabularyDisplay.Label(Reaction));
            if (HasComment)
                parts.Add(Comment.Trim());
            return parts.Count > 0 ? string.Join(" · ", parts) : ExcerptText;
        }
    }
}
