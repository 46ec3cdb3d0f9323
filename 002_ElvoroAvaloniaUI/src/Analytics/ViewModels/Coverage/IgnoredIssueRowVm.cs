using CommunityToolkit.Mvvm.Input;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// One muted issue. Read-only apart from its restore action, and deliberately <i>not</i> a
/// <see cref="CoverageIssueRowVm"/>: it is already ignored, so it has nothing to open and
/// nothing left to ignore. Its summary is split into message parts so the title reads the
/// same as the finding it was muted from.
/// </summary>
public sealed class IgnoredIssueRowVm
{
    public IgnoredIssueRowVm(string category, string summary, string key, System.Action<string> restore)
    {
        Category = category;
        // Split once here, so the view binds to fixed parts instead of re-parsing the summary on
        // every render.
        SummaryParts = ReviewMessageParts.Split(summary);
        Key = key;
        // Captures the key, not the row, so restoring reports only the key to the owner.
        RestoreCommand = new RelayCommand(() => restore(key));
    }

    public string Category { get; }

    public System.Collections.Generic.IReadOnlyList<ReviewMessagePart> SummaryParts { get; }
    public string Key { get; }
    public RelayCommand RestoreCommand { get; }
}
