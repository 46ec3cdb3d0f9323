using System;
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Đ.2.2.16 — one beta question as it appears inside a completed reader's
/// expansion (<see cref="ReaderResponseRowVm.Questions"/>). Writer-facing: it
/// carries the full question text and the story slice the question was asked at.
/// </summary>
public sealed record BetaQuestionCardVm(
    Guid QuestionId,
    string Prompt,
    string ScopeText,
    IReadOnlyList<BetaQuestionAnswerVm> Answers)
{
    /// <summary>“N answer(s)” — lets a card with no answers read cleanly.</summary>
    public string AnswerCountText => Answers.Count == 1
        ? "1 answer"
        : $"{Answers.Count:N0} answers";

    /// <summary>True when there is a scope text to show.</summary>
    public bool HasScopeText => ScopeText.Length > 0;
}
