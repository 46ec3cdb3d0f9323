/*
 * Records for a beta-review scorecard. Rows pair a timeline and level with a response target and a
 * jump command, and groups gather rows under a level name with a count label. Blanks wrap a row
 * with missing-answer text and a required flag, and gap groups combine blanks with rows that have
 * no answers under a heading. Each record redeclares its positional parameters as init properties
 * set from those parameters.
 */
using Elvoro.AvaloniaUI.BetaReading;
using System.Windows.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaReviewScorecardRowVm(
    Guid TimelineId,
    string TimelineName,
    string LevelKey,
    string LevelName,
    BetaReviewTargetVm Response,
    ICommand JumpCommand)
{
    public Guid TimelineId { get; init; } = TimelineId;
    public string TimelineName { get; init; } = TimelineName;
    public string LevelKey { get; init; } = LevelKey;
    public string LevelName { get; init; } = LevelName;
    public BetaReviewTargetVm Response { get; init; } = Response;
    public ICommand JumpCommand { get; init; } = JumpCommand;
}

public sealed record BetaReviewScorecardGroupVm(
    string LevelName,
    IReadOnlyList<BetaReviewScorecardRowVm> Rows)
{
    public string LevelName { get; init; } = LevelName;
    public IReadOnlyList<BetaReviewScorecardRowVm> Rows { get; init; } = Rows;
    /// <summary>
    /// Only a count of exactly one takes the singular, so 3 rows give "3 responses" and 0 rows give
    /// "0 responses".
    /// </summary>
    public string CountText => Rows.Count == 1 ? "1 response" : $"{Rows.Count} responses";
}

public sealed record BetaReviewBlankVm(
    BetaReviewScorecardRowVm Row,
    string MissingText,
    string FullMissingText,
    bool IsRequired)
{
    public BetaReviewScorecardRowVm Row { get; init; } = Row;
    public string MissingText { get; init; } = MissingText;
    public string FullMissingText { get; init; } = FullMissingText;
    public bool IsRequired { get; init; } = IsRequired;
    public string TargetTitle => Row.Response.Title;
    /// <summary>
    /// Empty parts are dropped before joining, so level "Act I" with an empty story path gives "Act
    /// I", and both empty give "", which makes HasTargetContext false.
    /// </summary>
    public string TargetContext => string.Join(" · ", new[] { Row.LevelName, Row.Response.StoryPath }
        .Where(part => part.Length > 0));
    public bool HasTargetContext => TargetContext.Length > 0;
    public bool HasFullMissingText => FullMissingText.Length > 0;
}

public sealed record BetaReviewGapGroupVm(
    string Heading,
    IReadOnlyList<BetaReviewBlankVm> Blanks,
    IReadOnlyList<BetaReviewScorecardRowVm> UntouchedRows)
{
    public string Heading { get; init; } = Heading;
    public IReadOnlyList<BetaReviewBlankVm> Blanks { get; init; } = Blanks;
    public IReadOnlyList<BetaReviewScorecardRowVm> UntouchedRows { get; init; } = UntouchedRows;
    public bool HasBlanks => Blanks.Count > 0;
    public bool HasUntouched => UntouchedRows.Count > 0;
    /// <summary>
    /// The first row's level name is read only when there is at least one row, so an empty list
    /// passes string.Empty instead of indexing past the end.
    /// </summary>
    public string UntouchedText => BetaReviewCompletionText.WithoutAnswers(UntouchedRows.Count,
        UntouchedRows.Count > 0 ? UntouchedRows[0].LevelName : string.Empty);
}
