using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One of the author's questions as the reviewer answers it: the prompt and the reviewer's answer text.
/// </summary>
public sealed partial class BetaReviewQuestionVm : ObservableObject
{
    public BetaReviewQuestionVm(Guid questionId, string prompt)
    {
        QuestionId = questionId;
        Prompt = prompt ?? string.Empty;
    }

    public Guid QuestionId { get; }

    public string Prompt { get; }

    /// <summary>The reviewer's answer; blank until typed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnswered))]
    private string _answer = string.Empty;

    /// <summary>A whitespace-only answer counts as no answer.</summary>
    public bool IsAnswered => !string.IsNullOrWhiteSpace(Answer);
}
