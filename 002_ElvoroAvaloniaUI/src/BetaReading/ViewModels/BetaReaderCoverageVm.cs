/*
 * Turns counts of covered scenes, responses and comments into display text, using singular wording
 * for exactly one and grouped N0 numbers otherwise.
 */
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaReaderCoverageVm(
    int CoveredCount,
    int TotalCount,
    int ResponseCount,
    int CommentCount)
{
    public string ScenesText =>
        TotalCount == 1
            ? $"{CoveredCount:N0} of 1 scene"
            : $"{CoveredCount:N0} of {TotalCount:N0} scenes";

    /// <summary>
    /// For example 3, 10, 1, 0 reads "3 of 10 scenes · 1 response · 0 comments"; zero takes the
    /// plural.
    /// </summary>
    public string CoverageText =>
        $"{ScenesText} · {(ResponseCount == 1 ? "1 response" : $"{ResponseCount:N0} responses")} · {(CommentCount == 1 ? "1 comment" : $"{CommentCount:N0} comments")}";

    public bool HasGaps =>
        CoveredCount < TotalCount;
}
