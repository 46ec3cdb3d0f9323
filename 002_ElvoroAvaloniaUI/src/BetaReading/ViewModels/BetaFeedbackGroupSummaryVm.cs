/*
 * Represents one row of a feedback-group list and keeps its display text in step with its data.
 * The row kind comes from GroupId: a null id is the aggregate all-feedback row, Guid.Empty is the
 * no-group row, and any other id is a real group. Apply swaps in a new label, description and
 * tally. The change hooks then raise notifications for every computed text property that depends
 * on them. The IReorderNode members give the aggregate row a fixed id and let only renameable rows
 * be dragged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaFeedbackGroupTally(
    int ResponseCount,
    int ReaderCount,
    int CommentCount,
    int ReceiptCount,
    double? AverageScore,
    DateTimeOffset? LastImportedAt,
    int AnnotationCount = 0);

public sealed partial class BetaFeedbackGroupSummaryVm : ObservableObject, IReorderNode
{
    /// <summary>
    /// Reorder id used for the aggregate row, whose GroupId is null and so cannot supply one.
    /// </summary>
    public static readonly Guid AggregateRowReorderId =
        new("A11FEEDB-ACC0-4A11-9EED-BACC0FEEDBAC");

    public const string AllFeedbackRowKey = "all-feedback";

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private BetaFeedbackGroupTally _tally;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _editingName;

    public ObservableCollection<object> Files { get; } = [];

    public BetaFeedbackGroupSummaryVm(
        Guid? groupId,
        string label,
        string description,
        BetaFeedbackGroupTally tally)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(tally);

        GroupId = groupId;
        _label = label;
        _description = description;
        _tally = tally;
        // The rename buffer starts as the current label, so editing begins from the existing name.
        _editingName = label;
    }

    public Guid? GroupId { get; }

    /// <summary>
    /// A group id yields its hyphenated "D" form, such as "00000000-0000-0000-0000-000000000000"
    /// for the no-group row; a null id yields "all-feedback".
    /// </summary>
    public string RowKey => GroupId?.ToString("D") ?? AllFeedbackRowKey;

    public bool IsAll => GroupId is null;

    public bool IsNoGroup => GroupId == Guid.Empty;

    public bool IsNoGroupWarning => IsNoGroup && Tally.ResponseCount > 0;

    public bool IsRenameable => !IsNoGroup && !IsAll;

    public string AggregateLabel => Label.ToUpperInvariant();

    /// <summary>
    /// The fallback to Guid.Empty is not reached, because every non-aggregate row has a GroupId.
    /// </summary>
    Guid IReorderNode.Id => IsAll ? AggregateRowReorderId : GroupId ?? Guid.Empty;

    bool IReorderNode.IsContainer => !IsAll;

    bool IReorderNode.IsDragSource => IsRenameable;

    /// <summary>
    /// Rows never accept drops into themselves; the setter discards any value assigned.
    /// </summary>
    bool IReorderNode.IsDropInto
    {
        get => false;
        set { }
    }

    public string ResponseText => Tally.ResponseCount == 1 ? "1 response" : $"{Tally.ResponseCount:N0} responses";
    public string ReaderText => Tally.ReaderCount == 1 ? "1 reader" : $"{Tally.ReaderCount:N0} readers";
    /// <summary>
    /// Annotations count as comments here; for example, CommentCount 2 plus AnnotationCount 1 gives
    /// "3 comments".
    /// </summary>
    public string CommentText => TotalCommentCount == 1
        ? "1 comment"
        : $"{TotalCommentCount:N0} comments";

    public int TotalCommentCount => Tally.CommentCount + Tally.AnnotationCount;
    public string FileText => Tally.ReceiptCount == 1 ? "1 file" : $"{Tally.ReceiptCount:N0} files";
    public string AverageText => Tally.AverageScore is { } average ? $"{average:0.0} average" : string.Empty;
    public bool HasAverage => Tally.AverageScore is not null;

    public string FactsText
    {
        get
        {
            var text = $"{ResponseText} · {ReaderText} · {CommentText} · {FileText}";
            // The average is appended only while the row is selected; for example, AverageScore
            // 3.46 adds " · 3.5 average".
            return IsSelected && HasAverage ? text + " · " + AverageText : text;
        }
    }

    public void Apply(string label, string description, BetaFeedbackGroupTally tally)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(tally);

        Label = label;
        Description = description;
        Tally = tally;
    }

    /// <summary>
    /// A label pushed in through Apply during a rename leaves the user's typed name untouched.
    /// </summary>
    partial void OnLabelChanged(string value)
    {
        if (!IsEditing)
            EditingName = value;
    }

    /// <summary>
    /// The text properties have no backing fields, so they must be raised here whenever Tally is
    /// replaced, or bound views keep showing stale counts.
    /// </summary>
    partial void OnTallyChanged(BetaFeedbackGroupTally value)
    {
        OnPropertyChanged(nameof(ResponseText));
        OnPropertyChanged(nameof(ReaderText));
        OnPropertyChanged(nameof(CommentText));
        OnPropertyChanged(nameof(FileText));
        OnPropertyChanged(nameof(AverageText));
        OnPropertyChanged(nameof(HasAverage));
        OnPropertyChanged(nameof(FactsText));
        OnPropertyChanged(nameof(IsNoGroupWarning));
    }

    /// <summary>
    /// FactsText depends on IsSelected because the average appears only on the selected row.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(FactsText));
    }
}
